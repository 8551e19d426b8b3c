/*
 * Handles part of the main window's work: it reacts to Windows device-change messages by
 * rescanning for the product, checks a web server for a newer version of this program, and sends
 * firmware to the connected device over a serial port. Checking and uploading run on
 * BackgroundWorker threads created in initBackgroundWorker, so that method has to run before any
 * worker is started. Each worker's completion and progress handlers run back on the UI thread,
 * where they update controls or start the next step. Much of the state lives in the static Global
 * class: the log text, the search counter, the server and program versions, the firmware buffer
 * and the open serial port. The firmware upload goes bootloader switch, SOH start, 1024-byte STX
 * packets, EOT and SOH end, and stops at the first step that fails.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;
using Ini;
using System.Reflection;
using ProgBar;

namespace MelneNo
{
    public partial class Form_Main : Form
    {
        Form_Msg_UpdateQuestion Form_UpdateQuestion;
        Point startPoint;

        /// <summary>
        /// Every worker stays null until initBackgroundWorker creates it and attaches its DoWork,
        /// ProgressChanged and RunWorkerCompleted handlers.
        /// </summary>
        private BackgroundWorker bw_USB;
        private BackgroundWorker bw_SW;
        private BackgroundWorker bw_Upgrade_SW;
        private BackgroundWorker bw_Upgrade_CB;
        private BackgroundWorker bw_Upgrade_DB;
        private BackgroundWorker bw_Upgrade_MutiDB;
        private BackgroundWorker bw_Upgrade_EEPROM;
        private BackgroundWorker bw_install_driver;

        private LoadingCircle loadingCircle1;
        private Label label5;
        private Button button_1;
        private Button button_2;
        private Label label_Pg_Version;
        private Label LabelUpdateMessage;
        private Panel panel_LampMsg;
        internal Label LabelFirmwareVersion;
        private Label label_Select_method;
        private Label label1;
        internal Label LabelFirmwareVersion_new;
        private Label label_Offline_remark_1;
        internal Label LabelFirmwaredate_new;
        internal Label LabelFirmwaredate;
        private PictureBox pictureBox_product;
        private Panel panel_sw_update;
        private Label label_SW_Program_Version;
        private Label label_SW_Program_date;
        private Label label6;
        private Label label_SW_Server_Version;
        private Label label_SW_Server_date;
        private Panel panel_Search_Product;
        private Label label_Search_1;
        private Button button_SWUpdate_Cancel;
        private Button button_SWUpdate_OK;
        private Panel panel_Tool_Update;
        /// <summary>
        /// bw_Upgrade_CB uses the current value of progBarPlus_FW_Update as its starting step, so
        /// progress carries on from wherever earlier steps left the bar.
        /// </summary>
        internal ProgBarPlus progBarPlus_Tool_Update;
        private Label label_Tool_Update_Msg;
        private Panel panel_Main;
        private Panel panel_sw_update_fail;
        private Button button_sw_Update_Fail;
        private Label label_sw_update_fail_Msg;
        private Panel panel_FW_Update;
        internal ProgBarPlus progBarPlus_FW_Update;
        private Label label_FW_Update_Msg;
        private Panel panel_CB_Complete;
        private Label label3;
        internal Label label_Complete_date;
        internal Label label_Complete_Version;
        private Panel panel_fw_update_fail;
        private Button button_fw_Update_Fail;
        private Label label_fw_update_fail_Msg;
        private Label label2;
        private Button button_Cancel_2;
        private Button button_Cancel_1;
        private Panel panel_UpdateComplete;
        private Button button_UpdateComplete;
        private Label label_UpdateComplete;
        private Label label_Offline_remark_2;
        private Panel panel_NoConnectInternet;
        private Panel panel_Internet;
        private Label label_Internet;
        private Label label_Engineer_Mode;
        private Button button_Read;
        private TextBox textBox_CB_SN;
        private Label label_Pg_Version_date;
        private Button button_installdriver;

        /// <summary>
        /// With SetLastError set, a caller can read the Win32 error code through
        /// Marshal.GetLastWin32Error after a false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// These are event codes that arrive in wParam of WM_DEVICECHANGE, and WndProc compares
        /// wParam against them.
        /// </summary>
        const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// These are the standard Win32 DBT_* values for WM_DEVICECHANGE.
        /// </summary>
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVEPENDING = 0x8003;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        const int DBT_DEVTYP_PORT = 3;
        const int DBT_DEVNODES_CHANGED = 7;

        /// <summary>
        /// FindWindow returns IntPtr.Zero when no top-level window matches the class name or title.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Loads the "on" picture from the assembly's embedded resources on every mouse enter. The
        /// resource name is the default namespace plus the folder path, joined with dots.
        /// </summary>
        private void button_1_MouseEnter(object sender, EventArgs e)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            Stream imgStream = _assembly.GetManifestResourceStream("MelneNo.Resources.images.Button_on.png");

            // If the resource name doesn't match, GetManifestResourceStream returns null and the
            // button keeps its current picture.
            if (imgStream != null)
            {
                Bitmap img = new Bitmap(imgStream);

                Button _button = ((Button)sender);
                // The old bitmap is disposed before it is replaced, so repeated hovering doesn't
                // pile up undisposed GDI bitmaps. The new one is attached right after, so the
                // button never draws a disposed image.
                if (_button.BackgroundImage != null) _button.BackgroundImage.Dispose();
                _button.BackgroundImage = img;
            }
        }

        /// <summary>
        /// Mirror of button_1_MouseEnter that puts back the "off" picture when the pointer leaves.
        /// Any button can share this handler because the button is taken from sender.
        /// </summary>
        private void button_1_MouseLeave(object sender, EventArgs e)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            Stream imgStream = _assembly.GetManifestResourceStream("MelneNo.Resources.images.Button_off.png");

            if (imgStream != null)
            {
                Bitmap img = new Bitmap(imgStream);

                Button _button = ((Button)sender);
                if (_button.BackgroundImage != null) _button.BackgroundImage.Dispose();
                _button.BackgroundImage = img;
            }
        }

        /// <summary>
        /// Same hover pattern as button_1, using the install-driver pictures.
        /// </summary>
        private void button_installdriver_MouseEnter(object sender, EventArgs e)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            Stream imgStream = _assembly.GetManifestResourceStream("MelneNo.Resources.images.Button_install_driver_on.png");

            if (imgStream != null)
            {
                Bitmap img = new Bitmap(imgStream);

                Button _button = ((Button)sender);
                if (_button.BackgroundImage != null) _button.BackgroundImage.Dispose();
                _button.BackgroundImage = img;
            }
        }

        /// <summary>
        /// Restores the install-driver "off" picture, using the same null check and
        /// dispose-before-replace order as the other hover handlers.
        /// </summary>
        private void button_installdriver_MouseLeave(object sender, EventArgs e)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            Stream imgStream = _assembly.GetManifestResourceStream("MelneNo.Resources.images.Button_install_driver_off.png");

            if (imgStream != null)
            {
                Bitmap img = new Bitmap(imgStream);

                Button _button = ((Button)sender);
                if (_button.BackgroundImage != null) _button.BackgroundImage.Dispose();
                _button.BackgroundImage = img;
            }
        }

        /// <summary>
        /// Calls base.WndProc first, so every message gets its normal handling before the
        /// device-change check. The extra work only adds a product rescan.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            try
            {
                // Messages other than WM_DEVICECHANGE leave right after the default processing.
                if (m.Msg != WM_DEVICECHANGE) return;
                IntPtr wParam = m.WParam;
                // For WM_DEVICECHANGE the event code is in wParam. Only arrival, remove-complete
                // and node-changed events trigger a rescan.
                switch (wParam.ToInt32())
                {
                    // On a device arrival, Search_Product_Count is reset to 1 before
                    // Search_Product runs, so the search starts from its first attempt.
                    case DBT_DEVICEARRIVAL:
                        if (Global.Eng_debug_flag) Console.WriteLine("IN => [ " + DBT_DEVICEARRIVAL.ToString() + " ]");
                        Global.Log += "插入 => [ " + DBT_DEVICEARRIVAL.ToString() + " ]" + Environment.NewLine;
                        Global.Search_Product_Count = 1;
                        Search_Product();
                        break;
                    // A completed removal also resets the counter to 1 and rescans, so the form
                    // notices when the product was unplugged.
                    case DBT_DEVICEREMOVECOMPLETE:
                        if (Global.Eng_debug_flag) Console.WriteLine("OUT => [ " + DBT_DEVICEREMOVECOMPLETE.ToString() + " ]");
                        Global.Log += "OUT => [ " + DBT_DEVICEREMOVECOMPLETE.ToString() + " ]" + Environment.NewLine;
                        Global.Search_Product_Count = 1;
                        Search_Product();
                        break;
                    // A node change rescans without resetting Search_Product_Count, so a search
                    // already under way keeps its current count.
                    case DBT_DEVNODES_CHANGED:
                        if (Global.Eng_debug_flag) Console.WriteLine("device status change");
                        Global.Log += "device status change" + Environment.NewLine;
                        Search_Product();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged and not rethrown. A failing rescan therefore can't break
                // the window's message loop.
                if (Global.Eng_debug_flag) Console.WriteLine("WndProc Error => [ " + ex.ToString() + " ]");
                Global.Log += "WndProc Error => [ " + ex.ToString() + " ]" + Environment.NewLine;
            }
        }

        /// <summary>
        /// Builds the eight workers. Every one reports progress and accepts cancellation, and each
        /// has its DoWork, ProgressChanged and RunWorkerCompleted handlers bound by name.
        /// </summary>
        private void initBackgroundWorker()
        {
            #region bw_SW

            // Worker for the online check that asks whether a newer version of this program
            // exists.
            this.bw_SW = new System.ComponentModel.BackgroundWorker();
            this.bw_SW.WorkerReportsProgress = true;
            this.bw_SW.WorkerSupportsCancellation = true;
            this.bw_SW.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_SW_DoWork);
            this.bw_SW.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_SW_ProgressChanged);
            this.bw_SW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_SW_RunWorkerCompleted);
            #endregion

            #region bw_USB

            // USB worker. Its handlers are bound here.
            this.bw_USB = new System.ComponentModel.BackgroundWorker();
            this.bw_USB.WorkerReportsProgress = true;
            this.bw_USB.WorkerSupportsCancellation = true;
            this.bw_USB.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_USB_DoWork);
            this.bw_USB.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_USB_ProgressChanged);
            this.bw_USB.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_USB_RunWorkerCompleted);
            #endregion

            #region bw_install_driver
                // Worker for driver installation.
                this.bw_install_driver = new System.ComponentModel.BackgroundWorker();
                this.bw_install_driver.WorkerReportsProgress = true;
                this.bw_install_driver.WorkerSupportsCancellation = true;
                this.bw_install_driver.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_install_driver_DoWork);
                this.bw_install_driver.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_install_driver_ProgressChanged);
                this.bw_install_driver.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_install_driver_RunWorkerCompleted);
             #endregion

            #region bw_Upgrade_SW

            // Worker that downloads and applies a program update.
            this.bw_Upgrade_SW = new System.ComponentModel.BackgroundWorker();
            this.bw_Upgrade_SW.WorkerReportsProgress = true;
            this.bw_Upgrade_SW.WorkerSupportsCancellation = true;
            this.bw_Upgrade_SW.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_Upgrade_SW_DoWork);
            this.bw_Upgrade_SW.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_Upgrade_SW_ProgressChanged);
            this.bw_Upgrade_SW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_Upgrade_SW_RunWorkerCompleted);
            #endregion

            #region bw_Upgrade_CB

            // Worker that sends firmware to the device connected on Global.COMportAddress.
            this.bw_Upgrade_CB = new System.ComponentModel.BackgroundWorker();
            this.bw_Upgrade_CB.WorkerReportsProgress = true;
            this.bw_Upgrade_CB.WorkerSupportsCancellation = true;
            this.bw_Upgrade_CB.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_Upgrade_CB_DoWork);
            this.bw_Upgrade_CB.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_Upgrade_CB_ProgressChanged);
            this.bw_Upgrade_CB.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_Upgrade_CB_RunWorkerCompleted);
            #endregion

            #region bw_Upgrade_DB

            // Worker for the firmware stage named DB.
            this.bw_Upgrade_DB = new System.ComponentModel.BackgroundWorker();
            this.bw_Upgrade_DB.WorkerReportsProgress = true;
            this.bw_Upgrade_DB.WorkerSupportsCancellation = true;
            this.bw_Upgrade_DB.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_Upgrade_DB_DoWork);
            this.bw_Upgrade_DB.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_Upgrade_DB_ProgressChanged);
            this.bw_Upgrade_DB.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_Upgrade_DB_RunWorkerCompleted);
            #endregion

            #region bw_Upgrade_MutiDB

            // Worker for the multi-device variant of the DB firmware stage.
            this.bw_Upgrade_MutiDB = new System.ComponentModel.BackgroundWorker();
            this.bw_Upgrade_MutiDB.WorkerReportsProgress = true;
            this.bw_Upgrade_MutiDB.WorkerSupportsCancellation = true;
            this.bw_Upgrade_MutiDB.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_Upgrade_MutiDB_DoWork);
            this.bw_Upgrade_MutiDB.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_Upgrade_MutiDB_ProgressChanged);
            this.bw_Upgrade_MutiDB.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_Upgrade_MutiDB_RunWorkerCompleted);
            #endregion

            #region bw_Upgrade_EEPROM

            // Worker for the EEPROM stage.
            this.bw_Upgrade_EEPROM = new System.ComponentModel.BackgroundWorker();
            this.bw_Upgrade_EEPROM.WorkerReportsProgress = true;
            this.bw_Upgrade_EEPROM.WorkerSupportsCancellation = true;
            this.bw_Upgrade_EEPROM.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_Upgrade_EEPROM_DoWork);
            this.bw_Upgrade_EEPROM.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bw_Upgrade_EEPROM_ProgressChanged);
            this.bw_Upgrade_EEPROM.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bw_Upgrade_EEPROM_RunWorkerCompleted);
            #endregion
        }

        /// <summary>
        /// Runs on the worker thread and sets e.Result to true only when the server reports a
        /// version strictly higher than Global.SW_Program.Version. A response that isn't a single
        /// comma-free field leaves e.Result null, which the completed handler treats like "no
        /// update".
        /// </summary>
        private void bw_SW_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // If the product name or the server base address is empty, the check is skipped.
                // The flags are still set so the internet notice closes and the product search can
                // go on.
                if (Global.Product_Name_AP != "" && Global.FOTA_new != "")
                {
                    MyWebClient wc = new MyWebClient();

                    //Global.ServerAction伺服器資訊
                    string strResponseString = string.Format(Global.FOTA_new + Global.ServerAction.Replace("+", "&"), "").Trim();
                    if (Global.Eng_debug_flag) Console.WriteLine("Check the latest version of the update program => " + strResponseString);
                    // DownloadString blocks this worker thread. A network or HTTP failure throws
                    // into the catch below, which sets the result to false.
                    string ResponseString =   wc.DownloadString(strResponseString);

                    if (Global.Eng_debug_flag) Console.WriteLine("Check the latest version of the server => " + ResponseString);
                    // Quotes are stripped before splitting. The reply is expected as a single
                    // field of the form "Version:date", for example "V1.3:yyyy-mm-dd".
                    ResponseString = ResponseString.Replace("\"", "").Trim();
                    string[] ServerActionResult = ResponseString.Split(',');
                    if (ServerActionResult.Length == 1)
                    {
                        string[] ServerActionResult1 = ServerActionResult[0].Split(':');

                        // Server info is only stored when the field splits into exactly two parts.
                        // Otherwise Global.SW_Server keeps whatever values it already had.
                        if (ServerActionResult1.Length == 2)
                        {
                            Global.Internet_flag = true;    //跳開 Label_Internet

                            //Server
                            Global.SW_Server.Version = ServerActionResult1[0].Trim();
                            // Dashes in the date become dots, so a "yyyy-mm-dd" reply is stored as
                            // "yyyy.mm.dd".
                            Global.SW_Server.date = ServerActionResult1[1].Trim().Replace("-", ".").Trim();
                        }

                        //Server
                        string[] sSW_Server = null;
                        double dSW_Server = 0;
                        // An empty server version leaves dSW_Server at 0, which can never beat the
                        // program version, so no update is offered.
                        if (Global.SW_Server.Version != "")
                        {
                            sSW_Server = Global.SW_Server.Version.Replace("V", "").Trim().Split('.');
                            if (sSW_Server != null)
                            {
                                if (sSW_Server.Length == 2)
                                {
                                    // "V1.2" gives 1 + 2 × 0.01 = 1.02, and "V1.2.3" gives 1 + 0.02 +
                                    // 0.0003 = 1.0203. Any other part count leaves 0, and a
                                    // non-numeric part throws into the catch.
                                    dSW_Server = int.Parse(sSW_Server[0]) + int.Parse(sSW_Server[1]) * 0.01;
                                }
                                else if (sSW_Server.Length == 3)
                                {
                                    dSW_Server = int.Parse(sSW_Server[0]) + int.Parse(sSW_Server[1]) * 0.01 + int.Parse(sSW_Server[2]) * 0.0001;
                                }
                            }
                        }

                        //Program
                        double dSW_Program = 0;
                        if (Global.SW_Program.Version != "")
                        {
                            // The same array variable is reused for the program's own version.
                            // Both sides use the same conversion, so V1.10 (1.10) compares above
                            // V1.9 (1.09).
                            sSW_Server = Global.SW_Program.Version.Replace("V", "").Trim().Split('.');
                            if (sSW_Server != null)
                            {
                                if (sSW_Server.Length == 2)
                                {
                                    dSW_Program = int.Parse(sSW_Server[0]) + int.Parse(sSW_Server[1]) * 0.01;
                                }
                                else if (sSW_Server.Length == 3)
                                {
                                    dSW_Program = int.Parse(sSW_Server[0]) + int.Parse(sSW_Server[1]) * 0.01 + int.Parse(sSW_Server[2]) * 0.0001;
                                }
                            }
                        }

                        // The comparison is strictly greater. An equal or older server version
                        // sets the result to false and sets the search counter back to 1.
                        if (dSW_Server > dSW_Program)
                        {
                            e.Result = true;
                        }
                        else
                        {
                            Global.Search_Product_Count = 1;    //開通 Search_Product
                            e.Result = false;
                        }
                    }
                }
                else
                {
                    // Reached when the check is skipped. It sets the same flags and result as a
                    // "no newer version" answer.
                    Global.Internet_flag = true;    //跳開 Label_Internet
                    Global.Search_Product_Count = 1;    //開通 Search_Product
                    e.Result = false;
                }
            }
            catch (Exception ex)
            {
                // Download, parse and int.Parse failures all end here. They are logged and
                // reported as "no update", so the form goes on to search for the product.
                if (Global.Eng_debug_flag) Console.WriteLine("Check SW Error => [ " + ex.ToString() + " ]");
                Global.Log += "Check SW Error => [ " + ex.ToString() + " ]" + Environment.NewLine;
                e.Result = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread and calls Circle(true) for any progress report.
        /// </summary>
        private void bw_SW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Circle(true);
        }

        /// <summary>
        /// Runs on the UI thread after bw_SW finishes. Only a true result opens the update prompt;
        /// every other outcome calls Search_Product to go on to device detection.
        /// </summary>
        private void bw_SW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Check SW Cancelled!");
                Global.Log += "Check SW Cancelled!" + Environment.NewLine;
                Search_Product();
            }
            else if (e.Error != null)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Check SW [" + Global.Search_Product_Count.ToString() + "] Error => [ " + e.Error.Message + " ]");
                Global.Log += "Check SW [" + Global.Search_Product_Count.ToString() + "] Error => [ " + e.Error.Message + " ]" + Environment.NewLine;
                Search_Product();
            }
            else if (e.Result is bool && (bool)e.Result)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Check SW [" + Global.Search_Product_Count.ToString() + "] Result => [ true ]");
                Global.Log += "Check SW [" + Global.Search_Product_Count.ToString() + "] Result => [ true ]" + Environment.NewLine;
                Load_UI("SW Update?", true);
            }
            else
            {
                // This branch also logs the raw Result, Cancelled and Error values, which helps
                // tell a null result apart from a false one.
                if (Global.Eng_debug_flag) Console.WriteLine("Check SW [" + Global.Search_Product_Count.ToString() + "] e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled.ToString() + " ] , e.Error => [ " + e.Error + " ]");
                Global.Log += "Check SW [" + Global.Search_Product_Count.ToString() + "] e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled.ToString() + " ] , e.Error => [ " + e.Error + " ]" + Environment.NewLine;
                Search_Product();
            }
        }

        /// <summary>
        /// Writes Global.Log to Global.export_fileName next to the executable. A log that is empty
        /// or only whitespace writes nothing and leaves any earlier file in place.
        /// </summary>
        private void export_update_log()
        {
            if (Global.Log.Trim() != "")
            {
                string filename = Application.StartupPath + "\\" + Global.export_fileName;
                // The old file is deleted first, so even though the writer is opened in append
                // mode, the file ends up holding only the current log.
                if (System.IO.File.Exists(filename))
                {
                    System.IO.File.Delete(filename);
                }

                using (StreamWriter sw = new StreamWriter(filename, true))
                {
                    sw.WriteLine(Global.Log);
                }
            }
        }

        /// <summary>
        /// Closes the shared serial port if one was created and is open, and logs its name in
        /// either case. Close errors are logged and not thrown.
        /// </summary>
        private void comport_close()
        {
            try
            {
                //COM port - USB, Upgrade : 父機
                if (Global.P_comport != null)
                {
                    if (Global.P_comport.IsOpen)
                        Global.P_comport.Close();

                    if (Global.Eng_debug_flag) Console.WriteLine(Global.P_comport.PortName + " => Close");
                    Global.Log += Global.P_comport.PortName + " => Close" + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Global.P_comport.Close Error => [ " + ex.ToString() + " ]");
                Global.Log += "Global.P_comport.Close Error => [ " + ex.ToString() + " ]" + Environment.NewLine;
            }
        }

        /// <summary>
        /// Sends Global.FW_CB.BinaryData to the device on Global.COMportAddress through the
        /// bootloader protocol. e.Result starts as false and becomes true only if the final SOHEnd
        /// step gets a valid reply.
        /// </summary>
        private void bw_Upgrade_CB_DoWork(object sender, DoWorkEventArgs e)
        {
            // The step counter starts from the bar's current value, and every ReportProgress call
            // moves it up by one.
            int FileProcessNum = progBarPlus_FW_Update.Value;
            String strResult = "";
            e.Result = false;

            try
            {
                DateTime dt = DateTime.Now;

                Product product;
                // Only a port listed in dictionary_COM is used. If the key is missing, the timing
                // log further down uses the indexer, which throws KeyNotFoundException into the
                // catch, and the result stays false.
                if (Global.dictionary_COM.TryGetValue(Global.COMportAddress, out product))
                {
                    cls_universal MyUniVersal = new cls_universal();

                    #region 流程

                    // The buffer is trimmed to exactly FirmwareFileSize bytes starting at
                    // STXStartAddress. For example, a start of 256 and a size of 3000 copy bytes
                    // 256 to 3255 into a new array. The start address is then set to 0, so later
                    // offsets are relative to the trimmed buffer.
                    if (Global.FW_CB.BinaryData != null)
                    {
                        byte[] tempData = Global.FW_CB.BinaryData;
                        Global.FW_CB.BinaryData = new byte[Global.FW_CB.FirmwareFileSize];
                        Array.Copy(tempData, Global.FW_CB.STXStartAddress, Global.FW_CB.BinaryData, 0, Global.FW_CB.FirmwareFileSize);
                        Global.FW_CB.STXStartAddress = 0;
                        bw_Upgrade_CB.ReportProgress(FileProcessNum++);

                        // After the trim, Length equals FirmwareFileSize, so a zero size skips the
                        // whole upload and the result stays false.
                        if (Global.FW_CB.BinaryData.Length > 0)
                        {
                            //父機_Connect
                            Global.P_comport = new SerialPort(Global.COMportAddress, 250000, System.IO.Ports.Parity.None, 8, StopBits.One);
                            Global.P_comport.WriteTimeout = 1000;
                            Global.P_comport.ReadTimeout = 3000;

                            if (!Global.P_comport.IsOpen)
                            {
                                Global.P_comport.Open();
                            }

                            //切換成Bootloader模式
                            if (Global.dictionary_COM[Global.COMportAddress].ProductMode == "AP")
                            {
                                if (Global.Eng_debug_flag) Console.WriteLine("[Change Bootloader Mode] ==> Start");
                                Global.Log += "[Change Bootloader Mode] ==> Start" + Environment.NewLine;
                                strResult = MyUniVersal.SendData_BOOTME(Global.COMportAddress, Global.dictionary_COM[Global.COMportAddress].BaudRate_AP, 1, 1);
                                bw_Upgrade_CB.ReportProgress(FileProcessNum++);

                                if (Global.Eng_debug_flag) Console.WriteLine("[Change Bootloader Mode] ==> End(" + strResult + ")");
                                Global.Log += "[Change Bootloader Mode] ==> End(" + strResult + ")" + Environment.NewLine;
                            }

                            // The upload goes on either when an AP-mode device gave a real reply
                            // (not empty, "Error" or "NA") to the switch, or when a BT-mode device
                            // needed no switch. strResult is then set to "OK" so the checks that
                            // follow pass.
                            if ((strResult != "" && strResult != "Error" && strResult != "NA" && Global.dictionary_COM[Global.COMportAddress].ProductMode == "AP") ||
                                (strResult == "" && strResult != "Error" && strResult != "NA" && Global.dictionary_COM[Global.COMportAddress].ProductMode == "BT"))
                            {
                                strResult = "OK";

                                if (strResult != "")
                                    if (strResult != "Error")
                                        if (strResult != "NA")
                                        {
                                            //SOHStart
                                            if (Global.Eng_debug_flag) Console.WriteLine("[SOHStart] ==> Start");
                                            Global.Log += "[SOHStart] ==> Start" + Environment.NewLine;
                                            // The name sent to the device is the file-name part of
                                            // Global.FileName, or "fw.bin" when no file name is
                                            // set.
                                            String fileName = "fw.bin";
                                            if (Global.FileName != "")
                                            {
                                                fileName = Path.GetFileName(Global.FileName);
                                            }
                                            // SOHStart announces the file name and the decimal
                                            // byte count. Each later stage only runs if the reply
                                            // before it was valid.
                                            strResult = MyUniVersal.SendData_SOHStart(Global.COMportAddress, fileName, Global.FW_CB.FirmwareFileSize.ToString());
                                            bw_Upgrade_CB.ReportProgress(FileProcessNum++);
                                            if (Global.Eng_debug_flag) Console.WriteLine("[SOHStart] ==> End(" + strResult + ")");
                                            Global.Log += "[SOHStart] ==> End(" + strResult + ")" + Environment.NewLine;

                                            if (strResult != "")
                                                if (strResult != "Error")
                                                    if (strResult != "NA")
                                                    {
                                                        //STX
                                                        byte[] STXData = new byte[1024];
                                                        int STXPacket = 1;
                                                        int totalNum = 0;
                                                        // Convert.ToInt16 throws OverflowException if the
                                                        // full-packet count goes above 32767, and that ends
                                                        // in the catch.
                                                        int fileNum = Convert.ToInt16(Math.Floor(Global.FW_CB.FirmwareFileSize / 1024f));
                                                        int extraBytes = Global.FW_CB.FirmwareFileSize % 1024;
                                                        if (extraBytes == 0)
                                                        {
                                                            totalNum = fileNum;
                                                        }
                                                        else
                                                        {
                                                            totalNum = fileNum + 1;
                                                        }

                                                        for (int i = 0; i < totalNum; i++)
                                                        {
                                                            if (Global.Eng_debug_flag) Console.WriteLine("[STX] " + (i + 1).ToString() + " STXPacketID : " + STXPacket.ToString() + "==> Start");
                                                            Global.Log += "[STX] " + (i + 1).ToString() + " STXPacketID: " + STXPacket.ToString() + " ==> Start" + Environment.NewLine;
                                                            // Packet i starts at offset i × 1024. In the
                                                            // 2500-byte example the last packet starts at 2 ×
                                                            // 1024 = 2048.
                                                            int dataIndex = Global.FW_CB.STXStartAddress + (i * 1024);
                                                            if (extraBytes > 0 && i == totalNum - 1)
                                                            {
                                                                dataIndex = Global.FW_CB.STXStartAddress + (fileNum * 1024);
                                                            }

                                                            //補足長度
                                                            for (int j = 0; j < 1024; j++)
                                                            {
                                                                if (extraBytes > 0 && i == totalNum - 1)
                                                                {
                                                                    if (j < extraBytes)
                                                                    {
                                                                        STXData[j] = Global.FW_CB.BinaryData[dataIndex + j];
                                                                    }
                                                                    else
                                                                    {
                                                                        STXData[j] = 0xFF;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Full packets copy 1024 bytes straight from the
                                                                    // image. The STXData buffer is reused, and every
                                                                    // byte is overwritten each pass.
                                                                    STXData[j] = Global.FW_CB.BinaryData[dataIndex + j];
                                                                }
                                                            }

                                                            if (strResult != "")
                                                                if (strResult != "Error")
                                                                    if (strResult != "NA")
                                                                    {
                                                                        // The packet ID goes up only after an accepted
                                                                        // packet. The first empty, "Error" or "NA" reply
                                                                        // ends the loop with that value still in strResult,
                                                                        // so the EOT and SOHEnd stages are skipped.
                                                                        strResult = MyUniVersal.SendData_STX(Global.COMportAddress, STXPacket, STXData);
                                                                        bw_Upgrade_CB.ReportProgress(FileProcessNum++);
                                                                        if (strResult == "" || strResult == "Error" || strResult == "NA")
                                                                        {
                                                                            break;
                                                                        }
                                                                        else
                                                                        {
                                                                            STXPacket++;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        break;
                                                                    }
                                                                else
                                                                {
                                                                    break;
                                                                }

                                                            if (Global.Eng_debug_flag) Console.WriteLine("[STX] " + (i + 1).ToString() + " STXPacketID : " + STXPacket.ToString() + " ==> End(" + strResult + ")");
                                                            Global.Log += "[STX] " + (i + 1).ToString() + " STXPacketID : " + STXPacket.ToString() + " ==> End(" + strResult + ")" + Environment.NewLine;
                                                        }

                                                        // EOT is sent only if the last STX reply was valid,
                                                        // which means every packet was accepted.
                                                        if (strResult != "")
                                                            if (strResult != "Error")
                                                                if (strResult != "NA")
                                                                {
                                                                    //EOT
                                                                    if (Global.Eng_debug_flag) Console.WriteLine("[EOT] ==> Start");
                                                                    Global.Log += "[EOT] ==> Start" + Environment.NewLine;
                                                                    strResult = MyUniVersal.SendData_EOT(Global.COMportAddress);
                                                                    bw_Upgrade_CB.ReportProgress(FileProcessNum++);
                                                                    if (Global.Eng_debug_flag) Console.WriteLine("[EOT] ==> End(" + strResult + ")");
                                                                    Global.Log += "[EOT] ==> End(" + strResult + ")" + Environment.NewLine;

                                                                    if (strResult != "")
                                                                        if (strResult != "Error")
                                                                            if (strResult != "NA")
                                                                            {
                                                                                //SOHEnd
                                                                                if (Global.Eng_debug_flag) Console.WriteLine("[SOHEnd] ==> Start");
                                                                                Global.Log += "[SOHEnd] ==> Start" + Environment.NewLine;
                                                                                // SOHEnd closes the session. Its valid reply is the
                                                                                // only place where e.Result becomes true.
                                                                                strResult = MyUniVersal.SendData_SOHEnd(Global.COMportAddress);
                                                                                bw_Upgrade_CB.ReportProgress(FileProcessNum++);
                                                                                if (Global.Eng_debug_flag) Console.WriteLine("[SOHEnd] ==> End(" + strResult + ")");
                                                                                Global.Log += "[SOHEnd] ==> End(" + strResult + ")" + Environment.NewLine;

                                                                                if (strResult != "")
                                                                                    if (strResult != "Error")
                                                                                        if (strResult != "NA")
                                                                                        {
                                                                                            //return Success
                                                                                            e.Result = true;
                                                                                        }
                                                                            }
                                                                }
                                                    }
                                        }
                            }
                        }
                    }

                    #endregion
                }

                // The elapsed time in milliseconds is logged with the device's AP baud rate, so
                // upload times at different rates can be compared.
                String total_time = (DateTime.Now - dt).TotalMilliseconds.ToString();
                if (Global.Eng_debug_flag) Console.WriteLine("[Total CB Update] " + Global.dictionary_COM[Global.COMportAddress].BaudRate_AP.ToString() + " ==> Total time : " + total_time);
                Global.Log += "[Total CB Update] " + Global.dictionary_COM[Global.COMportAddress].BaudRate_AP.ToString() + " ==> Total time : " + total_time + Environment.NewLine;
            }
            catch (Exception ex)
            {
                // Serial timeouts, a port that can't be opened, array bounds errors and a missing
                // dictionary key all end here as a logged false result.
                if (Global.Eng_debug_flag) Console.WriteLine("Update CB Error => [ " + ex.ToString() + " ]");
                Global.Log += "Update CB Error => [ " + ex.ToString() + " ]" + Environment.NewLine;
                e.Result = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread. The value is capped at Max only when the step count has reached
        /// Max and no DB firmware is loaded. With DB data loaded the raw count is passed on, since
        /// that upload's steps carry on from this value.
        /// </summary>
        private void bw_Upgrade_CB_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage >= (progBarPlus_FW_Update.Max) && Global.FW_DB.BinaryData == null)
            {
                progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Max;
            }
            else
            {
                progBarPlus_FW_Update.Value = e.ProgressPercentage;
            }
            // Refresh repaints the bar immediately rather than waiting for the next paint message.
            progBarPlus_FW_Update.Refresh();
        }
    }
}
