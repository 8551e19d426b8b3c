/*
 * Exercises the program's self-update against a Fota instance. The tests cover the check that
 * compares the running version with the newest program on the server, the offer panel shown at
 * start, and the download that swaps the program file. Each test gives Fota its own port,
 * registers program files whose names carry their versions, and points Global.FOTA_new at its
 * Address. The worker handlers are then called directly through Ui.Call with a fresh
 * DoWorkEventArgs, and Result is read as the outcome.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>The program's own update against the update server stand-in.</summary>
    public class SwUpdateTests
    {
        [Fact]
        public void Start_WithANewerProgramOnTheServer_OffersIt_AndCancelGoesOnToTheSearch()
        {
            using (Fota fota = new Fota(8091))
            {
                fota.Add("MelneNo", "MelneNo_9.1.exe", new byte[] { 1, 2, 3 });
                Global.FOTA_new = fota.Address;
                Form_Main form = Ui.Start();

                // The check runs on a worker started from Shown, so messages are pumped for up to
                // 20 seconds until the panel appears.
                Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_sw_update"), 20));
                // The server version shown here is taken from the registered file name
                // MelneNo_9.1.exe.
                Assert.Equal("Firmware Manager V9.1", Ui.Field<Label>(form, "label_SW_Server_Version").Text);
                Assert.Equal("V" + Global.SW_Program.Version, Ui.Field<Label>(form, "label_SW_Program_Version").Text);
                Assert.True(Global.Internet_flag);

                Ui.Click(form, "button_SWUpdate_Cancel_Click");
                Assert.False(Ui.Visible(form, "panel_sw_update"));
                Assert.True(Ui.Visible(form, "panel_Search_Product"));
                Ui.Close(form);
            }
        }

        [Fact]
        public void SwCheck_OffersOnlyAStrictlyNewerProgram_AndAnUnreachableServerLeavesTheProgramOffline()
        {
            Form_Main form = new Form_Main();
            using (Fota fota = new Fota(8092))
            {
                fota.Add("MelneNo", "MelneNo_2.2.exe", new byte[] { 1 });
                fota.Add("MelneNo", "MelneNo_2.10.exe", new byte[] { 1 });
                Global.FOTA_new = fota.Address;
                // The server holds 2.2 and 2.10, and 2.10 is chosen as newest, so parts compare as
                // numbers and not as text. The check returns true only for 2.1 and 1.20, which are
                // strictly older. It returns false for an equal 2.10 and for 2.11.0.
                foreach (string program in new[] { "2.1", "1.20", "2.10", "2.11.0" })
                {
                    Global.SW_Program.Version = program;
                    DoWorkEventArgs check = new DoWorkEventArgs(null);
                    Ui.Call(form, "bw_SW_DoWork", form, check);
                    Assert.Equal(program == "2.1" || program == "1.20", check.Result);
                    Assert.Equal("2.10", Global.SW_Server.Version);
                }
            }

            // Internet_flag is cleared and nothing listens on port 8093. The false result together
            // with a still-false flag shows that a failed request neither offers an update nor
            // marks the program online.
            Global.Internet_flag = false;
            Global.FOTA_new = "http://127.0.0.1:8093/";
            DoWorkEventArgs offline = new DoWorkEventArgs(null);
            Ui.Call(form, "bw_SW_DoWork", form, offline);
            Assert.Equal(false, offline.Result);
            Assert.False(Global.Internet_flag);
            form.Dispose();
        }

        [Fact]
        public void ProgramDownload_SwapsTheProgramFile_OrLeavesItWhenTheDownloadFails()
        {
            Form_Main form = new Form_Main();
            string folder = StandIn.TempFolder("melneno-install");
            string program = Path.Combine(folder, "MelneNo.exe");
            File.WriteAllText(program, "running program");
            // Points the form's source and temporary paths into a temp folder, so the swap works
            // on a copy and not on the running program.
            Ui.SetField(form, "sources_file", program);
            Ui.SetField(form, "tmp_file", Path.Combine(folder, "MelneNo"));
            using (Fota fota = new Fota(8094))
            {
                fota.Add("MelneNo", "MelneNo_2.2.exe", Encoding.ASCII.GetBytes("new program"));
                Global.FOTA_new = fota.Address;

                // No file is registered for 2.3, so the download fails and the program file must
                // keep its old content.
                Global.SW_Server.Version = "2.3";
                DoWorkEventArgs failed = new DoWorkEventArgs(null);
                Ui.Call(form, "bw_Upgrade_SW_DoWork", form, failed);
                Assert.Equal(false, failed.Result);
                Assert.Equal("running program", File.ReadAllText(program));

                // With 2.2 the downloaded bytes replace MelneNo.exe. The previous content is kept
                // beside it as MelneNo.old.
                Global.SW_Server.Version = "2.2";
                DoWorkEventArgs swapped = new DoWorkEventArgs(null);
                Ui.Call(form, "bw_Upgrade_SW_DoWork", form, swapped);
                Assert.Equal(true, swapped.Result);
                Assert.Equal("new program", File.ReadAllText(program));
                Assert.Equal("running program", File.ReadAllText(Path.Combine(folder, "MelneNo.old")));
            }
            form.Dispose();
        }
    }
}
