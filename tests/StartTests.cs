/*
 * Starts the main window in user mode and checks that its version labels come from the assembly's
 * file version, that engineer mode stays off, and that the cancel handler disposes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_ShowsTheFileVersionInUserMode_AndTheXClosesTheWindow()
        {
            // Removes the mode file from the startup folder first, so the window starts in the
            // mode these assertions expect.
            File.Delete(Path.Combine(Application.StartupPath, "Global_Update_Mode.txt"));
            Form_Main form = Ui.Start();

            FileVersionInfo version = FileVersionInfo.GetVersionInfo(typeof(Form_Main).Assembly.Location);
            Assert.Equal("V" + version.FileMajorPart + "." + version.FileMinorPart, Ui.Field<Label>(form, "label_Pg_Version").Text);
            Assert.Equal("(" + version.FileDescription + ")", Ui.Field<Label>(form, "label_Pg_Version_date").Text);
            Assert.Equal(-1, Global.engineer_mode);
            Assert.False(Ui.Field<Label>(form, "label_Engineer_Mode").Visible);

            // Lets the start-up workers finish before the cancel handler runs.
            Ui.Settle(form);
            Ui.Click(form, "button_Cancel_Click");
            Assert.True(form.IsDisposed);
        }
    }
}
