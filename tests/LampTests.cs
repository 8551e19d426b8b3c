/*
 * Talks to the lamp emulator directly through cls_universal, without the form. It covers a
 * YMODEM-style transfer of an image to the controller, the refusal of out-of-order blocks and
 * foreign images, and the empty and Error replies of a silent or missing port. It also covers
 * EEPROM rows written in calibration mode and their CRC-16. Image builds a tagged image and Block
 * cuts it into 1024-byte blocks padded with 0xFF. Tests check the emulator's replies and, where
 * needed, its state file.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>The lamp's wire through cls_universal, against the emulator.</summary>
    public class LampTests
    {
        static byte[] Image(string keyword, string version, int size)
        {
            byte[] image = new byte[size];
            // Filler is i*7 cut to a byte; the tag at offset 100 lies inside the first block.
            for (int i = 0; i < size; i++) image[i] = (byte)(i * 7);
            byte[] tag = Encoding.ASCII.GetBytes(keyword + version + "\0");
            Array.Copy(tag, 0, image, 100, tag.Length);
            return image;
        }

        static byte[] Block(byte[] image, int index)
        {
            byte[] block = new byte[1024];
            // Bytes past the image's end become 0xFF. Block 2 of a 2500-byte image holds bytes
            // 2048 to 2499, then 572 bytes of 0xFF.
            for (int j = 0; j < 1024; j++) block[j] = index * 1024 + j < image.Length ? image[index * 1024 + j] : (byte)0xFF;
            return block;
        }

        [Fact]
        public void Ymodem_TransferOfAnImage_MakesItTheControllersFirmware()
        {
            using (Lamp lamp = new Lamp("spot.ini", 40))
            {
                cls_universal cu = new cls_universal();
                byte[] image = Image("SPOT_CB_FW_", "V2.3", 2500);
                // BOOTME with last argument 1 must put the controller in bootloader mode, where
                // the version reply carries a _BT suffix.
                Assert.Equal("OK", cu.SendData_BOOTME(lamp.Port, 115200, 1, 1));
                Assert.Equal("BT", cu.DoReceive_CheckBOOTME(lamp.Port));
                Assert.Equal("Pelvitix_Spot_Color_BT", cu.SendData_Bootloader_Read_Version(lamp.Port));
                // The start packet carries the file name and the size as text; 2500 bytes need 3
                // blocks numbered from 1.
                Assert.Equal("ACK", cu.SendData_SOHStart(lamp.Port, "fw.bin", image.Length.ToString()));
                for (int i = 0; i < 3; i++) Assert.Equal("ACK", cu.SendData_STX(lamp.Port, i + 1, Block(image, i)));
                Assert.Equal("ACK", cu.SendData_EOT(lamp.Port));
                Assert.Equal("ACK", cu.SendData_SOHEnd(lamp.Port));

                // After the closing SOH the controller must be back in application mode, with the
                // image's own version and its unpadded size of 2500.
                Assert.Equal("AP", cu.DoReceive_CheckBOOTME(lamp.Port));
                Assert.Equal("V2.3", cu.SendData_Version(lamp.Port, 115200, 0));
                Assert.Equal("2500", lamp.State("controller", "image_size"));
            }
        }

        [Fact]
        public void Ymodem_BlockOutOfSequenceOrForeignImage_IsRefused()
        {
            using (Lamp lamp = new Lamp("spot.ini", 41))
            {
                cls_universal cu = new cls_universal();
                byte[] image = Image("BAR_CB_FW_", "V2.3", 1024);
                // An STX block sent before any BOOTME and SOH start is answered NA.
                Assert.Equal("NA", cu.SendData_STX(lamp.Port, 1, Block(image, 0)));
                cu.SendData_BOOTME(lamp.Port, 115200, 1, 1);
                Assert.Equal("ACK", cu.SendData_SOHStart(lamp.Port, "fw.bin", "1024"));
                // After the start, block 2 out of sequence gets NA, while block 1 gets ACK.
                Assert.Equal("NA", cu.SendData_STX(lamp.Port, 2, Block(image, 0)));
                Assert.Equal("ACK", cu.SendData_STX(lamp.Port, 1, Block(image, 0)));
                Assert.Equal("ACK", cu.SendData_EOT(lamp.Port));
                // The BAR image for this spot.ini lamp is refused only at the closing SOH, and the
                // controller keeps V2.0.
                Assert.Equal("NA", cu.SendData_SOHEnd(lamp.Port));
                Assert.Equal("V2.0", lamp.State("controller", "version"));
            }
        }

        [Fact]
        public void Lamp_ThatStopsAnswering_GivesEmptyReplies_AndAMissingPortGivesError()
        {
            // With this option the test expects one STX block to be answered and empty strings
            // after it.
            using (Lamp lamp = new Lamp("spot.ini", 42, "--stop-after 1"))
            {
                cls_universal cu = new cls_universal();
                byte[] image = Image("SPOT_CB_FW_", "V2.3", 2048);
                cu.SendData_BOOTME(lamp.Port, 115200, 1, 1);
                cu.SendData_SOHStart(lamp.Port, "fw.bin", "2048");
                Assert.Equal("ACK", cu.SendData_STX(lamp.Port, 1, Block(image, 0)));
                Assert.Equal("", cu.SendData_STX(lamp.Port, 2, Block(image, 1)));
                Assert.Equal("", cu.DoReceive_CheckBOOTME(lamp.Port));
            }
            // Once the emulator is stopped, the call on its port must return Error, unlike the
            // empty reply of a silent lamp.
            Assert.Equal("Error", new cls_universal().DoReceive_CheckBOOTME("/dev/ttyUSB42"));
        }

        [Fact]
        public void Eeprom_RowsWrittenInCalibrationMode_HaveTheDriversCrc()
        {
            using (Lamp lamp = new Lamp("panel.ini", 43))
            {
                cls_universal cu = new cls_universal();
                Assert.Equal("OK", cu.SendData_Driver(lamp.Port, 115200));
                byte[] rows = new byte[4 * 128];
                byte[] row = new byte[130];
                // On the driver bus, a row written before calibration mode is refused with NA.
                Assert.Equal("NA", cu.SendData_WriteEEPROM_2(lamp.Port, row, 2, 0, 2, 130));
                Assert.Equal("OK", cu.SendData_CalibrationMode(lamp.Port, 250000, 2, 3));
                Assert.Equal("3", cu.GetData_CalibrationMode(lamp.Port, 250000, 2));
                for (int r = 0; r < 4; r++)
                {
                    // Byte 1 is the row number and bytes 2 to 129 are data; the reply echoes the
                    // number, e.g. OK,2 for row 2.
                    row[1] = (byte)r;
                    // The same data bytes are packed without the two leading bytes, for the CRC
                    // comparison below.
                    for (int c = 2; c < 130; c++) rows[r * 128 + c - 2] = row[c] = (byte)(r + c);
                    Assert.Equal("OK," + r, cu.SendData_WriteEEPROM_2(lamp.Port, row, 2, 0, 2, 130));
                }
                Assert.Equal(cu.GetCRC16(rows).ToString(), cu.SendData_CRC16(lamp.Port, 250000, 2, 1, 0));
                // Driver 2's CRC matches the local CRC of the rows written to it; driver 1's does
                // not.
                Assert.NotEqual(cu.GetCRC16(rows).ToString(), cu.SendData_CRC16(lamp.Port, 250000, 1, 1, 0));
                // 12739 is 0x31C3, the CRC-16/XMODEM check value of "123456789", which fixes the
                // variant GetCRC16 computes.
                Assert.Equal("12739", cu.GetCRC16(Encoding.ASCII.GetBytes("123456789")).ToString());

                Assert.Equal("OK", cu.SendData_SaveEEPROM_version(lamp.Port, 250000, 2, "3.0", "2026_12_13"));
                // The saved version and date come back joined by an underscore.
                Assert.Equal("3.0_2026_12_13", cu.SendData_ReadEEPROM_version(lamp.Port, 250000, 2, false));
                Assert.Equal("OK", cu.SendData_reboot(lamp.Port, 250000));
                // After the reboot the emulator's line must be back on the controller.
                Assert.Equal("controller", lamp.State("lamp", "line"));
            }
        }
    }
}
