using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace MelneNo
{
    public partial class Form_Main : Form
    {
        /// <summary>
        /// Probes every port of dictionary_COM and keeps the lamps: their mode, board, versions, serial numbers and
        /// driver count from the lamp, their infor.xml entry, and the latest versions (from the update server for
        /// Server models, built into the program for BuildIn ones). Result is true when a lamp is left.
        /// </summary>
        private void bw_USB_DoWork(object sender, DoWorkEventArgs e)
        {
            cls_universal cu = new cls_universal();
            XmlDocument document = new XmlDocument();
            using (Stream infor = Assembly.GetExecutingAssembly().GetManifestResourceStream("MelneNo.Resources.infor.xml")) document.Load(infor);
            int baudrate = int.Parse(document.SelectSingleNode("DiCon/Baudate/B").InnerText.Trim());

            foreach (string port in new List<string>(Global.dictionary_COM.Keys))
            {
                bw_USB.ReportProgress(0);
                Global.COMportAddress = port;
                Check_Product_Mode(0);
                Product product = Global.dictionary_COM[port];
                if ((product.ProductMode != "AP" && product.ProductMode != "BT") || product.Model_Board == "" || product.Model_Name == "")
                {
                    Global.dictionary_COM.Remove(port);
                    continue;
                }

                product.BaudRate_AP = baudrate;
                if (product.ProductMode == "AP" && product.Model_Board == "CB")
                {
                    product.ProductVersion_CB = cu.SendData_Version(port, baudrate, 0);
                    product.Product_ArraySN_CB = cu.SendData_SN(port, baudrate, 0);
                    int.TryParse(cu.SendData_DriverQty(port, baudrate), out product.Driver_Qty);
                    product.Product_ArraySN_DB = new string[product.Driver_Qty];
                    for (int i = 0; i < product.Driver_Qty; i++)
                    {
                        product.Product_ArraySN_DB[i] = cu.SendData_SN(port, baudrate, i + 1);
                    }
                    if (product.Driver_Qty > 0)
                    {
                        product.ProductVersion_DB = cu.SendData_Version(port, baudrate, 1);
                        product.ProductVersion_EEPROM = cu.SendData_ReadEEPROM_version(port, baudrate, 1, false);
                    }
                }

                if (product.Update_New_menthod == "Server")
                {
                    // "CB version:date,DB version:date"
                    string[] latest = cu.GetFirmwareVersionFromServer(product.ServerAction.Replace("+", "&").Trim()).Split(',');
                    if (latest.Length > 1)
                    {
                        string[] cb = latest[0].Split(':');
                        string[] db = latest[1].Split(':');
                        if (cb.Length == 2) { product.Update_New_Version_CB = cb[0].Trim(); product.Update_New_date_CB = cb[1].Trim(); }
                        if (db.Length == 2) product.Update_New_Version_DB = db[0].Trim();
                        Global.FW_CB.FW_Version = product.Update_New_Version_CB;
                        Global.FW_DB.FW_Version = product.Update_New_Version_DB;
                    }
                }
                else if (product.Update_New_menthod == "BuildIn")
                {
                    product.Update_New_Version_CB = product.BuildinVersion_CB;
                    product.Update_New_Version_DB = product.BuildinVersion_DB;
                }
                if (Global.Eng_debug_flag) Console.WriteLine("Found [" + port + "] " + product.Model_Name + " " + product.ProductMode + " CB " + product.ProductVersion_CB + " DB " + product.ProductVersion_DB + " x" + product.Driver_Qty);
                Global.Log += "Found [" + port + "] " + product.Model_Name + " " + product.ProductMode + " CB " + product.ProductVersion_CB + " DB " + product.ProductVersion_DB + " x" + product.Driver_Qty + Environment.NewLine;
            }
            e.Result = Global.dictionary_COM.Count > 0;
        }

        private void bw_USB_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Circle(true);
        }

        /// <summary>
        /// Fills a product's fields from its infor.xml entry, once per model.
        /// </summary>
        private static void Load_Product_Infor(Product product, XmlElement entry)
        {
            if (entry == null || product.Model_Name == entry.GetAttribute("Model_Name")) return;
            product.Model_Name = entry.GetAttribute("Model_Name");
            product.Model_AP_driver = entry.GetAttribute("Model_AP_driver");
            product.UpdateEEPROM = entry.GetAttribute("UpdateEEPROM");
            product.Update_New_menthod = entry.GetAttribute("Update_New_menthod");
            product.ServerAction = entry.GetAttribute("ServerAction");
            product.ServerFileName = entry.GetAttribute("ServerFileName");
            product.FWKeyWord_CB = entry.GetAttribute("FWKeyWord_CB");
            product.FWKeyWord_DB = entry.GetAttribute("FWKeyWord_DB");
            product.BuildinVersion_CB = entry.GetAttribute("BuildinVersion_CB");
            product.BuildinVersion_DB = entry.GetAttribute("BuildinVersion_DB");
            product.BuildinVersion_EEPROM = entry.GetAttribute("BuildinVersion_EEPROM");
            product.BuildinVersion_EEPROM_KP = entry.GetAttribute("BuildinVersion_EEPROM_KP");
        }

        /// <summary>
        /// Downloads the server's program into tmp_file with progress, then swaps it with the running program
        /// (sources_file, kept aside as tmp_file + ".old") through MoveFileEx. Result is true when the new program
        /// stands in sources_file.
        /// </summary>
        private void bw_Upgrade_SW_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = false;
            try
            {
                MyWebClient wc = new MyWebClient();
                string url = string.Format(Global.FOTA_new + Global.ServerFileName.Replace("+", "&"), Global.Product_Name_AP, Global.Product_Name_AP + "_" + Global.SW_Server.Version);
                if (Global.Eng_debug_flag) Console.WriteLine("Download the update program => " + url);
                Global.Log += "Download the update program => " + url + Environment.NewLine;

                using (Stream download = wc.OpenRead(url))
                using (FileStream file = File.Create(tmp_file))
                {
                    long total = 0;
                    long.TryParse(wc.ResponseHeaders[HttpResponseHeader.ContentLength], out total);
                    byte[] buffer = new byte[8192];
                    long done = 0;
                    int n;
                    while ((n = download.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, n);
                        done += n;
                        if (total > 0) bw_Upgrade_SW.ReportProgress((int)(done * 100 / total));
                    }
                }

                string old_file = tmp_file + ".old";
                if (MoveFileEx(sources_file, old_file, MoveFileFlags.MOVEFILE_REPLACE_EXISTING))
                {
                    if (MoveFileEx(tmp_file, sources_file, MoveFileFlags.MOVEFILE_REPLACE_EXISTING | MoveFileFlags.MOVEFILE_COPY_ALLOWED))
                    {
                        e.Result = true;
                    }
                    else
                    {
                        // The running program goes back in place, so a failed swap leaves it as it was.
                        Global.Log += "MoveFileEx Error => [ " + Marshal.GetLastWin32Error() + " ]" + Environment.NewLine;
                        MoveFileEx(old_file, sources_file, MoveFileFlags.MOVEFILE_REPLACE_EXISTING);
                    }
                }
                else
                {
                    Global.Log += "MoveFileEx Error => [ " + Marshal.GetLastWin32Error() + " ]" + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Update SW Error => [ " + ex.ToString() + " ]");
                Global.Log += "Update SW Error => [ " + ex.ToString() + " ]" + Environment.NewLine;
            }
        }

        private void bw_Upgrade_SW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progBarPlus_Tool_Update.Value = Math.Min(e.ProgressPercentage, progBarPlus_Tool_Update.Max);
            progBarPlus_Tool_Update.Refresh();
        }

        /// <summary>
        /// The swapped program is started and this one closes; a failure shows panel_sw_update_fail.
        /// </summary>
        private void bw_Upgrade_SW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null && e.Result is bool && (bool)e.Result)
            {
                Global.Log += "Update SW Result Finish => [ true ]" + Environment.NewLine;
                Process.Start(new ProcessStartInfo(sources_file) { UseShellExecute = false });
                comport_close();
                Close();
            }
            else
            {
                export_update_log();
                Load_UI("SW Update Fail", true);
            }
        }
        /// <summary>
        /// Driver firmware for a lamp with several drivers: the line goes to the drivers, then each driver in turn
        /// enters its bootloader and receives Global.FW_DB. e.Result is true when every driver took the image.
        /// </summary>
        private void bw_Upgrade_MutiDB_DoWork(object sender, DoWorkEventArgs e)
        {
            // When a CB image was also loaded, the driver steps carry on from the bar's current value.
            int step = Global.FW_CB.BinaryData != null ? progBarPlus_FW_Update.Value + 1 : 0;
            e.Result = false;
            try
            {
                DateTime dt = DateTime.Now;
                Product product;
                if (!Global.dictionary_COM.TryGetValue(Global.COMportAddress, out product) || Global.FW_DB.BinaryData == null) return;
                cls_universal cu = new cls_universal();

                byte[] image = new byte[Global.FW_DB.FirmwareFileSize];
                Array.Copy(Global.FW_DB.BinaryData, Global.FW_DB.STXStartAddress, image, 0, Global.FW_DB.FirmwareFileSize);
                Global.FW_DB.BinaryData = image;
                Global.FW_DB.STXStartAddress = 0;

                Check_Product_Mode(0);
                bw_Upgrade_MutiDB.ReportProgress(step++);
                if (product.Model_Board == "CB")
                {
                    string driver = cu.SendData_Driver(Global.COMportAddress, product.BaudRate_AP);
                    bw_Upgrade_MutiDB.ReportProgress(step++);
                    Global.Log += "[Control Board => Driver Board] ==> Check Result(" + driver + ")" + Environment.NewLine;
                    Check_Product_Mode(0);
                    bw_Upgrade_MutiDB.ReportProgress(step++);
                }
                Global.Log += "[Check Lamp Status] ==> Model_Board must [DB] = now [" + product.Model_Board + "]" + Environment.NewLine;
                if (product.Model_Board != "DB") return;

                Global.P_comport = new SerialPort(Global.COMportAddress, 250000, Parity.None, 8, StopBits.One);
                Global.P_comport.WriteTimeout = 1000;
                Global.P_comport.ReadTimeout = 3000;
                Global.P_comport.Open();

                string s = "OK";
                for (int ID = 1; ID <= product.Driver_Qty && Replied(s); ID++)
                {
                    // A driver already in its bootloader (an update cut short) takes the image without BOOTME.
                    if (cu.DoReceive_CheckBOOTME(Global.COMportAddress) == "AP")
                    {
                        s = cu.SendData_BOOTME(Global.COMportAddress, product.BaudRate_AP, ID, 0);
                        bw_Upgrade_MutiDB.ReportProgress(step++);
                    }
                    if (Replied(s)) s = Send_DB_Image(cu, ref step);
                    if (Global.Eng_debug_flag) Console.WriteLine("[Driver " + ID + "] ==> End(" + s + ")");
                    Global.Log += "[Driver " + ID + "] ==> End(" + s + ")" + Environment.NewLine;
                }
                e.Result = Replied(s);
                Global.Log += "[Total MutiDB Update] " + product.BaudRate_AP + " ==> Total time : " + (DateTime.Now - dt).TotalMilliseconds + Environment.NewLine;
            }
            catch (Exception ex)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Update MutiDB Error => [ " + ex.ToString() + " ]");
                Global.Log += "Update MutiDB Error => [ " + ex.ToString() + " ]" + Environment.NewLine;
                e.Result = false;
            }
        }

        private static bool Replied(string s)
        {
            return s != "" && s != "Error" && s != "NA";
        }

        /// <summary>
        /// YMODEM of Global.FW_DB to the drivers in their bootloader: SOHStart, the 1024-byte STX blocks (the last
        /// one padded with 0xFF), EOT, SOHEnd; stops at the first reply that is "", "Error" or "NA" and returns it.
        /// </summary>
        private string Send_DB_Image(cls_universal cu, ref int step)
        {
            string s = cu.SendData_SOHStart(Global.COMportAddress, Global.FileName != "" ? Path.GetFileName(Global.FileName) : "fw.bin", Global.FW_DB.FirmwareFileSize.ToString());
            bw_Upgrade_MutiDB.ReportProgress(step++);
            for (int k = 0; Replied(s) && k * 1024 < Global.FW_DB.FirmwareFileSize; k++)
            {
                byte[] buffer = new byte[1024];
                for (int j = 0; j < 1024; j++)
                {
                    buffer[j] = k * 1024 + j < Global.FW_DB.FirmwareFileSize ? Global.FW_DB.BinaryData[k * 1024 + j] : (byte)0xFF;
                }
                s = cu.SendData_STX(Global.COMportAddress, k + 1, buffer);
                bw_Upgrade_MutiDB.ReportProgress(step++);
            }
            if (Replied(s))
            {
                s = cu.SendData_EOT(Global.COMportAddress);
                bw_Upgrade_MutiDB.ReportProgress(step++);
            }
            if (Replied(s))
            {
                s = cu.SendData_SOHEnd(Global.COMportAddress);
                bw_Upgrade_MutiDB.ReportProgress(step++);
            }
            return s;
        }

        private void bw_Upgrade_MutiDB_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            bw_Upgrade_DB_ProgressChanged(sender, e);
        }

        /// <summary>
        /// As for one driver: the port is closed, then the EEPROM tables or the reboot and the completion screen.
        /// </summary>
        private void bw_Upgrade_MutiDB_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bw_Upgrade_DB_RunWorkerCompleted(sender, e);
        }
        /// <summary>
        /// Runs the USB-serial driver installer that ships beside the program (Driver\USB_Serial_Driver_Setup.exe)
        /// and waits for it. Result is true when it ran and ended with 0.
        /// </summary>
        private void bw_install_driver_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = false;
            string installer = Path.Combine(Path.Combine(Application.StartupPath, "Driver"), "USB_Serial_Driver_Setup.exe");
            if (!File.Exists(installer))
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Install driver => [ " + installer + " not found ]");
                Global.Log += "Install driver => [ " + installer + " not found ]" + Environment.NewLine;
                return;
            }
            using (Process setup = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = false }))
            {
                while (!setup.WaitForExit(200))
                {
                    bw_install_driver.ReportProgress(0);
                }
                e.Result = setup.ExitCode == 0;
                Global.Log += "Install driver => [ exit " + setup.ExitCode + " ]" + Environment.NewLine;
            }
        }

        private void bw_install_driver_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Circle(true);
        }

        private void bw_install_driver_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string result = e.Error != null ? e.Error.Message : e.Result.ToString();
            if (Global.Eng_debug_flag) Console.WriteLine("Install driver Result => [ " + result + " ]");
            Global.Log += "Install driver Result => [ " + result + " ]" + Environment.NewLine;
            Global.Search_Product_Count = 1;
            Search_Product();
        }
        private void Upgrade_CB()
        {
            Start_Upgrade(bw_Upgrade_CB);
        }

        private void Upgrade_DB()
        {
            Start_Upgrade(bw_Upgrade_DB);
        }

        private void Upgrade_MutiDB()
        {
            Start_Upgrade(bw_Upgrade_MutiDB);
        }

        /// <summary>
        /// The EEPROM tables; the versions they are stamped with are the product's built-in ones.
        /// </summary>
        private void Upgrade_EEPROM()
        {
            if (Global._dic_EEPROM != null) Global.EEPROM_Version = Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM.Trim();
            if (Global._dic_EEPROM_KP != null) Global.EEPROM_Version_KP = Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM_KP.Trim();
            Start_Upgrade(bw_Upgrade_EEPROM);
        }

        /// <summary>
        /// Shows the progress and starts a flash worker; update_status keeps any search from interrupting it.
        /// </summary>
        private void Start_Upgrade(BackgroundWorker worker)
        {
            update_status = true;
            Load_UI("FW Update", true);
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();
            }
        }
        private void button_SWUpdate_OK_Click(object sender, EventArgs e)
        {
            Load_UI("SW Update", true);
            if (!bw_Upgrade_SW.IsBusy)
            {
                bw_Upgrade_SW.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Cancel on the program-update question, and OK on its failure: the lamp search goes on.
        /// </summary>
        private void button_SWUpdate_Cancel_Click(object sender, EventArgs e)
        {
            Global.Search_Product_Count = 1;
            Search_Product();
        }

        private void button_SW_Update_Fail_Click(object sender, EventArgs e)
        {
            button_SWUpdate_Cancel_Click(sender, e);
        }
        /// <summary>
        /// OK after a flash, failed or complete: the lamp is searched again.
        /// </summary>
        private void button_fw_Update_Fail_Click(object sender, EventArgs e)
        {
            update_status = false;
            Global.Search_Product_Count = 1;
            Search_Product();
        }

        private void button_UpdateComplete_Click(object sender, EventArgs e)
        {
            button_fw_Update_Fail_Click(sender, e);
        }
        /// <summary>
        /// The custom update: a firmware file the user chooses is flashed as the Update button flashes, when it
        /// carries the lamp's controller or driver keyword and check_CustomUpdate allows its version.
        /// </summary>
        private void button_2_Click(object sender, EventArgs e)
        {
            OpenFileDialog1.Filter = "Firmware (*.bin)|*.bin|All files (*.*)|*.*";
            if (OpenFileDialog1.ShowDialog(this) != DialogResult.OK) return;

            Product product = Global.dictionary_COM[Global.COMportAddress];
            Global.FileName = OpenFileDialog1.FileName;

            Global.Firmware cb = Check_UpdateFile(Global.FileName, "", null, product.FWKeyWord_CB);
            Global.Firmware db = Check_UpdateFile(Global.FileName, "", null, product.Driver_Qty > 0 ? product.FWKeyWord_DB : "");
            bool is_CB = cb.Check_Result.Contains(":");
            bool is_DB = !is_CB && db.Check_Result.Contains(":");
            Tuple<bool, bool, bool, bool, bool> allowed = null;
            if (is_CB || is_DB)
            {
                allowed = check_CustomUpdate(is_CB ? cb.FW_Version.Replace("V", "") : "", product.ProductVersion_CB.Replace("V", "").Replace(" ", "").Trim(),
                    is_DB ? db.FW_Version.Replace("V", "") : "", product.ProductVersion_DB.Replace("V", "").Replace(" ", "").Trim());
            }
            if (allowed == null || !(is_CB ? allowed.Item1 : allowed.Item2))
            {
                Load_UI("Custom_Compatible_Fail", false);
                return;
            }

            // Only the chosen image and the tables allowed with it are flashed; nothing is left from an earlier attempt.
            Global.FW_CB = is_CB ? cb : new Global.Firmware();
            Global.FW_DB = is_CB ? new Global.Firmware() : db;
            Global._dic_EEPROM = Global._dic_EEPROM_KP = Global._dic_EEPROM_LUX = null;
            Global.EEPROM_Version = Global.EEPROM_Version_KP = "";
            if (allowed.Item3) load_buildin_eeprom("ALL"); else if (allowed.Item4) load_buildin_eeprom("KP");
            if (allowed.Item5) load_buildin_eeprom("LUX");
            Global.select_method = "Custom_Update";
            Upgrade();
        }
        private void button_installdriver_Click(object sender, EventArgs e)
        {
            if (!bw_install_driver.IsBusy)
            {
                Load_UI("Install Driver", true);
                bw_install_driver.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Engineer mode: the EEPROM button shows each driver's EEPROM version.
        /// </summary>
        private void button_Read_Click(object sender, EventArgs e)
        {
            Product product = Global.dictionary_COM[Global.COMportAddress];
            cls_universal cu = new cls_universal();
            string text = "EEPROM";
            for (int ID = 1; ID <= product.Driver_Qty; ID++)
            {
                text += Environment.NewLine + ID + ": " + cu.SendData_ReadEEPROM_version(Global.COMportAddress, product.BaudRate_AP, ID, true);
            }
            button_Read.Text = text;
        }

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
