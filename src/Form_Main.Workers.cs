using System;
using System.ComponentModel;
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
        private Global.Firmware Check_UpdateFile(string fileName, string version, byte[] data, string keyword) { return new Global.Firmware(); }
        private void button_SWUpdate_OK_Click(object sender, EventArgs e) { }
        private void button_SWUpdate_Cancel_Click(object sender, EventArgs e) { }
        private void button_SW_Update_Fail_Click(object sender, EventArgs e) { }
        private void button_fw_Update_Fail_Click(object sender, EventArgs e) { }
        private void button_UpdateComplete_Click(object sender, EventArgs e) { }
        private void button_2_Click(object sender, EventArgs e) { }
        private void button_installdriver_Click(object sender, EventArgs e) { }
        private void button_Read_Click(object sender, EventArgs e) { }
    }
}
