/*
 * Drives members of the form named in Ui.Call with fixed inputs and checks what they return. The
 * members covered are the firmware image check, the product mode query over the emulated wire, the
 * version-to-number conversion, the custom update permission tuple, the loading of built-in EEPROM
 * tables and the progress total of Upgrade. The Lamp helper replaces Global.dictionary_COM with a
 * single product under /dev/ttyUSB99. Each test that calls it therefore overwrites the global
 * product state left by others.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>The rules the firmware jobs rest on, through the form's own members.</summary>
    public class FirmwareRulesTests
    {
        [Fact]
        public void Check_UpdateFile_FindsKeywordAndVersion_OrRefusesTheImage()
        {
            Form_Main form = new Form_Main();
            // Two non-ASCII lead bytes and some text come before the tag, and the tag ends in a
            // NUL. The keyword must be found anywhere in the image, and the expected version
            // V2.1.3 stops at the NUL.
            byte[] image = Encoding.ASCII.GetBytes("\x01\x02head SPOT_CB_FW_V2.1.3\0tail");

            // The arguments are an empty string, the version 2.1, the bytes and the keyword; a
            // found tag yields keyword, colon and version.
            Global.Firmware found = (Global.Firmware)Ui.Call(form, "Check_UpdateFile", "", "2.1", image, "SPOT_CB_FW_");
            Assert.Equal("SPOT_CB_FW_:V2.1.3", found.Check_Result);
            Assert.Equal("V2.1.3", found.FW_Version);
            Assert.Equal(image.Length, found.FirmwareFileSize);
            Assert.Equal(0, found.STXStartAddress);
            // Assert.Same requires the result to hold the caller's own array, not a copy.
            Assert.Same(image, found.BinaryData);

            // A refusal is recognised by the missing colon. The three cases are a wrong keyword, a
            // tag with no NUL terminator, and null data.
            Assert.DoesNotContain(":", ((Global.Firmware)Ui.Call(form, "Check_UpdateFile", "", "2.1", image, "BAR_CB_FW_")).Check_Result);
            Assert.DoesNotContain(":", ((Global.Firmware)Ui.Call(form, "Check_UpdateFile", "", "2.1", Encoding.ASCII.GetBytes("SPOT_CB_FW_V2.1"), "SPOT_CB_FW_")).Check_Result);
            Assert.DoesNotContain(":", ((Global.Firmware)Ui.Call(form, "Check_UpdateFile", "", "2.1", null, "SPOT_CB_FW_")).Check_Result);
            form.Dispose();
        }

        [Fact]
        public void Check_Product_Mode_ReportsModeAndBoard_InApplication_Bootloader_AndOnTheDriverBus()
        {
            Form_Main form = new Form_Main();
            using (Lamp lamp = new Lamp("q10.ini", 45))
            {
                Global.dictionary_COM.Clear();
                Global.dictionary_COM[lamp.Port] = new Product { Serial_Port = lamp.Port };
                Global.COMportAddress = lamp.Port;
                // COMportAddress names the only entry, so the product read here is the one the
                // mode queries below update.
                Product product = Global.dictionary_COM[lamp.Port];
                cls_universal cu = new cls_universal();

                // The emulator starts in application mode on the controller, giving AP/CB.
                Ui.Call(form, "Check_Product_Mode", 0);
                Assert.Equal("AP/CB", product.ProductMode + "/" + product.Model_Board);

                // After SendData_Driver the board must read DB while the mode stays AP.
                cu.SendData_Driver(lamp.Port, 115200);
                Ui.Call(form, "Check_Product_Mode", 0);
                Assert.Equal("AP/DB", product.ProductMode + "/" + product.Model_Board);

                // BOOTME with last argument 0 gives bootloader mode still on the driver. A reboot
                // at 250000 baud followed by BOOTME with last argument 1 gives BT/CB.
                cu.SendData_BOOTME(lamp.Port, 115200, 1, 0);
                Ui.Call(form, "Check_Product_Mode", 0);
                Assert.Equal("BT/DB", product.ProductMode + "/" + product.Model_Board);

                cu.SendData_reboot(lamp.Port, 250000);
                cu.SendData_BOOTME(lamp.Port, 115200, 1, 1);
                Ui.Call(form, "Check_Product_Mode", 0);
                Assert.Equal("BT/CB", product.ProductMode + "/" + product.Model_Board);
            }
            // After Dispose has killed the emulator process, the same query must leave Error as
            // the product mode.
            Ui.Call(form, "Check_Product_Mode", 0);
            Assert.Equal("Error", Global.dictionary_COM[Global.COMportAddress].ProductMode);
            form.Dispose();
        }
    
        /// <summary>
        /// Builds a Pelvitix_Panel_Color product with built-in EEPROM versions 2.9 and 3.0, KP 1.0
        /// and a lamp EEPROM version of 3.0 with a date suffix. It stores the product as the only
        /// entry of Global.dictionary_COM under /dev/ttyUSB99, a port on which no test here starts
        /// a Lamp.
        /// </summary>
        static Product Lamp(string updateEeprom, int drivers, params string[] driverSN)
        {
            Product product = new Product { Model_Name = "Pelvitix_Panel_Color", UpdateEEPROM = updateEeprom, Driver_Qty = drivers, Product_ArraySN_DB = driverSN,
                BuildinVersion_EEPROM = "2.9,3.0", BuildinVersion_EEPROM_KP = "1.0", ProductVersion_EEPROM = "3.0_2026_01_01" };
            Global.dictionary_COM.Clear();
            Global.COMportAddress = "/dev/ttyUSB99";
            Global.dictionary_COM[Global.COMportAddress] = product;
            return product;
        }

        [Fact]
        public void VersionToDouble_ReadsTwoOrThreeParts_OnTheHundredthScale()
        {
            // Parts after the first count as hundredths, and a leading V is ignored: V2.10 gives 2
            // + 10/100 = 2.10.
            Assert.Equal(2.10, (double)Ui.Call(null, "versionTodouble", "V2.10"), 6);
            // A third part counts as ten-thousandths: 2.9.2 gives 2 + 9/100 + 2/10000 = 2.0902, so
            // 2.9.2 ranks below 2.10.
            Assert.Equal(2.0902, (double)Ui.Call(null, "versionTodouble", "2.9.2"), 6);
            // Empty text and four parts both give 0, while a non-numeric part throws
            // FormatException instead.
            Assert.Equal(0.0, (double)Ui.Call(null, "versionTodouble", ""));
            Assert.Equal(0.0, (double)Ui.Call(null, "versionTodouble", "1.2.3.4"));
            Assert.Throws<FormatException>(() => Ui.Call(null, "versionTodouble", "2.x"));
        }

        /// <summary>
        /// Each row gives the EEPROM mode, the driver count and serials, the selected and lamp
        /// versions for controller and driver, and the five flags expected as T/F. The rows change
        /// one input at a time. Driver lamp 2.9.3 instead of 2.9.2 turns on the second flag. Mode
        /// ALL turns on the third and fifth flags, and KP turns on the fourth. A serial XXX among
        /// the drivers turns every flag off.
        /// </summary>
        [Theory]
        [InlineData("", 0, "", "2.1", "2.0", "", "", "TFFFF")]
        [InlineData("Q10_SP", 1, "Q10D26080001", "2.1", "2.0", "3.0", "2.9.2", "TFFFF")]
        [InlineData("Q10_SP", 1, "Q10D26080001", "2.1", "2.0", "3.0", "2.9.3", "TTFFF")]
        [InlineData("ALL", 2, "PND26080001,PND26080002", "2.1", "2.0", "3.0", "2.5", "TTTFT")]
        [InlineData("ALL", 2, "PND26080001,XXX", "2.1", "2.0", "3.0", "2.5", "FFFFF")]
        [InlineData("KP", 1, "BRD26080001", "2.1", "2.0", "3.0", "2.6", "TTFTF")]
        [InlineData("", 1, "Q8D26080001", "2.1", "", "2.1", "", "TTFFF")]
        public void CheckCustomUpdate_AllowsBoardsAndTables_ByModeVersionsAndBuiltInTables(string updateEeprom, int drivers, string sn, string cbSelect, string cbLamp, string dbSelect, string dbLamp, string expected)
        {
            // Empty text maps to no serials, because "".Split(',') would yield one empty serial.
            Lamp(updateEeprom, drivers, sn == "" ? new string[0] : sn.Split(','));
            Tuple<bool, bool, bool, bool, bool> result = (Tuple<bool, bool, bool, bool, bool>)Ui.Call(null, "check_CustomUpdate", cbSelect, cbLamp, dbSelect, dbLamp);
            string flags = "";
            // Flags are joined in order Item1 to Item5, e.g. true, true, false, true, false gives
            // TTFTF.
            foreach (bool flag in new[] { result.Item1, result.Item2, result.Item3, result.Item4, result.Item5 }) flags += flag ? "T" : "F";
            Assert.Equal(expected, flags);
        }

        [Fact]
        public void LoadBuildinEeprom_LoadsEveryDriversTable_OrNoneWhenOneIsMissing()
        {
            Form_Main form = new Form_Main();
            Lamp("ALL", 2, "PND26080001", "PND26080002").BuildinVersion_EEPROM = "3.0";
            Global.EEPROM_Flag = 0;
            Ui.Call(form, "load_buildin_eeprom", "ALL");
            Ui.Call(form, "load_buildin_eeprom", "LUX");
            // Each full table has 508 rows of 130 bytes. The first two bytes of row 507, read
            // big-endian, give 507: bytes 1 and 251 give 256 + 251.
            Assert.Equal(2, Global._dic_EEPROM.Count);
            Assert.Equal(new[] { 508, 130 }, new[] { Global._dic_EEPROM[1].GetLength(0), Global._dic_EEPROM[1].GetLength(1) });
            Assert.Equal(507, Global._dic_EEPROM[1][507, 0] << 8 | Global._dic_EEPROM[1][507, 1]);
            // LUX tables have 16 rows of 12 bytes, and the flag rises to 1 once the tables are
            // loaded.
            Assert.Equal(new[] { 16, 12 }, new[] { Global._dic_EEPROM_LUX[0].GetLength(0), Global._dic_EEPROM_LUX[0].GetLength(1) });
            Assert.Equal(1, Global.EEPROM_Flag);

            Lamp("KP", 1, "BRD26080001");
            Ui.Call(form, "load_buildin_eeprom", "KP");
            // KP tables have 16 rows of 34 bytes.
            Assert.Equal(new[] { 16, 34 }, new[] { Global._dic_EEPROM_KP[0].GetLength(0), Global._dic_EEPROM_KP[0].GetLength(1) });

            // One unknown serial fails the whole load: the dictionary is left null rather than
            // half filled, and the flag stays 0.
            Lamp("ALL", 2, "PND26080001", "XXX").BuildinVersion_EEPROM = "3.0";
            Global.EEPROM_Flag = 0;
            Ui.Call(form, "load_buildin_eeprom", "ALL");
            Assert.Null(Global._dic_EEPROM);
            Assert.Equal(0, Global.EEPROM_Flag);
            form.Dispose();
        }

        [Fact]
        public void Upgrade_CountsTheProgressMaximum_AndFlashesNothingWhenTheAnswerIsNo()
        {
            Form_Main form = new Form_Main();
            Lamp("ALL", 2, "PND26080001", "PND26080002").BuildinVersion_EEPROM = "3.0";
            // Blank images: 5000 bytes round up to 5 pages of 1024, and 4096 bytes fill exactly 4.
            Global.FW_CB.BinaryData = new byte[5000];
            Global.FW_CB.FirmwareFileSize = 5000;
            Global.FW_DB.BinaryData = new byte[4096];
            Global.FW_DB.FirmwareFileSize = 4096;
            Global.select_method = "";
            Ui.Call(form, "load_buildin_eeprom", "ALL");
            Ui.Call(form, "load_buildin_eeprom", "LUX");

            // With the No answer the progress maximum must still be set, but OK_flag and
            // update_status stay false.
            Ui.Answer(DialogResult.No);
            Ui.Call(form, "Upgrade");
            // 10 + 5 controller pages + 25 + 50 (controller and several drivers) + 4 pages x 2 drivers + 10
            // + LUX 2 x (16 + 40) + full tables 2 x (508 + 30)
            Assert.Equal(10 + 5 + 25 + 50 + 8 + 10 + 112 + 1076, Ui.Field<ProgBar.ProgBarPlus>(form, "progBarPlus_FW_Update").Max);
            Assert.False(Global.OK_flag);
            Assert.False((bool)Ui.Field<object>(form, "update_status"));
            // Nulls the shared images so that later tests do not find these blank arrays in
            // Global.
            Global.FW_CB.BinaryData = Global.FW_DB.BinaryData = null;
            form.Dispose();
        }
    }
}
