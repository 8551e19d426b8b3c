using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MelneNo
{
    public partial class Form_Main : Form
    {
        private void bw_USB_DoWork(object sender, DoWorkEventArgs e) { e.Result = false; }
        private void bw_USB_ProgressChanged(object sender, ProgressChangedEventArgs e) { }
        private void bw_Upgrade_SW_DoWork(object sender, DoWorkEventArgs e) { }
        private void bw_Upgrade_SW_ProgressChanged(object sender, ProgressChangedEventArgs e) { }
        private void bw_Upgrade_SW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) { }
        private void bw_Upgrade_MutiDB_DoWork(object sender, DoWorkEventArgs e) { }
        private void bw_Upgrade_MutiDB_ProgressChanged(object sender, ProgressChangedEventArgs e) { }
        private void bw_Upgrade_MutiDB_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) { }
        private void bw_install_driver_DoWork(object sender, DoWorkEventArgs e) { }
        private void bw_install_driver_ProgressChanged(object sender, ProgressChangedEventArgs e) { }
        private void bw_install_driver_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) { }
        private void Upgrade_CB() { }
        private void Upgrade_DB() { }
        private void Upgrade_MutiDB() { }
        private void Upgrade_EEPROM() { }
        private void button_SWUpdate_OK_Click(object sender, EventArgs e) { }
        private void button_SWUpdate_Cancel_Click(object sender, EventArgs e) { }
        private void button_SW_Update_Fail_Click(object sender, EventArgs e) { }
        private void button_fw_Update_Fail_Click(object sender, EventArgs e) { }
        private void button_UpdateComplete_Click(object sender, EventArgs e) { }
        private void button_2_Click(object sender, EventArgs e) { }
        private void button_installdriver_Click(object sender, EventArgs e) { }
        private void button_Read_Click(object sender, EventArgs e) { }

        /// <summary>
        /// Reads the image (the file when a name is given, else data) and finds the board's keyword followed at once
        /// by its version, ASCII "V&lt;major&gt;.&lt;minor&gt;[.&lt;patch&gt;]" ended by NUL. Check_Result is
        /// "keyword:version" when found (a ':' means found); version is what the caller expects, logged beside it.
        /// </summary>
        private Global.Firmware Check_UpdateFile(string fileName, string version, byte[] data, string keyword)
        {
            Global.Firmware firmware = new Global.Firmware();
            firmware.Check_Result = "Not found";
            try
            {
                if (fileName != "") data = File.ReadAllBytes(fileName);
                if (data == null || keyword == "") return firmware;

                // Latin-1 turns each byte into one character, so any image can be searched as text.
                Match match = Regex.Match(Encoding.GetEncoding(28591).GetString(data), Regex.Escape(keyword) + @"(V\d+\.\d+(\.\d+)?)\x00");
                if (match.Success)
                {
                    firmware.BinaryData = data;
                    firmware.FW_Version = match.Groups[1].Value;
                    firmware.STXStartAddress = 0;
                    firmware.FirmwareFileSize = data.Length;
                    firmware.Check_Result = keyword + ":" + firmware.FW_Version;
                }
            }
            catch (Exception ex)
            {
                firmware.Check_Result = "Error " + ex.Message;
            }
            if (Global.Eng_debug_flag) Console.WriteLine("Check_UpdateFile [" + version + "] => " + firmware.Check_Result);
            Global.Log += "Check_UpdateFile [" + version + "] => " + firmware.Check_Result + Environment.NewLine;
            return firmware;
        }
    }
}
