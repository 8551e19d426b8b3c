/*
 * Checks the install-driver button on the no-product screen. A shell script is copied as
 * Driver/USB_Serial_Driver_Setup.exe beside the program, and the test expects a record file to
 * appear after it runs. After the first click the label shows the installing text, goes back to
 * searching, and the log reports a True result. With the installer deleted, a second click must
 * log "not found" and a False result. The Driver folder is removed in the finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>The Install-driver button on the no-product screen, with the installer's stand-in beside the program.</summary>
    public class InstallDriverTests
    {
        [Fact]
        public void InstallDriver_RunsTheInstaller_ThenSearchesAgain_AndAMissingInstallerIsLogged()
        {
            string folder = Path.Combine(Application.StartupPath, "Driver");
            string installer = Path.Combine(folder, "USB_Serial_Driver_Setup.exe");
            string record = Path.Combine(folder, "USB_Serial_Driver_Setup.log");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(StandIn.Root, "stubs", "driver", "USB_Serial_Driver_Setup.sh"), installer, true);
            // chmod +x makes the copied script executable under its .exe name.
            Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
            // The record is deleted first so that finding it afterwards proves this run's click.
            File.Delete(record);
            Global.FOTA_new = "";
            Form_Main form = Ui.Start();
            try
            {
                // No lamp is running, so the search must end on the screen with
                // button_installdriver.
                Assert.True(Ui.Pump(() => Ui.Visible(form, "button_installdriver"), 120));
                Label label = Ui.Field<Label>(form, "label_Search_1");

                Ui.Click(form, "button_installdriver_Click");
                Assert.Equal("Installing the driver...", label.Text);
                Assert.True(Ui.Pump(() => label.Text == "Searching for product...", 20));
                Assert.True(File.Exists(record));
                Assert.Contains("Install driver Result => [ True ]", Global.Log);

                File.Delete(installer);
                Ui.Click(form, "button_installdriver_Click");
                Assert.True(Ui.Pump(() => label.Text == "Searching for product...", 20));
                Assert.Contains("not found ]", Global.Log);
                Assert.Contains("Install driver Result => [ False ]", Global.Log);
            }
            finally
            {
                Ui.Close(form);
                Directory.Delete(folder, true);
            }
        }
    }
}
