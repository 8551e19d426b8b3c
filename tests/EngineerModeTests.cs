/*
 * Checks engineer mode, which is switched on by writing Engineer_Mode=1 to Global_Update_Mode.txt
 * in the program's folder before Ui.Start. The first test updates the spot.ini lamp on
 * /dev/ttyUSB53. It then lists the FW_update_Log table from the SQL Server emulator process to
 * check the row written under the lamp's serial number. The second test reads the drivers' EEPROM
 * versions into button_Read's text. It also calls Check_SQL_Connect while the server process runs
 * and again after it has been killed. Both tests delete the mode file so that later tests start
 * outside engineer mode.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>Engineer mode (Global_Update_Mode.txt beside the program) against the SQL Server stand-in.</summary>
    public class EngineerModeTests
    {
        /// <summary>
        /// Shared by both tests; each writes the file before Ui.Start and deletes it afterwards.
        /// </summary>
        static readonly string ModeFile = Path.Combine(Application.StartupPath, "Global_Update_Mode.txt");

        [Fact]
        public void EngineerMode_RecordsTheLampFoundUpToDateAfterAnUpdate()
        {
            using (SqlServer sql = new SqlServer())
            using (Lamp lamp = new Lamp("spot.ini", 53))
            {
                File.WriteAllText(ModeFile, "Engineer_Mode=1" + Environment.NewLine);
                Global.FOTA_new = "";
                Form_Main form = Ui.Start();
                // The finally block deletes the mode file and closes the form even when an
                // assertion fails, so a failure cannot leave engineer mode on for other tests.
                try
                {
                    Assert.Equal(1, Global.engineer_mode);
                    Assert.True(Ui.Visible(form, "label_Engineer_Mode"));
                    Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_LampMsg"), 60));
                    Assert.Equal("SPC26080001", Ui.Field<TextBox>(form, "textBox_CB_SN").Text);
                    Assert.True(Ui.Visible(form, "textBox_CB_SN"));

                    Ui.Answer(DialogResult.Yes);
                    Ui.Click(form, "button_1_Click");
                    Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_UpdateComplete"), 60));
                    Ui.Answer(DialogResult.OK, "MessageBoxForm");
                    Ui.Click(form, "button_UpdateComplete_Click");
                    Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_CB_Complete"), 60));
                    Assert.Contains("Saved Success", Global.Log);

                    // Index 1 skips the first line of the listing and takes the next one; its
                    // values are split on tabs.
                    string[] row = sql.Rows("Shipped_management_system.FW_update_Log").Split('\n')[1].Split('\t');
                    // Trim removes any trailing whitespace on the last value, such as a '\r' left
                    // by splitting on '\n' alone.
                    Assert.Equal(new[] { "SPC26080001", "1", "2.1", "" }, new[] { row[0], row[1], row[3], row[4].Trim() });
                    // Column 2 holds a timestamp; only its date prefix is compared, because the
                    // time of day differs.
                    Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), row[2]);
                }
                finally
                {
                    File.Delete(ModeFile);
                    Ui.Close(form);
                }
            }
        }

        [Fact]
        public void EngineerMode_ShowsTheDriversEepromVersions_AndTheSqlCheckFailsWithTheServerDown()
        {
            Form_Main form;
            using (SqlServer sql = new SqlServer())
            using (Lamp lamp = new Lamp("panel.ini", 54))
            {
                File.WriteAllText(ModeFile, "Engineer_Mode=1" + Environment.NewLine);
                Global.FOTA_new = "";
                form = Ui.Start();
                // Here the file is removed straight after the start rather than in a finally
                // block, so a failure below cannot leave it behind.
                File.Delete(ModeFile);
                Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_LampMsg"), 60));
                Assert.True(Ui.Visible(form, "button_Read"));
                Ui.Click(form, "button_Read_Click");
                // The button text lists one line per driver, both drivers at version 2.0.
                Assert.Equal("EEPROM" + Environment.NewLine + "1: 2.0" + Environment.NewLine + "2: 2.0", Ui.Field<Button>(form, "button_Read").Text);
                Assert.True((bool)Ui.Call(form, "Check_SQL_Connect"));
            }
            // The using block has disposed the SqlServer, which kills its process, so the same
            // check must now return false.
            Assert.False((bool)Ui.Call(form, "Check_SQL_Connect"));
            Ui.Close(form);
        }
    }
}
