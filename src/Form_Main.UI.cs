using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MelneNo
{
    public partial class Form_Main : Form
    {
        private void Form_Main_Shown(object sender, EventArgs e)
        {
            Check_SW();
        }

        /// <summary>
        /// The X: the port is released, then the program closes.
        /// </summary>
        private void button_Cancel_Click(object sender, EventArgs e)
        {
            comport_close();
            Close();
        }

        private void panel_init_Paint(object sender, PaintEventArgs e)
        {
            // A line between the running program's version and the server's.
            e.Graphics.DrawLine(Pens.White, 16, 36, ((Control)sender).Width - 16, 36);
        }

        private void panel_LampMsg_Paint(object sender, PaintEventArgs e)
        {
            // A line between the installed versions and the latest available ones.
            e.Graphics.DrawLine(Pens.White, 16, 40, ((Control)sender).Width - 16, 40);
        }

        /// <summary>
        /// Places and shows the panels of a state. With flag the screen is cleared first; without it the state is
        /// shown over the current screen (the lamp screen stays behind the question and the compatibility message).
        /// </summary>
        private void Load_UI(string state, bool flag)
        {
            if (flag)
            {
                foreach (Control c in new Control[] { panel_sw_update, panel_Search_Product, panel_Tool_Update, panel_sw_update_fail, panel_FW_Update,
                    panel_CB_Complete, panel_fw_update_fail, panel_UpdateComplete, panel_LampMsg, panel_Internet, panel_NoConnectInternet,
                    button_installdriver, LabelUpdateMessage, label_Search_1, pictureBox_product, button_1, button_2, textBox_CB_SN, button_Read })
                {
                    c.Visible = false;
                }
                Circle(false);
                panel_Main.Visible = true;
                button_Cancel_1.Visible = false;
            }

            switch (state)
            {
                case "Searching SW Update":
                case "Search Product":
                    Zoom_MainForm(true);
                    label_Search_1.Text = state == "Search Product" ? "Searching for product..." : "Checking for update...";
                    label_Search_1.Visible = true;
                    Show_Panel(panel_Search_Product, 60);
                    Circle(true);
                    break;
                case "SW Update?":
                    Zoom_MainForm(true);
                    label_SW_Program_Version.Text = "V" + Global.SW_Program.Version;
                    label_SW_Program_date.Text = "(" + Global.SW_Program.date + ")";
                    label_SW_Server_Version.Text = "Firmware Manager V" + Global.SW_Server.Version;
                    label_SW_Server_date.Text = "(" + Global.SW_Server.date + ")";
                    Show_Panel(panel_sw_update, 40);
                    break;
                case "SW Update":
                    Zoom_MainForm(true);
                    label_Tool_Update_Msg.Text = "Downloading V" + Global.SW_Server.Version + " ...";
                    label_Tool_Update_Msg.Visible = true;
                    progBarPlus_Tool_Update.Max = 100;
                    progBarPlus_Tool_Update.Value = 0;
                    Show_Panel(panel_Tool_Update, 30);
                    break;
                case "SW Update Fail":
                    Zoom_MainForm(true);
                    label_sw_update_fail_Msg.Text = "The firmware manager could not be updated.";
                    Show_Panel(panel_sw_update_fail, 40);
                    break;
            }
        }

        private void Show_Panel(Control panel, int y)
        {
            panel.Location = new Point(0, y);
            panel.Visible = true;
            panel.BringToFront();
        }
    }
}
