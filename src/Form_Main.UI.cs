/*
 * Turns named state strings into screens by hiding and placing panels, and builds the lamp screen
 * from one Product's installed and latest versions. Load_UI is the entry point: with flag true it
 * hides a fixed set of controls, then the matching case fills labels and calls Show_Panel with the
 * panel's top y. The "Load Product = 1" state reads the Product at Global.COMportAddress from
 * Global.dictionary_COM, and the question states set Global.OK_flag from a modal dialog.
 */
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
            // Shown is raised once, after the window is first displayed, so Check_SW starts only
            // when the form is already on screen.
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
            e.Graphics.DrawLine(Pens.White, 16, 31, ((Control)sender).Width - 16, 31);
        }

        /// <summary>
        /// Places and shows the panels of a state. With flag the screen is cleared first; without it the state is
        /// shown over the current screen (the lamp screen stays behind the question and the compatibility message).
        /// </summary>
        private void Load_UI(string state, bool flag)
        {
            if (flag)
            {
                // Controls left out of this list keep whatever visibility an earlier state gave
                // them, so a control that a new state shows should be added here too.
                foreach (Control c in new Control[] { panel_sw_update, panel_Search_Product, panel_Tool_Update, panel_sw_update_fail, panel_FW_Update,
                    panel_CB_Complete, panel_fw_update_fail, panel_UpdateComplete, panel_LampMsg, panel_Internet, panel_NoConnectInternet,
                    button_installdriver, LabelUpdateMessage, label_Search_1, pictureBox_product, button_1, button_2, textBox_CB_SN, button_Read })
                {
                    c.Visible = false;
                }
                // Circle(false) undoes the Circle(true) that the searching states call, which none
                // of those cases undoes itself.
                Circle(false);
                panel_Main.Visible = true;
                button_Cancel_1.Visible = false;
            }

            // A state that matches no case does nothing more; with flag true the screen is then
            // simply cleared.
            switch (state)
            {
                case "Searching SW Update":
                case "Search Product":
                case "Install Driver":
                    Zoom_MainForm(true);
                    // The nested conditional picks the text by state, e.g. "Searching SW Update"
                    // matches neither test and gets "Checking for update...".
                    label_Search_1.Text = state == "Search Product" ? "Searching for product..." : state == "Install Driver" ? "Installing the driver..." : "Checking for update...";
                    label_Search_1.Visible = true;
                    Show_Panel(panel_Search_Product, 60);
                    Circle(true);
                    break;
                case "Load Product = 0":
                    Zoom_MainForm(true);
                    label_Search_1.Text = "No product found.";
                    label_Search_1.Visible = true;
                    button_installdriver.Text = "Install driver";
                    button_installdriver.Visible = true;
                    Show_Panel(panel_Search_Product, 40);
                    break;
                case "Load Product > 1":
                    Zoom_MainForm(true);
                    label_Search_1.Text = "More than one product found.";
                    label_Search_1.Visible = true;
                    LabelUpdateMessage.Text = "Please connect one lamp only.";
                    LabelUpdateMessage.Visible = true;
                    Show_Panel(panel_Search_Product, 50);
                    break;
                case "Load Product = 1":
                    // The dictionary indexer throws KeyNotFoundException if Global.COMportAddress
                    // is not a key, so the port must already be in the dictionary.
                    Load_Product_Screen(Global.dictionary_COM[Global.COMportAddress]);
                    break;
                case "FW Update ?":
                case "Custom : ?":
                    // Path.GetFileName keeps only the file name of the chosen firmware, so the
                    // question does not show its whole folder path.
                    Form_UpdateQuestion = new Form_Msg_UpdateQuestion(state == "FW Update ?" ? "Do you want to update the firmware?"
                        : "Do you want to update the firmware with " + Path.GetFileName(Global.FileName) + "?");
                    // ShowDialog blocks until the dialog closes; only Yes sets OK_flag, so closing
                    // the dialog any other way counts as No.
                    Global.OK_flag = Form_UpdateQuestion.ShowDialog(this) == DialogResult.Yes;
                    // A form shown with ShowDialog is not disposed when it closes, so it is
                    // disposed here and the field is cleared.
                    Form_UpdateQuestion.Dispose();
                    Form_UpdateQuestion = null;
                    break;
                case "Custom_Compatible_Fail":
                    label_Internet.Text = "This firmware is not compatible with the lamp.";
                    Show_Panel(panel_Internet, 88);
                    // The chained assignment hides both the Update button and the up-to-date
                    // panel, so neither shows beside the message over the lamp screen.
                    button_1.Visible = panel_CB_Complete.Visible = false;
                    break;
                case "FW Update":
                    Zoom_MainForm(true);
                    label_FW_Update_Msg.Text = "Updating the firmware." + Environment.NewLine + "Please keep the lamp connected.";
                    label_FW_Update_Msg.Visible = true;
                    Show_Panel(panel_FW_Update, 60);
                    break;
                case "FW Update Fail":
                    Zoom_MainForm(false);
                    label_fw_update_fail_Msg.Text = "Please check the lamp's connection and try again." + Environment.NewLine + "The log is saved as " + Global.export_fileName + ".";
                    Show_Panel(panel_fw_update_fail, 100);
                    break;
                case "CB Update Complete":
                case "DB Update Complete":
                    Zoom_MainForm(true);
                    label_UpdateComplete.Text = (state == "CB Update Complete" ? "The controller firmware is updated." : "The firmware is updated.") + Environment.NewLine + "Press OK to read the lamp again.";
                    Show_Panel(panel_UpdateComplete, 40);
                    break;
                case "SW Update?":
                    Zoom_MainForm(true);
                    // The "V" is added here, so a version string that already began with V would
                    // show it twice.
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
                    // The bar is reset to 0 of 100 so that a second download attempt starts from
                    // empty.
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

        /// <summary>
        /// The lamp screen (tall layout): the model's picture, installed and latest versions, and the Update button
        /// with the new version; up to date: panel_CB_Complete; latest versions unknown (update server out of reach):
        /// panel_NoConnectInternet. In engineer mode the controller's serial number and the EEPROM button show, and a
        /// lamp found up to date is recorded.
        /// </summary>
        private void Load_Product_Screen(Product product)
        {
            Zoom_MainForm(false);
            // The resource name comes from the model, e.g. Model_Name "X" gives
            // "MelneNo.Resources.images.X.png"; with no such resource the stream is null and the
            // picture box is left empty instead of failing.
            Stream picture = Assembly.GetExecutingAssembly().GetManifestResourceStream("MelneNo.Resources.images." + product.Model_Name + ".png");
            pictureBox_product.Image = picture != null ? new Bitmap(picture) : null;
            pictureBox_product.Visible = true;

            LabelFirmwareVersion.Text = Version_Text(product.ProductVersion_CB, product.ProductVersion_DB);
            // Only the latest firmware has a date here, so the installed-version date is blanked
            // rather than left from another lamp.
            LabelFirmwaredate.Text = "";
            LabelFirmwareVersion_new.Text = Version_Text(product.Update_New_Version_CB, product.Update_New_Version_DB);
            LabelFirmwaredate_new.Text = product.Update_New_date_CB;
            Show_Panel(panel_LampMsg, 330);

            textBox_CB_SN.Text = product.Product_ArraySN_CB;
            textBox_CB_SN.Visible = Global.engineer_mode == 1;
            button_Read.Text = "EEPROM";
            button_Read.Visible = Global.engineer_mode == 1 && product.Driver_Qty > 0;

            // An empty latest controller version means the latest versions are unknown; that alone
            // selects the no-connection panel, whatever the driver version says.
            bool known = product.Update_New_Version_CB != "";
            // An update is offered only when the latest version is strictly greater; an equal or
            // older one counts as up to date.
            bool cb_new = known && versionTodouble(product.Update_New_Version_CB) > versionTodouble(product.ProductVersion_CB);
            // The driver version counts only for a lamp that has drivers and when a latest driver
            // version is known.
            bool db_new = product.Driver_Qty > 0 && product.Update_New_Version_DB != "" && versionTodouble(product.Update_New_Version_DB) > versionTodouble(product.ProductVersion_DB);
            button_2.Text = "Custom update";
            button_2.Visible = true;
            if (!known)
            {
                panel_NoConnectInternet.Location = new Point(0, 88);
                panel_NoConnectInternet.Visible = true;
            }
            else if (cb_new || db_new)
            {
                // The controller version wins when both are newer; e.g. CB "V2.1" and DB "V3.2"
                // both newer gives "Update V2.1", and removing V prevents "VV".
                button_1.Text = "Update V" + (cb_new ? product.Update_New_Version_CB : product.Update_New_Version_DB).Replace("V", "");
                button_1.Visible = true;
            }
            else
            {
                label_Complete_Version.Text = "V" + product.ProductVersion_CB.Replace("V", "");
                label_Complete_date.Text = product.Update_New_date_CB;
                panel_CB_Complete.Size = new Size(340, 70);
                Show_Panel(panel_CB_Complete, 418);
                // save_Lamp_version runs only in engineer mode and only on this up-to-date branch.
                if (Global.engineer_mode == 1) save_Lamp_version();
            }
        }

        /// <summary>"V2.0" for the controller, "V2.0 / V3.0" with the driver's beside it; "" when unknown.</summary>
        private static string Version_Text(string cb, string db)
        {
            // Replace strips every V, so both "V2.0" and "2.0" give "V2.0"; cb "V2.0", db "3.0"
            // gives "V2.0 / V3.0", while cb "" with db "3.0" gives " / V3.0".
            string text = cb == "" ? "" : "V" + cb.Replace("V", "");
            if (db != "") text += " / V" + db.Replace("V", "");
            return text;
        }

        private void Show_Panel(Control panel, int y)
        {
            panel.Location = new Point(0, y);
            panel.Visible = true;
            // BringToFront raises the panel above overlapping siblings, which is how a state shown
            // without clearing appears over the lamp screen.
            panel.BringToFront();
        }
    }
}
