/*
 * Exercises the custom update from a chosen file. FirmwareFile writes a 3000-byte image carrying a
 * keyword-and-version tag. The one test starts the form against a lamp emulator on /dev/ttyUSB52
 * and clicks button_2_Click three times: with no file, with a file tagged for another model, and
 * with a matching file. It expects the matching file to reach panel_UpdateComplete with the
 * controller's version and size changed. A foreign file must leave the controller untouched, both
 * before and after the lamp is up to date.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>The custom update from a firmware file the user chooses.</summary>
    public class CustomUpdateTests
    {
        static string FirmwareFile(string keyword, string version)
        {
            // Each call deletes and recreates the melneno-custom folder, so a file from an earlier
            // call no longer exists after the next call.
            string file = Path.Combine(StandIn.TempFolder("melneno-custom"), "custom_" + version + ".bin");
            byte[] image = new byte[3000];
            // Filler is i*13 cut to a byte, e.g. index 20 gives 260, stored as 4, so the image is
            // not all zeros.
            for (int i = 0; i < image.Length; i++) image[i] = (byte)(i * 13);
            // The tag is keyword, version and a NUL, e.g. "SPOT_CB_FW_V2.4\0" of 16 bytes, copied
            // in at offset 700.
            byte[] tag = Encoding.ASCII.GetBytes(keyword + version + "\0");
            Array.Copy(tag, 0, image, 700, tag.Length);
            File.WriteAllBytes(file, image);
            return file;
        }

        [Fact]
        public void CustomUpdate_FlashesTheChosenControllerImage_AndRefusesAnotherModelsFile_AlsoWhenUpToDate()
        {
            using (Lamp lamp = new Lamp("spot.ini", 52))
            {
                Global.FOTA_new = "";
                Form_Main form = Ui.Start();
                Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_LampMsg"), 60));

                Ui.ChooseFile(null);
                Ui.Click(form, "button_2_Click");
                Assert.False(Ui.Visible(form, "panel_Internet"));

                Ui.ChooseFile(FirmwareFile("BAR_CB_FW_", "V2.4"));
                Ui.Click(form, "button_2_Click");
                Assert.True(Ui.Visible(form, "panel_Internet"));
                // A blocks count of 0 in the emulator state shows that nothing of the foreign file
                // was transferred.
                Assert.Equal("0", lamp.State("lamp", "blocks"));

                string file = FirmwareFile("SPOT_CB_FW_", "V2.4");
                Ui.ChooseFile(file);
                Ui.Answer(DialogResult.Yes);
                Ui.Click(form, "button_2_Click");
                Assert.Equal("Custom_Update", Global.select_method);
                Assert.Equal(file, Global.FileName);
                Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_UpdateComplete"), 60));
                Assert.Equal("V2.4", lamp.State("controller", "version"));
                // 3000 is the byte count FirmwareFile wrote, so the whole image reached the
                // controller.
                Assert.Equal("3000", lamp.State("controller", "image_size"));

                // Up to date now: the compatibility message must not stay behind the up-to-date panel.
                Ui.Click(form, "button_UpdateComplete_Click");
                Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_CB_Complete"), 60));
                Ui.ChooseFile(FirmwareFile("Q10_CB_FW_", "V2.5"));
                Ui.Click(form, "button_2_Click");
                Assert.True(Ui.Visible(form, "panel_Internet"));
                Assert.False(Ui.Visible(form, "panel_CB_Complete"));
                // The version is still V2.4, so the Q10 file changed nothing.
                Assert.Equal("V2.4", lamp.State("controller", "version"));
                Ui.Close(form);
            }
        }
    }
}
