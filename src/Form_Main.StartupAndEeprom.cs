/*
 * Drives the main form's startup, product search and driver-board EEPROM update. Form1_Load picks
 * user or engineer mode from a text file beside the executable, needing a working SQL login for
 * engineer mode, and shows the program version. Search_Product starts the bw_USB worker, and its
 * completion handler retries the search or hands off to Check_Product, which picks the next screen
 * by how many products are in Global.dictionary_COM. For the chosen port, the bw_Upgrade_EEPROM
 * worker writes calibration tables driver by driver, while its progress and completion handlers
 * move the bar, close the port and send a reboot. State is shared through Global: COMportAddress,
 * dictionary_COM, Log and Search_Product_Count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using ProgBar;
using System.Threading;
using System.IO.Ports;
using System.IO;
using Microsoft;
using Microsoft.VisualBasic.FileIO;
using System.Data.SqlClient;

using System.Net.Sockets;

namespace MelneNo
{
    public partial class Form_Main : Form
    {
        /// <summary>
        /// Both paths are filled in the constructor: sources_file is the full executable path and
        /// tmp_file is the same path with ".exe" removed and trimmed, so "Tool.exe" becomes "Tool".
        /// </summary>
        private string sources_file = "";
        private string tmp_file = "";
        public Form_Main()
        {
            // The designer controls are created first so the worker setup and DPI check below can
            // use them.
            InitializeComponent();

            initBackgroundWorker();

            sources_file = System.Windows.Forms.Application.ExecutablePath;
            tmp_file = System.Windows.Forms.Application.ExecutablePath.Replace(".exe", "").Trim();
            // The DPI result is kept in Global._dpi for the rest of the program.
            Global._dpi = check_dpi();

        }



        /// <summary>
        /// While true, Search_Product does nothing at all, so no new product search can start.
        /// </summary>
        private bool update_status = false;

        private OpenFileDialog OpenFileDialog1 = new OpenFileDialog();

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Drags the window with the left button held. The form is placed at the cursor plus the
        /// offset saved on mouse-down, so the clicked point stays under the cursor. Example: a
        /// click at client (30,10) with a 4×4 frame border stores (-26,-14); with the cursor at
        /// (500,300) the form moves to (474,286).
        /// </summary>
        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {

            if (e.Button == MouseButtons.Left)
            {
                Point currentPosition = Control.MousePosition; currentPosition.Offset(startPoint.X, startPoint.Y);
                Location = currentPosition;
            }
        }

        private void Form1_MouseDown(object sender, MouseEventArgs e)
        {
            // The click point is negated so that adding it to the cursor position gives the form's
            // top-left corner. The frame border size adjusts for the border around the client
            // area. This runs for any button, but only the left button moves the form.
            startPoint = new Point((-e.X) + SystemInformation.FrameBorderSize.Width, (-e.Y) - SystemInformation.FrameBorderSize.Height);
        }

        /// <summary>
        /// Runs when bw_USB finishes. A cancel only logs. An error logs and exports the log but
        /// starts no retry. A true result goes to Check_Product(true). Any other result counts one
        /// failed search and restarts it.
        /// </summary>
        private void bw_USB_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            if (e.Cancelled)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Search_Product_Count Cancelled!");
                Global.Log += "Search_Product_Count Cancelled!" + Environment.NewLine;
            }
            else if (e.Error != null)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Search_Product_Count " + "["+Global.Search_Product_Count.ToString() + "] Error => [ " + e.Error.Message + " ]");
                Global.Log += "Search_Product_Count "+ "[" + Global.Search_Product_Count.ToString() +"] Error => [ " + e.Error.Message + " ]" + Environment.NewLine;

                export_update_log();
            }
            else if ((bool)e.Result)
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Search_Product_Count " + "[" + Global.Search_Product_Count.ToString() + "] Result => [ true ]");
                Global.Log += "Search_Product_Count "  +"[" + Global.Search_Product_Count.ToString() +"] Result => [ true ]" + Environment.NewLine;
                Check_Product(true); //已找到商品;

            }
            else
            {
                if (Global.Eng_debug_flag) Console.WriteLine("Search_Product_Count " + "[" + Global.Search_Product_Count.ToString() + "] e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled.ToString() + " ] , e.Error => [ " + e.Error + " ]");
                Global.Log += "Search_Product_Count "+ "[" + Global.Search_Product_Count.ToString() +"] e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled.ToString() + " ] , e.Error => [ " + e.Error + " ]" + Environment.NewLine;
                // Check_SW's fallback path starts the count at 1, which allows ten searches in
                // all: the tenth failure raises the count to 11 and ends the search.
                Global.Search_Product_Count++;
                if (Global.Search_Product_Count > 10)
                {
                    //錯誤過多，執行結束;
                    Check_Product(false); //完全找不到商品;
                }
                else
                {
                    
                    // Search_Product checks bw_USB.IsBusy itself and also refreshes the port name
                    // list before the next attempt.
                    Search_Product();
                }
                

            }

        }

        /// <summary>
        /// Worker for the memory update on Global.COMportAddress. It switches a control board to
        /// driver-board communication, opens the port at 250000 baud, then handles each driver in
        /// turn: calibration mode 3, LUX table, main or KP table with CRC checks, version stamp,
        /// then calibration mode 1. Result is true only when every driver's write_done ended true.
        /// </summary>
        private void bw_Upgrade_EEPROM_DoWork(object sender, DoWorkEventArgs e)
        {
            // When a control-board or driver-board firmware image is loaded, this count continues
            // from the bar's current value plus one, so EEPROM progress follows on from the
            // firmware stage. Otherwise it starts at 0. Progress goes past the bar's maximum often
            // enough that the progress handler clamps it.
            int progressBar_cnt = 0;
            if((Global.FW_CB.BinaryData != null || Global.FW_DB.BinaryData != null)){                
                progressBar_cnt = progBarPlus_FW_Update.Value +1;
            }

            String str_data = "";
            // Starts false so that an exception, or any driver failing, reports failure to the
            // completion handler.
            e.Result = false;

            try
            {
                DateTime Time_start = DateTime.Now;//20150825 add:for test time
                
                // Every driver command below goes through this one helper object and takes the
                // port name and baud rate with each call.
                cls_universal driver = new cls_universal();

                if(Global.Eng_debug_flag) Console.WriteLine("[Check Lamp Status] ==> Start");
                Global.Log += "[Check Lamp Status] ==> Start" + Environment.NewLine;
                // Model_Board is read right after this call and again after the board switch, so
                // the board type that is logged and tested comes from the latest query.
                Check_Product_Mode(0); //Must be 0 0
                bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                if(Global.Eng_debug_flag) Console.WriteLine("[Check Lamp Status] ==> End(" + Global.dictionary_COM[Global.COMportAddress].Model_Board + ")");
                Global.Log += "[Check Lamp Status] ==> End(" + Global.dictionary_COM[Global.COMportAddress].Model_Board + ")" + Environment.NewLine;

                // str_data is cleared only when the board is, or becomes, "DB". Here it only feeds
                // the log, and the first calibration command below overwrites it.
                str_data = "Error";

                // A control board must first be told to pass commands through to its driver
                // boards, using the application baud rate stored for the port. After that the
                // board type is queried again and should read "DB".
                if (Global.dictionary_COM[Global.COMportAddress].Model_Board == "CB")//if Model_Board is not driver board, change communication update.
                {
                    if(Global.Eng_debug_flag) Console.WriteLine("[Control Board => Driver Board] ==> Start");
                    Global.Log += "[Control Board => Driver Board] ==> Start" + Environment.NewLine;
                    str_data = driver.SendData_Driver(Global.COMportAddress, Global.dictionary_COM[Global.COMportAddress].BaudRate_AP);
                    bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                    if(Global.Eng_debug_flag) Console.WriteLine("[Control Board => Driver Board] ==> Check Result(" + str_data + ")");
                    Global.Log += "[Control Board => Driver Board] ==> Check Result(" + str_data + ")" + Environment.NewLine;
                    Check_Product_Mode(0); //Must be 0 0 , Change Model_bpard = DP
                    if (Global.dictionary_COM[Global.COMportAddress].Model_Board == "DB")//Change_Driver_V1
                    {
                        str_data = "";//change drivere board succes
                    }
                    bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                    if(Global.Eng_debug_flag) Console.WriteLine("[Control Board => Driver Board] ==> End Model_Board must [DB] = now [" + Global.dictionary_COM[Global.COMportAddress].Model_Board + "] => (" + str_data + ")");
                    Global.Log += "[Control Board => Driver Board] ==> End Model_Board must [DB] = now [" + Global.dictionary_COM[Global.COMportAddress].Model_Board + "] => (" + str_data + ")" + Environment.NewLine;
                }
                else if (Global.dictionary_COM[Global.COMportAddress].Model_Board == "DB")
                {
                    str_data = "";//ok.receive change drivere board succes message.
                }
                
                // All later traffic uses a fresh port at 250000 baud, 8 data bits, no parity and
                // one stop bit, with a 1 s write timeout and 3 s read timeout. If Open fails, the
                // outer catch turns the failure into a false result.
                Global.P_comport = new SerialPort(Global.COMportAddress, 250000, Parity.None, 8, StopBits.One);
                Global.P_comport.WriteTimeout = 1000;
                Global.P_comport.ReadTimeout = 3000;
                if (!Global.P_comport.IsOpen)
                {
                    Global.P_comport.Open();
                }

                // try_count is shared by every retry loop in the driver loop and is reset before
                // each one.
                int try_count = 0;
                DateTime Time_end = DateTime.Now;//20150825 add:for test time

                // write_done is the outcome for the current driver. all_done is the AND of every
                // driver's outcome and becomes the worker result.
                bool write_done = true;
                bool all_done = true;

                int times = 0;

                // times is a 0-based index into the table dictionaries, while every command
                // addresses driver times + 1. With a Driver_Qty of 0 the loop never runs and the
                // result stays true.
                for (; times < Global.dictionary_COM[Global.COMportAddress].Driver_Qty; times++)
                {
                    // Calibration mode 3 must read back as "3" before any write, with up to five
                    // attempts for each driver. A driver that never reports it is skipped and fails.
                    try_count = 0;
                    do
                    {
                        if(Global.Eng_debug_flag) Console.WriteLine("############### Set [ " + (times + 1).ToString() + " ] CalibrationMode - Start ###############");
                        str_data = driver.SendData_CalibrationMode(Global.COMportAddress, 250000, times + 1 , 3);
                        if(Global.Eng_debug_flag) Console.WriteLine("############### Set [ " + (times + 1).ToString() + " ] CalibrationMode - End ###############");
                        Thread.Sleep(200);

                        if(Global.Eng_debug_flag) Console.WriteLine("############### Get [ " + (times + 1).ToString() + " ] CalibrationMode - Start ###############");
                        str_data = driver.GetData_CalibrationMode(Global.COMportAddress, 250000, times + 1);
                        if(Global.Eng_debug_flag) Console.WriteLine("############### Get [ " + (times + 1).ToString() + " ] CalibrationMode [" + str_data + "] - End ###############");
                        try_count++;
                    } while (str_data != "3" && try_count < 5);

                    if (str_data == "3")
                    {
                        //Write EEPROM_LUX - Start 20150819 add
                        int err_count = 0;
                        int err_CRC_count=0;
                        // LUX tables are written first. If none is loaded, this step counts as
                        // done. Each attempt sends 16 rows of 12 bytes and then reads the driver's
                        // CRC up to three times. err_CRC_count is declared outside the outer loop,
                        // so the first outer pass can send the table up to three times and a
                        // second outer pass sends it just once more. That makes at most four
                        // sends.
                        if (Global._dic_EEPROM_LUX != null)
                        {
                            do
                            {
                                write_done = false;
                                if (Global._dic_EEPROM_LUX != null)
                                {

                                    // Indexed by the 0-based driver index. The table needs at
                                    // least 16 rows and 12 columns.
                                    byte[,] _buf_EEPROM_LUX = Global._dic_EEPROM_LUX[times];

                                    int i = 0;
                                    int SW_CRC16 = 0;
                                    string Receive_CRC16 = "";
                                    do
                                    {
                                        // temp holds one 12-byte row and is reused for each send.
                                        // Update_Buffer_CRC_16 collects all 16 rows in send order
                                        // (16 × 12 = 192 bytes), so the local CRC covers the whole
                                        // table as sent.
                                        byte[] temp = new byte[12];
                                        byte[] Update_Buffer_CRC_16 = new byte[temp.Length * 16];
                                        int buf_index = 0;
                                        for (int tc = 0; tc < 16; tc++)
                                        {
                                            for(int p=0;p<temp.Length;p++)
                                            {
                                                temp[p] = _buf_EEPROM_LUX[tc, p];
                                                Update_Buffer_CRC_16[buf_index] = temp[p];
                                                buf_index++;

                                            }
                                            if (Global.Eng_debug_flag) Console.Write(tc.ToString() + ". ");
                                            // Each row write's reply is overwritten. Only the CRC
                                            // query decides success.
                                            Receive_CRC16 = driver.SendData_WriteEEPROM_LUX_Fitting(Global.COMportAddress, 250000, times + 1, tc, temp);
                                        }
                                        i = 0;
                                        Receive_CRC16 = "";
                                        do
                                        {
                                            // The local CRC is compared as a decimal string
                                            // against the driver's reply to CRC query 5. Only an
                                            // exact text match counts.
                                            SW_CRC16 = driver.GetCRC16(Update_Buffer_CRC_16);

                                            Receive_CRC16 = driver.SendData_CRC16(Global.COMportAddress, 250000, times + 1, 5, 0);
                                            if(Global.Eng_debug_flag) Console.WriteLine("[" + (times + 1) + "] --> Write EEPROM LUX Count [" + i + "] ==> SW [" + SW_CRC16 + "] , FW[" + Receive_CRC16 + "]");
                                            Global.Log += "[" + (times + 1) + "] --> Write EEPROM LUX Count [" + i + "] ==> SW [" + SW_CRC16 + "] , FW[" + Receive_CRC16 + "]" + Environment.NewLine;
                                            
                                            // The condition is never true, so this waits about 5
                                            // ms before the next CRC query.
                                            System.Threading.SpinWait.SpinUntil(() => false, 5);//ms
                                            
                                            i++;
                                        } while ((SW_CRC16.ToString() != Receive_CRC16) && (i < 3));
                                        err_CRC_count++;
                                    } while ((err_CRC_count < 3) && (SW_CRC16.ToString() != Receive_CRC16));

                                    if (SW_CRC16.ToString() == Receive_CRC16)
                                        write_done = true;

                                }
                                err_count++;
                            } while ((write_done != true) && err_count < 2);
                        }
                        else
                        {
                            write_done = true;
                        }

                        //Write EEPROM_LUX - End 20150819 add
                        if (write_done && (Global._dic_EEPROM != null || Global._dic_EEPROM_KP != null))
                        {
                            err_count = 0;
                            write_done=false;
                            do
                            {

                                if (Global._dic_EEPROM != null)
                                {
                                    // Each row is sent whole, with no retry for a single row.
                                    // Correctness is checked afterwards by three CRC regions.
                                    byte[,] _buf_EEPROM = Global._dic_EEPROM[times];

                                    string[] err_msg = null;
                                    int err_count2 = 0;
                                    int err_CRC_count2 = 0;

                                    for (int tc = 0; tc < _buf_EEPROM.GetLength(0); tc++)
                                    {
                                        err_count2 = 0;
                                        byte[] temp = new byte[_buf_EEPROM.GetLength(1)];
                                        for (int col = 0; col < _buf_EEPROM.GetLength(1); col++)
                                        {
                                            temp[col] = _buf_EEPROM[tc, col];
                                        }
                                        str_data = driver.SendData_WriteEEPROM_2(Global.COMportAddress, temp, times + 1, 0, 2, 130);//Write EEPROM

                                        // The reply is split at commas and written to the log. No
                                        // failure count for each row comes from it.
                                        err_msg = str_data.Split(new Char[] { ',' });

                                        if(Global.Eng_debug_flag) Console.WriteLine("[" + (times + 1) + "] --> " + "WriteEEPROM[" + tc + "] try(" + err_count2 + ") ==> " + str_data);
                                        Global.Log += "[" + (times + 1) + "] --> " + "WriteEEPROM[" + tc + "] try(" + err_count2 + ") ==> " + str_data + Environment.NewLine;
                                        err_count2++;

                                        bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                                    }

                                    err_CRC_count2 = 0;
                                    string Receive_CRC16 = "";
                                    int SW_CRC16 = 0;
                                    int buf_index = 0;

                                    // The CRC is taken in three regions, each skipping the first
                                    // two columns of every row: rows 0–3 (query 1), rows 4–7
                                    // (query 2) and rows 8–507 (query 3). With 34 columns, that is
                                    // 128, 128 and 16000 bytes. A region is checked only if the
                                    // one before it matched. A table with fewer than 508 rows
                                    // throws, and the outer catch makes the result false.
                                    byte[] Update_Buffer_CRC_16 = new byte[(_buf_EEPROM.GetLength(1) - 2) * 4];
                                    buf_index = 0;
                                    for (int row = 0; row < 4; row++)
                                    {
                                        for (int col = 2; col < _buf_EEPROM.GetLength(1); col++)
                                        {
                                            Update_Buffer_CRC_16[buf_index] = _buf_EEPROM[row, col];
                                            buf_index++;
                                        }
                                    }
                                    SW_CRC16 = driver.GetCRC16(Update_Buffer_CRC_16);
                                    Receive_CRC16 = driver.SendData_CRC16(Global.COMportAddress, 250000, times + 1, 1, 0);
                                    bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                                    if(Global.Eng_debug_flag) Console.WriteLine("[" + (times + 1) + "] --> 1 ==> SW[" + SW_CRC16 + "] , FW[" + Receive_CRC16 + "]");
                                    Global.Log += "[" + (times + 1) + "] --> 1 ==> SW[" + SW_CRC16 + "] , FW[" + Receive_CRC16 + "]" + Environment.NewLine;

                                    if (SW_CRC16.ToString() == Receive_CRC16)
                                    {
                                        bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);

                                        Update_Buffer_CRC_16 = new byte[(_buf_EEPROM.GetLength(1) - 2) * 4];
                                        buf_index = 0;
                                        for (int row = 4; row < 8; row++)
                                        {
                                            for (int col = 2; col < _buf_EEPROM.GetLength(1); col++)
                                            {
                                                Update_Buffer_CRC_16[buf_index] = _buf_EEPROM[row, col];
                                                buf_index++;
                                            }
                                        }
                                        SW_CRC16 = driver.GetCRC16(Update_Buffer_CRC_16);
                                        Receive_CRC16 = driver.SendData_CRC16(Global.COMportAddress, 250000, times + 1, 2, 0);
                                        bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                                        if(Global.Eng_debug_flag) Console.WriteLine("[" + (times + 1) + "] --> 2 ==> SW[" + SW_CRC16 + "] , FW[" + Receive_CRC16 + "]");
                                        Global.Log += "[" + (times + 1) + "] --> 2 ==> SW[" + SW_CRC16 + "] , FW[" + Receive_CRC16 + "]" + Environment.NewLine;

                                        if (SW_CRC16.ToString() == Receive_CRC16)
                                        {
                                            bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);

                                            Update_Buffer_CRC_16 = new byte[(_buf_EEPROM.GetLength(1) - 2) * 500];
                                            buf_index = 0;
                                            for (int row = 8; row < 508; row++)
                                            {
                                                for (int col = 2; col < _buf_EEPROM.GetLength(1); col++)
                                                {
                                                    Update_Buffer_CRC_16[buf_index] = _buf_EEPROM[row, col];
                                                    buf_index++;
                                                }
                                            }
                                            SW_CRC16 = driver.GetCRC16(Update_Buffer_CRC_16);
                                            Receive_CRC16 = driver.SendData_CRC16(Global.COMportAddress, 250000, times + 1, 3, 0);
                                            if(Global.Eng_debug_flag) Console.WriteLine("[" + (times + 1) + "] -->  3 ==> SW[" + SW_CRC16 + "] , FW[" + Receive_CRC16 + "]");
                                            Global.Log += "[" + (times + 1) + "] -->  3 ==> SW[" + SW_CRC16 + "] , FW[" + Receive_CRC16 + "]" + Environment.NewLine;

                                            if (SW_CRC16.ToString() == Receive_CRC16)
                                            {
                                                bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                                            }
                                            else
                                            {
                                                err_CRC_count2++;
                                            }
                                        }
                                        else
                                        {
                                            err_CRC_count2++;
                                        }
                                    }
                                    else
                                    {
                                        err_CRC_count2++;
                                    }

                                    // The table counts as written only when all three regions
                                    // matched, because any mismatch raises err_CRC_count2 and
                                    // skips the regions after it.
                                    if (err_CRC_count2 == 0)
                                    {
                                        write_done = true;
                                    }

                                    // When a version string is set, the version and the date as
                                    // yyyy_MM_dd are stored and read back, with up to three tries.
                                    // The read-back must equal version + "_" + date exactly. A
                                    // mismatch clears write_done, so the outer loop rewrites the
                                    // whole table. The date is taken once, so every try compares
                                    // against the same day.
                                    if (write_done && Global.EEPROM_Version != "")
                                    {
                                        try_count = 0;
                                        DateTime Write_Day = DateTime.Now;
                                        string Select_Day = Write_Day.ToString("yyyy_MM_dd");
                                        do
                                        {
                                            str_data = driver.SendData_SaveEEPROM_version(Global.COMportAddress, 250000, times + 1, Global.EEPROM_Version, Select_Day);
                                            str_data = driver.SendData_ReadEEPROM_version(Global.COMportAddress, 250000, times + 1, false);

                                            if(Global.Eng_debug_flag) Console.WriteLine("[" + (times + 1) + "] --> Write EEPROM Version ] , Count [" + try_count + "] ==> Send[" + Global.EEPROM_Version + "_" + Select_Day + "] , Get[" + str_data + "]");
                                            Global.Log += "[" + (times + 1) + "] --> Write EEPROM Version ] , Count [" + try_count + "] ==> Send[" + Global.EEPROM_Version + "_" + Select_Day + "] , Get[" + str_data + "]" + Environment.NewLine;
                                            try_count++;
                                        } while (str_data != Global.EEPROM_Version + "_" + Select_Day && try_count < 3);

                                        if (str_data != Global.EEPROM_Version + "_" + Select_Day)
                                        {
                                            write_done = false;
                                        }
                                    }
                                }

                                else if (Global._dic_EEPROM_KP != null)
                                {
                                    // Each KP row holds a channel in column 0, a value in column 1
                                    // and data from column 2 on, copied into a 32-byte buffer. A
                                    // table with more than 34 columns would throw. An empty KP
                                    // table leaves write_done false from the reset above, so that
                                    // driver fails.
                                    byte[,] _buf_EEPROM_KP = Global._dic_EEPROM_KP[times];
                                    for (int i = 0; i < _buf_EEPROM_KP.GetLength(0); i++)
                                    {
                                        int err_CRC_count3 = 0;
                                        byte ch = _buf_EEPROM_KP[i, 0];
                                        write_done = false;
                                        do
                                        {
                                            byte[] temp = new byte[32];
                                            byte ch_value = _buf_EEPROM_KP[i, 1];
                                            int k = 0;
                                            for (int col = 2; col < _buf_EEPROM_KP.GetLength(1); col++)
                                            {
                                                temp[k] = _buf_EEPROM_KP[i, col];
                                                k++;
                                            }

                                            // A row is resent up to five times while the trimmed
                                            // reply is empty. Any text that is not empty counts as
                                            // success for that row.
                                            str_data = driver.SendData_WriteEEPROM_one_ch(Global.COMportAddress, 250000, times + 1, ch, ch_value, temp).Trim();//Write EEPROM
                                            if(Global.Eng_debug_flag) Console.WriteLine("[" + (times + 1) + "] --> " + "Write KP_number [ " + ch + " ] ==> " + ch_value + " >> " + err_CRC_count3 + " - (" + str_data + ")");
                                            Global.Log += "[" + (times + 1) + "] --> " + "Write KP_number [ " + ch + " ] ==> " + ch_value + " >> " + err_CRC_count3 + " - (" + str_data + ")" + Environment.NewLine;
                    
                                            bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                                            err_CRC_count3++;
                                        } while ((str_data == "") && err_CRC_count3 < 5);

                                        // One row that never answers stops the remaining rows for
                                        // this pass. The outer loop may then start the KP table
                                        // again from its first row.
                                        if (str_data=="")
                                        {
                                            write_done = false;
                                            break;
                                        }
                                        else
                                        {
                                            write_done = true;
                                        }
                                    }
                                    
                                    // This is the same stamp and read-back check as the main
                                    // table, but it uses EEPROM_Version_KP and moves the progress
                                    // bar on every attempt.
                                    if (write_done && Global.EEPROM_Version_KP != "")
                                    {
                                        try_count = 0;
                                        DateTime Write_Day = DateTime.Now;
                                        string Select_Day = Write_Day.ToString("yyyy_MM_dd");
                                        do
                                        {
                                            str_data = driver.SendData_SaveEEPROM_version(Global.COMportAddress, 250000, times + 1, Global.EEPROM_Version_KP, Select_Day);//ag102
                                            str_data = driver.SendData_ReadEEPROM_version(Global.COMportAddress, 250000, times + 1, false);

                                            bw_Upgrade_EEPROM.ReportProgress(progressBar_cnt++);
                                            if(Global.Eng_debug_flag) Console.WriteLine("Write EEPROM Version ] , Count [" + try_count + "] ==> Send[" + Global.EEPROM_Version_KP + "_" + Select_Day + "] , Get[" + str_data + "]");
                                            Global.Log += "Write EEPROM Version ] , Count [" + try_count + "] ==> Send[" + Global.EEPROM_Version_KP + "_" + Select_Day + "] , Get[" + str_data + "]" + Environment.NewLine;
                                            try_count++;
                                        } while (str_data != Global.EEPROM_Version_KP + "_" + Select_Day && try_count < 3);

                                        if (str_data != Global.EEPROM_Version_KP + "_" + Select_Day)
                                        {
                                            write_done = false;
                                        }
                                    }
                                }
                                err_count++;
                            } while ((write_done != true) && err_count < 2);
                        }
                                
                        // Once the driver has entered mode 3, it is returned to mode 1, with up to
                        // five tries, whether the writes succeeded or not. The outcome of this
                        // step is not part of write_done.
                        try_count = 0;

                        do
                        {
                            if (Global.Eng_debug_flag) Console.WriteLine("############### Set [ " + (times + 1).ToString() + " ] CalibrationMode - Start ###############");
                            str_data = driver.SendData_CalibrationMode(Global.COMportAddress, 250000, times + 1 , 1);
                            if (Global.Eng_debug_flag) Console.WriteLine("############### Set [ " + (times + 1).ToString() + " ] CalibrationMode - End ###############");
                            Thread.Sleep(200);

                            if (Global.Eng_debug_flag) Console.WriteLine("############### Get [ " + (times + 1).ToString() + " ] CalibrationMode - Start ###############");
                            str_data = driver.GetData_CalibrationMode(Global.COMportAddress, 250000, times + 1);
                            if (Global.Eng_debug_flag) Console.WriteLine("############### Get [ " + (times + 1).ToString() + " ] CalibrationMode [" + str_data + "] - End ###############");
                            try_count++;
                        } while (str_data != "1" && try_count < 5);
                    }//init_status
                    else write_done = false;
                    // A failed driver makes the final result false, but the loop still goes on to
                    // the remaining drivers.
                    all_done = all_done && write_done;
                }//for

                e.Result = all_done;
                Time_end = DateTime.Now;//20150825 add:for test time
                TimeSpan ts = Time_end - Time_start;

                // The parts are not zero-padded, so 1 min 5 s 30 ms prints as "1:5:30". Hours are
                // not included. This timing line is written to the console even when debug output
                // is off.
                string total_time = ts.Minutes.ToString() + ":" + ts.Seconds.ToString() + ":" + ts.Milliseconds.ToString();
                Console.WriteLine("[Total Update] " + Global.dictionary_COM[Global.COMportAddress].BaudRate_AP.ToString() + " ==> " + Time_start.ToString() + " -> " + Time_end.ToString() + " Total time  : " + total_time);
            }
            catch (Exception err)
            {
                // Any exception, from the port, a table index or a driver call, ends the whole
                // update. The result is then false, so the completion handler reports failure.
                if(Global.Eng_debug_flag) Console.WriteLine("Update EEPROM Error => [ " + err.ToString() + " ]");
                Global.Log += "Update EEPROM Error => [ " + err.ToString() + " ]" + Environment.NewLine;
                e.Result = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread. The worker's counter can run past the bar's maximum, so values
        /// are clamped to Max.
        /// </summary>
        private void bw_Upgrade_EEPROM_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            if (e.ProgressPercentage < progBarPlus_FW_Update.Max)
                progBarPlus_FW_Update.Value = e.ProgressPercentage;
            else
                progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Max;
            progBarPlus_FW_Update.Refresh();

        }

        /// <summary>
        /// The port is closed first, whatever the outcome. Cancel, error and a false result all
        /// export the log and show "FW Update Fail". Only a true result sends the reboot.
        /// </summary>
        private void bw_Upgrade_EEPROM_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            comport_close();

            if (e.Cancelled)
            {
                if(Global.Eng_debug_flag) Console.WriteLine("Update EEPROM Cancelled!");
                Global.Log += "Update EEPROM Cancelled!" + Environment.NewLine;
                export_update_log();
                Load_UI("FW Update Fail", true);
            }
            else if (e.Error != null)
            {
                if(Global.Eng_debug_flag) Console.WriteLine("Update EEPROM Error => [ " + e.Error.Message + " ]");
                Global.Log += "Update EEPROM Error => [ " + e.Error.Message + " ]" + Environment.NewLine;

                export_update_log();

                Load_UI("FW Update Fail", true);
            }
            else if ((bool)e.Result)
            {
                if(Global.Eng_debug_flag) Console.WriteLine("Update EEPROM Result Finish => [ true ] ");
                Global.Log += "Update EEPROM Result Finish => [ true ] " + Environment.NewLine;

                cls_universal driver = new cls_universal();

                string str_data = "";
                int reboot_count = 1;
                // The reboot command is resent up to three times while the trimmed reply is empty,
                // with a 50 ms pause each time. The bar moves one step each try and Refresh
                // repaints it straight away, since this loop runs on the UI thread.
                do
                {

                    str_data = driver.SendData_reboot(Global.COMportAddress, 250000).Trim();
                    Thread.Sleep(50);
                    if (Global.Eng_debug_flag) Console.WriteLine("Set reboot[" + reboot_count + "] => " + str_data);
                    Global.Log += "Set reboot[" + reboot_count + "] => " + str_data + Environment.NewLine;
                    reboot_count++;
                    if (progBarPlus_FW_Update.Value < progBarPlus_FW_Update.Max)
                        progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Value + 1;
                    else
                        progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Max;
                    progBarPlus_FW_Update.Refresh();
                } while (str_data == "" && reboot_count <= 3);

                Load_UI("DB Update Complete", true);
            }
            else
            {
                if(Global.Eng_debug_flag) Console.WriteLine("Update EEPROM e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled.ToString() + " ] , e.Error => [ " + e.Error + " ]");
                Global.Log += "Update EEPROM e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled.ToString() + " ] , e.Error => [ " + e.Error + " ]" + Environment.NewLine;
                export_update_log();
                Load_UI("FW Update Fail", true);
            }
        }

        /// <summary>
        /// Picks the next screen from the search result and the number of entries in
        /// Global.dictionary_COM. A false result, or a true one with an empty dictionary, shows
        /// "Load Product = 0".
        /// </summary>
        private void Check_Product(bool comport_Result)
        {
            if ((Global.dictionary_COM.Count > 1) && (comport_Result))
            {
                Load_UI("Load Product > 1", true);
            }
            else if ((Global.dictionary_COM.Count == 1) && (comport_Result))
            {
                // For the single product, its Serial_Port becomes the working port. "Load Product
                // = 1" is shown only when that value is also a key in the dictionary; otherwise no
                // screen change happens.
                foreach (KeyValuePair<string, Product> kvp in Global.dictionary_COM)
                {
                    Global.COMportAddress = kvp.Value.Serial_Port;

                    Product temp;

                    if (Global.dictionary_COM.TryGetValue(Global.COMportAddress, out temp))
                    {
                        Load_UI("Load Product = 1", true);
                    }
                    break;
                }
            }
            else
            {
                Load_UI("Load Product = 0", true);
            }
        }

        /// <summary>
        /// Only the data source is configurable, read through Global.Setting from section "SQL",
        /// key "DataSource", with a built-in fallback. The server, database name and credentials
        /// are fixed fields joined into the connection string in Check_SQL_Connect.
        /// </summary>
        private string SQL_Data_Source = Global.Setting("SQL", "DataSource", "192.168.5.4");
        private string SQL_Server = "sql-server.example";
        private string SQL_DBName = "Production_Management";
        private string SQL_UserName = "app_user";
        private string SQL_UserPassword = "<SQL_PASSWORD>";

        /// <summary>
        /// Returns true only when a SQL Server login with these credentials reaches the Open state.
        /// The connection is closed again at once. Pooling is off so each check makes a real new
        /// connection. Any exception is logged and gives false.
        /// </summary>
        private bool Check_SQL_Connect()
        {
            bool flag = false;
            try
            {
                string connectStr = "User ID=" + SQL_UserName + "; Password=" + SQL_UserPassword + "; Trusted_Connection=False;Server=" + SQL_Server + ";Data Source=" + SQL_Data_Source + ";Initial Catalog=" + SQL_DBName + ";pooling=False";

                SqlConnection myConnect = new SqlConnection();
                myConnect.ConnectionString = connectStr;

                if (myConnect.State == ConnectionState.Open) myConnect.Close();
                myConnect.Open();
                if (myConnect.State == System.Data.ConnectionState.Open)
                {
                    myConnect.Close();
                    flag = true;
                    if(Global.Eng_debug_flag) Console.WriteLine("Check_SQL_Connect => [ OK ]");
                    Global.Log += "Check_SQL_Connect => [ OK ]" + Environment.NewLine;
                }


                return flag;
            }
            catch (Exception err)
            {
                if(Global.Eng_debug_flag) Console.WriteLine("Check_SW Error => [ " + err.ToString() + " ]");
                Global.Log += "Check_SQL_Connect Error => [ " + err.ToString() + " ]" + Environment.NewLine;
                return flag;
            }
        }


        /// <summary>
        /// Sets the window to a fixed 340×210 and defaults to user mode (engineer_mode -1). Only a
        /// line in Global_Update_Mode.txt that starts with "Engineer_Mode=1" turns on engineer
        /// mode, and only if the SQL check passes; otherwise a warning is shown and the application
        /// exits. Only the first matching line is acted on.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            Global.Log = "";


            this.Size = new System.Drawing.Size(340, 210);

            Global.engineer_mode = -1;
            label_Engineer_Mode.Visible = false;
            label_Engineer_Mode.Location = new Point(28,30);
            string path = Application.StartupPath + "\\Global_Update_Mode.txt";
            if (System.IO.File.Exists(path))
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(path);
                string input;
                while ((input = sr.ReadLine()) != null)
                {
                    if (Global.Eng_debug_flag) Console.WriteLine(input);
                    if (input.IndexOf("Engineer_Mode=1") == 0)
                    {
                        if (Check_SQL_Connect())
                        {
                            label_Engineer_Mode.Visible = true;
                            Global.engineer_mode = 1;

                        }
                        else
                        {
                            MessageBox.Show("[ Engineer_mode ] Can't Connect to SQL server,please check IP(" + SQL_Data_Source + ")!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            // Application.Exit does not leave this handler, so the break, the file
                            // close and the version display below still run.
                            Application.Exit();


                        }
                        break;
                    }
                }
                sr.Close();
            }

            // The label becomes visible only after a successful SQL check, so it is the marker for
            // which mode gets logged.
            if (label_Engineer_Mode.Visible)
            {
                if(Global.Eng_debug_flag) Console.WriteLine("Get Mode : [ Engineer_Mode ]");
                Global.Log += "Get Mode : [ Engineer_Mode" + Environment.NewLine;
            }
            else
            {
                if(Global.Eng_debug_flag) Console.WriteLine("Get Mode : [ User_Mode ]");
                Global.Log += "Get Mode : [ User_Mode ]" + Environment.NewLine;
            }

            string[] temp = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion.Split('.');
            if (Int32.Parse(temp[2]) > 0)
            {
                label_Pg_Version.Text = "V" + temp[0] + "." + temp[1] +  "." + temp[2];
                Global.SW_Program.Version = temp[0] + "." + temp[1] + "." + temp[2];
            }
            else
            {
                label_Pg_Version.Text = "V" + temp[0] + "." + temp[1];
                Global.SW_Program.Version = temp[0] + "." + temp[1];
            }

            // The file description is shown in parentheses and stored as the program's date field.
            string description = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileDescription;
            label_Pg_Version_date.Text = "(" + description + ")";
            Global.SW_Program.date = description;




        }

        /// <summary>
        /// Clears the internet flag and starts the software-update worker if it is idle. If that
        /// start throws, it falls back to a product search with the retry count reset to 1 and no
        /// select method. If the worker is already busy, only the screen text changes.
        /// </summary>
        private void Check_SW()
        {
            Global.Internet_flag = false;
            try
            {
                Load_UI("Searching SW Update",true);
                if (!bw_SW.IsBusy)
                {
                    bw_SW.RunWorkerAsync();
                }
            }
            catch (Exception err)
            {
                if(Global.Eng_debug_flag) Console.WriteLine("Check_SW Error => [ " + err.ToString() + " ]");
                Global.Log += "Check_SW Error => [ " + err.ToString() + " ]" + Environment.NewLine;
                Global.Internet_flag = false;
                Global.select_method = "";
                Global.Search_Product_Count = 1;
                Search_Product();
            }
        }

        /// <summary>
        /// Sets the spinner's shape on every call (12 spokes, thickness 8, radii 18 and 24), then
        /// shows and animates it, or hides and stops it, according to flag.
        /// </summary>
        private void Circle(bool flag)
        {
            this.loadingCircle1.NumberSpoke = 12;
            this.loadingCircle1.SpokeThickness = 8;
            this.loadingCircle1.InnerCircleRadius = 18;
            this.loadingCircle1.OuterCircleRadius = 24;

            loadingCircle1.Visible = flag;
            loadingCircle1.Active = flag;
        }

        /// <summary>
        /// Closes any open update-question dialog, then, unless an update is in progress, shows the
        /// search screen. The port name list is refreshed and the spinner started only when bw_USB
        /// is idle, so a call made while it is busy changes only the screen text.
        /// </summary>
        public void Search_Product()
        {
            if (Form_UpdateQuestion != null)
            {
                Form_UpdateQuestion.Close();
            }

            if (!update_status)
            {
                Load_UI("Search Product", true);
                if (!bw_USB.IsBusy)
                {
                    Global global = new Global();
                    global.GetComName();
                    Circle(true);
                    bw_USB.RunWorkerAsync();
                }
            }
        }
    }
}
