using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>The Update button's flash, through the form as the program joins it, against the emulator.</summary>
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Serves from stubs/fota/files and sets Global.FOTA_new to the server's address before the
        /// test creates its form. Each test passes its own port.
        /// </summary>
        static Fota Server(int port)
        {
            Fota fota = new Fota(port, Path.Combine(StandIn.Root, "stubs", "fota", "files"));
            Global.FOTA_new = fota.Address;
            return fota;
        }

        /// <summary>Finds the lamp, presses Update and Yes, and waits for the flash to end.</summary>
        static Form_Main Update(int seconds)
        {
            Form_Main form = Ui.Start();
            // Global.Log is the failure message, so a timeout shows what the program logged.
            Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_LampMsg"), 60), "lamp screen " + Global.Log);
            Ui.Answer(DialogResult.Yes);
            Ui.Click(form, "button_1_Click");
            // Either panel ends the check; callers then assert which one is visible.
            Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_UpdateComplete") || Ui.Visible(form, "panel_fw_update_fail"), seconds), "flash " + Global.Log);
            return form;
        }

        /// <summary>OK on the completion screen searches again; the lamp is then up to date.</summary>
        static void SearchAgain(Form_Main form, string versions)
        {
            Assert.True(Ui.Visible(form, "panel_UpdateComplete"));
            Ui.Click(form, "button_UpdateComplete_Click");
            Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_CB_Complete"), 60), "search again " + Global.Log);
            // The label shows the controller's version, then the driver's after " / " when the
            // lamp has a driver.
            Assert.Equal(versions, Ui.Field<Label>(form, "LabelFirmwareVersion").Text);
            Ui.Close(form);
        }

        [Fact]
        public void Update_ControllerOnly_FlashesTheBuiltInImage()
        {
            using (Lamp lamp = new Lamp("spot.ini", 47))
            {
                // No server address, yet the controller must end on V2.1 with a 5000-byte image.
                Global.FOTA_new = "";
                Form_Main form = Update(60);
                Assert.Equal("V2.1", lamp.State("controller", "version"));
                Assert.Equal("5000", lamp.State("controller", "image_size"));
                SearchAgain(form, "V2.1");
            }
        }

        [Fact]
        public void Update_ControllerAndOneDriver_FlashesTheServersImages()
        {
            using (Fota fota = Server(8096))
            using (Lamp lamp = new Lamp("q10.ini", 48))
            {
                Form_Main form = Update(120);
                Assert.Equal("V2.1/V3.0", lamp.State("controller", "version") + "/" + lamp.State("driver1", "version"));
                // The emulator's line must be back on the controller after the driver was flashed.
                Assert.Equal("controller", lamp.State("lamp", "line"));
                SearchAgain(form, "V2.1 / V3.0");
            }
        }

        [Fact]
        public void Update_SeveralDriversWithEepromTables_FlashesEachDriverAndWritesTheTables_AlsoToASlowDriver()
        {
            // The extra argument is passed to lamp.py unchanged; with it, both drivers must still
            // end calibrated.
            using (Lamp lamp = new Lamp("panel.ini", 49, "--calibration-delay 0,4"))
            {
                Global.FOTA_new = "";
                Form_Main form = Update(240);
                // The EEPROM version written is 3.0 followed by today's date in this underscore
                // format.
                string today = DateTime.Now.ToString("yyyy_MM_dd");
                cls_universal cu = new cls_universal();
                for (int driver = 1; driver <= 2; driver++)
                {
                    string board = "driver" + driver;
                    Assert.Equal("V3.0", lamp.State(board, "version"));
                    // Each driver gets 508 full rows and 16 LUX rows, the sizes of the built-in
                    // tables.
                    Assert.Equal("508/16", lamp.State(board, "eeprom_rows") + "/" + lamp.State(board, "lux_rows"));
                    Assert.Equal("3.0_" + today, lamp.State(board, "eeprom_version"));
                    Assert.Equal("1", lamp.State(board, "calibration"));
                    byte[] table = Ui.Resource("EEPROM.PND2608000" + driver + "_[3.0].bin");
                    byte[] rows = new byte[500 * 128];
                    // Rows 8 to 507 of the built-in table, each without its first 2 bytes, are
                    // packed into 500 rows of 128. Row 8's bytes 2 to 129 go to offset 0, and row
                    // 9's go to offset 128.
                    for (int r = 8; r < 508; r++) Array.Copy(table, r * 130 + 2, rows, (r - 8) * 128, 128);
                    // crc3 must equal GetCRC16 of those 64000 bytes, so rows 0 to 7 are not part
                    // of it.
                    Assert.Equal(cu.GetCRC16(rows).ToString(), lamp.State(board, "crc3"));
                }
                Assert.Equal("V2.1", lamp.State("controller", "version"));
                SearchAgain(form, "V2.1 / V3.0");
            }
        }

        [Fact]
        public void Update_LampThatStopsAnswering_EndsOnUpdateFailed_WithTheLogBesideTheProgram()
        {
            // The log file is deleted before and after the test, so the content checked comes from
            // this run only.
            string log = Path.Combine(Application.StartupPath, Global.export_fileName);
            File.Delete(log);
            using (Lamp lamp = new Lamp("spot.ini", 50, "--stop-after 2"))
            {
                Global.FOTA_new = "";
                Form_Main form = Update(60);
                Assert.True(Ui.Visible(form, "panel_fw_update_fail"));
                // The log must record STX block 3 and the controller must keep V2.0, so a partly
                // sent image leaves the old firmware.
                Assert.Contains("[STX] 3", File.ReadAllText(log));
                Assert.Equal("V2.0", lamp.State("controller", "version"));
                Ui.Close(form);
            }
            File.Delete(log);
        }

        [Fact]
        public void Update_DriverThatNeverEntersCalibration_EndsOnUpdateFailed()
        {
            using (Lamp lamp = new Lamp("panel.ini", 55, "--calibration-delay 9,0"))
            {
                Global.FOTA_new = "";
                Form_Main form = Update(240);
                Assert.True(Ui.Visible(form, "panel_fw_update_fail"));
                // Driver 1 must end with no EEPROM rows written while driver 2 has all 508.
                Assert.Equal("0/508", lamp.State("driver1", "eeprom_rows") + "/" + lamp.State("driver2", "eeprom_rows"));
                Ui.Close(form);
            }
            // Removes the log file written beside the program, as the other failure test does.
            File.Delete(Path.Combine(Application.StartupPath, Global.export_fileName));
        }

        [Fact]
        public void Update_OfAnIncompatibleLamp_ShowsTheCompatibilityMessage_AndFlashesNothing()
        {
            using (Fota fota = Server(8097))
            using (Lamp lamp = new Lamp("q8.ini", 51))
            {
                Form_Main form = Ui.Start();
                Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_LampMsg"), 60));
                // Unlike Update, no answer is given before the click. The compatibility panel must
                // show, the update panel must not, and the emulator must record zero blocks.
                Ui.Click(form, "button_1_Click");
                Assert.True(Ui.Visible(form, "panel_Internet"));
                Assert.False(Ui.Visible(form, "panel_FW_Update"));
                Assert.Equal("0", lamp.State("lamp", "blocks"));
                Ui.Close(form);
            }
        }
    }
}
