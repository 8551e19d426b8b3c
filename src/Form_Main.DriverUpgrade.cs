/*
 * Runs the later stages of a firmware update over a serial port once the CB stage has finished.
 * The CB completion handler waits, polls the board until it gives a model name, and then starts
 * the DB update (single or multi) or the EEPROM update. Check_Product_Mode reads the board's
 * BOOTME reply and looks the model up in the embedded infor.xml to tag the board as "CB", "DB" or
 * "". The DB worker sends SOHStart, 1024-byte STX packets, EOT and SOHEnd, and stops at the first
 * empty, "Error" or "NA" reply. Its completion handler then runs the EEPROM step, or reboots and
 * reports success, or exports the log and shows failure. The stages share state through Global:
 * the selected COM port, the product dictionary, the firmware buffers and the running log text.
 */
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Threading;
using System.Management;
using System.ComponentModel;
using System.IO.Ports;
using System.Reflection;

namespace MelneNo
{
    public partial class Form_Main : System.Windows.Forms.Form
    {
        //Upgrade CB 和 DB 相同 除了資料不同 
        private void bw_Upgrade_CB_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            comport_close();
            // The order Cancelled, then Error, then Result is required, because
            // RunWorkerCompletedEventArgs throws when Result is read after a cancellation or an
            // error.
            if (e.Cancelled)
            {
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update CB Cancelled!");

                // The message is appended to the shared log text before export_update_log runs, so
                // the exported log includes it.
                Global.Log += "Update CB Cancelled!" + Environment.NewLine;
                export_update_log();
                Load_UI("FW Update Fail", true);
            }
            else if (e.Error != null)
            {
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update CB Error => [ " + e.Error.Message + " ]");

                Global.Log += "Update CB Error => [ " + e.Error.Message + " ]" + Environment.NewLine;
                export_update_log();
                Load_UI("FW Update Fail", true);
            }
            else if ((bool)e.Result)// Finish
            {
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update CB Result Finish => [ true ] ");
                Global.Log += "Update CB Result Finish => [ true ] " + Environment.NewLine;

                {
                    //CB 都必須轉 Driver 
                    int si = 15;
                    // A loaded DB image takes priority. The EEPROM branch is only considered when
                    // FW_DB.BinaryData is null, and with neither present the CB update ends here
                    // as complete.
                    if (Global.FW_DB.BinaryData != null)
                    {
                        if (Global.Eng_debug_flag)
                            Console.WriteLine("Ready to update Driver Board => Sleep " + si + "s ");
                        Global.Log += "Ready to update Driver Board => Sleep " + si + "s " + Environment.NewLine;

                        //等等給 Driver 做Reset  
                        int icount = 0;
                        // Waits 15 one-second steps on the UI thread. Each step raises the bar
                        // value by 1 (15 in total) and pumps messages with DoEvents so the window
                        // keeps repainting.
                        while (icount < si)
                        {
                            progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Value + 1;
                            progBarPlus_FW_Update.Refresh();
                            Application.DoEvents();
                            // The predicate is never true, so SpinUntil just blocks for the full
                            // 1000 ms timeout.
                            SpinWait.SpinUntil(() => false, 1000);
                            icount++;

                            if (Global.Eng_debug_flag)
                                Console.WriteLine("Ready to update Driver Board => Sleep " + si + "s : [ " + icount + " ]");
                            Global.Log += "Ready to update Driver Board => Sleep " + si + "s : [ " + icount + " ]" + Environment.NewLine;
                        }
                        //要先確認 DriverBoard 可以通訊了才往後面走 
                        if (Global.Eng_debug_flag)
                            Console.WriteLine("[" + Global.COMportAddress + "] start Check Controller Board status => 20s");
                        Global.Log += "[" + Global.COMportAddress + "] start Check Controller Board status => 20s" + Environment.NewLine;
                        icount = 0;
                        String sdb = "";
                        cls_universal cu = new cls_universal();
                        // Polls at most 20 times, one second apart, and stops at the first
                        // non-empty trimmed model reply. For example, a reply on the third try
                        // leaves icount at 3. If all 20 replies are empty, the code still goes on
                        // to the DB update.
                        while (sdb == "" && icount < 20)
                        {
                            Application.DoEvents();
                            Thread.Sleep(1000);
                            sdb = cu.SendData_Model(Global.COMportAddress, 250000, 0, 1).Trim();
                            icount++;

                            if (Global.Eng_debug_flag)
                                Console.WriteLine("[" + Global.COMportAddress + "] Checking Controller Board status => 20s : ModelName(" + sdb + ") [ " + icount + "s ]");
                            Global.Log += "[" + Global.COMportAddress + "] Checking Controller Board status => 20s : ModelName(" + sdb + ") [ " + icount + "s ]" + Environment.NewLine;
                        }

                        // Driver_Qty picks the path: 1 calls Upgrade_DB and more than 1 calls
                        // Upgrade_MutiDB. A value of 0 or less starts nothing, and no Load_UI call
                        // is made on that path.
                        if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty == 1)
                            Upgrade_DB();
                        else if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty > 1)
                            Upgrade_MutiDB();
                    }
                    else if ((Global.EEPROM_Flag == 1) && (!(Global._dic_EEPROM == null && Global._dic_EEPROM_KP == null) || (Global._dic_EEPROM_LUX != null)))
                    {
                        // Reached only when EEPROM_Flag is 1 and at least one of _dic_EEPROM,
                        // _dic_EEPROM_KP or _dic_EEPROM_LUX is non-null. This is the same test the
                        // DB completion handler uses.
                        if (Global.Eng_debug_flag)
                            Console.WriteLine("Ready to update EEPROM => Sleep " + si + "s ");
                        Global.Log += "Ready to update EEPROM => Sleep " + si + "s " + Environment.NewLine;

                        //等等給 CB 做EEPROM 
                        int icount = 0;
                        // Waits the same 15 one-second steps, each adding 1 to the bar, before the
                        // board is polled.
                        while (icount < si)
                        {
                            progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Value + 1;
                            progBarPlus_FW_Update.Refresh();
                            Application.DoEvents();
                            SpinWait.SpinUntil(() => false, 1000);
                            icount++;

                            if (Global.Eng_debug_flag)
                                Console.WriteLine("Ready to update EEPROM => Sleep " + si + "s : [ " + icount + " ]");
                            Global.Log += "Ready to update EEPROM => Sleep " + si + "s : [ " + icount + " ]" + Environment.NewLine;
                        }

                        //要先確認 EEPROM 可以通訊了才往後面走 
                        if (Global.Eng_debug_flag)
                            Console.WriteLine("[" + Global.COMportAddress + "] start Check Controller Board status => 20s");
                        Global.Log += "[" + Global.COMportAddress + "] start Check Controller Board status => 20s" + Environment.NewLine;
                        icount = 0;
                        String sdb = "";
                        cls_universal cu = new cls_universal();
                        // Polls the same way as the driver path, up to 20 one-second tries.
                        // Upgrade_EEPROM is called after the loop whether or not a model reply
                        // arrived.
                        while (sdb == "" && icount < 20)
                        {
                            Application.DoEvents();
                            Thread.Sleep(1000);
                            sdb = cu.SendData_Model(Global.COMportAddress, 250000, 0, 1).Trim();
                            icount++;

                            if (Global.Eng_debug_flag)
                                Console.WriteLine("[" + Global.COMportAddress + "] Checking Controller Board status => 20s : ModelName(" + sdb + ") [ " + icount + "s ]");
                            Global.Log += "[" + Global.COMportAddress + "] Checking Controller Board status => 20s : ModelName(" + sdb + ") [ " + icount + "s ]" + Environment.NewLine;
                        }
                        Upgrade_EEPROM();
                    }
                    else
                    {
                        // No DB image and no EEPROM work to do, so the CB update alone counts as
                        // complete.
                        Load_UI("CB Update Complete", true);
                    }
                }
            }
            else
            {
                // Reached when the worker finished without an exception but returned false. Both
                // state flags are logged to show which case applied.
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update CB e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled + " ] , e.Error => [ " + e.Error + " ]");
                Global.Log += "Update CB e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled + " ] , e.Error => [ " + e.Error + " ]" + Environment.NewLine;
                export_update_log();
                Load_UI("FW Update Fail", true);
            }
        }
        #region 固件讀取和比對方式 
        /// <summary>
        /// ID is passed only to SendData_Model on the "AP" path. The "BT" path reads the bootloader
        /// version without it.
        /// </summary>
        private void Check_Product_Mode(int ID = 0)
        {
            // Both fields are cleared first, so an exception thrown before the final assignments
            // (for example, from loading the XML) leaves them empty rather than stale.
            Global.dictionary_COM[Global.COMportAddress].ProductMode = "";
            Global.dictionary_COM[Global.COMportAddress].Model_Board = "";
            string sBOOTME = "";

            // Defaults to "CB". If there is no usable model reply or no BOOTME reply, the XML
            // lookup is skipped and the board still counts as CB.
            string sresult = "CB";
            string sModel = "";
            Product _product;
            if (Global.dictionary_COM.TryGetValue(Global.COMportAddress, out _product))
            {
                cls_universal cu = new cls_universal();
                Assembly myAssembly = Assembly.GetExecutingAssembly();
                // Reads the embedded infor.xml on every call. The stream is disposed once the
                // document is loaded.
                Stream myStream = myAssembly.GetManifestResourceStream("MelneNo.Resources.infor.xml");
                XmlDocument document = new XmlDocument();
                document.Load(myStream);
                myStream.Dispose();

                // The BOOTME reply picks how the model is read: "AP" asks for the model name and
                // "BT" reads the bootloader version. Any other reply leaves sModel empty, which
                // skips the lookup and keeps Model_Board at "CB".
                sBOOTME = cu.DoReceive_CheckBOOTME(Global.COMportAddress);
                switch (sBOOTME)
                {
                    case "AP":
                        {

                            XmlNodeList elementsByTagName = document.SelectNodes("DiCon/Baudate/B");
                            // Only the first B entry under DiCon/Baudate is tried, because the
                            // loop breaks after one pass. An empty list leaves sModel empty.
                            foreach (XmlNode baudrate in elementsByTagName)
                            {
                                sModel = cu.SendData_Model(Global.COMportAddress, int.Parse(baudrate.InnerText.Trim()), ID, 1);
                                if (Global.Eng_debug_flag)
                                    Console.WriteLine("AP check Baudate => " + baudrate.InnerText.Trim() + " : " + sModel);
                                Global.Log += "AP check Baudate => " + baudrate.InnerText.Trim() + " : " + sModel + Environment.NewLine;
                                break;
                            }
                        }
                        break;
                    case "BT":
                        sModel = cu.SendData_Bootloader_Read_Version(Global.COMportAddress);
                        break;
                    default:
                        break;
                }

                // The lookup runs only when there is a real model reply and a non-empty BOOTME
                // mode.
                if ((sModel != "") && (sModel != "Error") && (sBOOTME != ""))
                {
                    // This model name is renamed before the lookup, so its infor.xml entry is
                    // found under the _LR name.
                    if (sModel == "Pelvitix_Q10_Color") sModel = "Pelvitix_Q10_Color_LR";

                    // For example, mode "AP" and model "X" give /DiCon/keyword[@Model_AP='X']. A
                    // match there keeps the result "CB".
                    string xpath = "/DiCon/keyword[@Model_" + sBOOTME + "='" + sModel + "']";
                    XmlNode keyword = document.SelectSingleNode(xpath);
                    XmlElement xmlelement = (XmlElement)keyword;
                    if (keyword == null)
                    {
                        // If the board model is not found, the driver attribute is tried next (for
                        // example @Model_AP_driver). A match makes the board "DB", and no match at
                        // all gives "".
                        xpath = "/DiCon/keyword[@Model_" + sBOOTME + "_driver='" + sModel + "']";
                        keyword = document.SelectSingleNode(xpath);
                        xmlelement = (XmlElement)keyword;

                        if (keyword == null)
                            sresult = "";
                        else
                            sresult = "DB";
                    }
                    // The entry found for the model fills the product's infor.xml fields.
                    Load_Product_Infor(_product, xmlelement);
                }
            }

            // ProductMode keeps the raw BOOTME reply ("AP", "BT" or anything else received), which
            // the DB worker later compares against.
            Global.dictionary_COM[Global.COMportAddress].ProductMode = sBOOTME;
            Global.dictionary_COM[Global.COMportAddress].Model_Board = sresult;
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread. Each finished step bumps the counter i and reports
        /// it as progress. The result is true only when every stage, through SOHEnd, got an
        /// accepted reply.
        /// </summary>
        private void bw_Upgrade_DB_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            int i = 0;
            // When a CB image is also loaded, progress continues one past the bar's current value
            // instead of restarting from 0.
            if (Global.FW_CB.BinaryData != null)
            {
                i = progBarPlus_FW_Update.Value + 1;
            }
            string s = "";
            // Defaults to false, so every early exit and every rejected reply reports failure.
            e.Result = false;

            try
            {
                DateTime dt = DateTime.Now;
                Product _product;
                if (Global.dictionary_COM.TryGetValue(Global.COMportAddress, out _product))
                {
                    cls_universal cu = new cls_universal();

                    /// 確認最後一個是不是 Driver/DB 的固件 START 
                    if (Global.FW_DB.BinaryData != null)
                    {
                        Byte[] btemp = Global.FW_DB.BinaryData;

                        // Replaces the shared DB buffer with just the firmware bytes and resets
                        // the start to 0. For example, start 256 and size 4096 copy bytes 256 to
                        // 4351 into positions 0 to 4095.
                        Global.FW_DB.BinaryData = new byte[Global.FW_DB.FirmwareFileSize];
                        Array.Copy(btemp, Global.FW_DB.STXStartAddress, Global.FW_DB.BinaryData, 0, Global.FW_DB.FirmwareFileSize);
                        Global.FW_DB.STXStartAddress = 0;

                        /// 確認最後一個是不是 Driver/DB 的固件 END 
                        if (Global.FW_DB.BinaryData.Length != 0)
                        {
                            {
                                //確認螢幕板的型號
                                if (Global.Eng_debug_flag)
                                    Console.WriteLine("[Check Lamp Status] ==> Start");
                                Global.Log += "[Check Lamp Status] ==> Start" + Environment.NewLine;

                                // Identifies the board before any switching, so the next steps can
                                // tell a CB that must be switched from a board already in DB.
                                Check_Product_Mode(0);
                                bw_Upgrade_DB.ReportProgress(i++);

                                if (Global.Eng_debug_flag)
                                    Console.WriteLine("[Check Lamp Status] ==> End(" + Global.dictionary_COM[Global.COMportAddress].Model_Board + ")");
                                Global.Log += "[Check Lamp Status] ==> End(" + Global.dictionary_COM[Global.COMportAddress].Model_Board + ")" + Environment.NewLine;
                            }
                            // s starts as "Error". If the board is neither "CB" nor "DB", s is
                            // never cleared, and every later check fails.
                            s = "Error";
                            if (Global.dictionary_COM[Global.COMportAddress].Model_Board == "CB")
                            {
                                if (Global.Eng_debug_flag)
                                    Console.WriteLine("[Control Board => Driver Board] ==> Start");
                                Global.Log += "[Control Board => Driver Board] ==> Start" + Environment.NewLine;

                                // Sends the switch command at the product's AP baud rate and then
                                // identifies the board again. The switch counts as done only if
                                // the board now reports "DB", which clears s to "". Otherwise s
                                // keeps the command's reply.
                                s = cu.SendData_Driver(Global.COMportAddress, Global.dictionary_COM[Global.COMportAddress].BaudRate_AP);
                                bw_Upgrade_DB.ReportProgress(i++);

                                if (Global.Eng_debug_flag)
                                    Console.WriteLine("[Control Board => Driver Board] ==> Check Result(" + s + ")");
                                Global.Log += "[Control Board => Driver Board] ==> Check Result(" + s + ")" + Environment.NewLine;

                                Check_Product_Mode(0);
                                if (Global.dictionary_COM[Global.COMportAddress].Model_Board == "DB")
                                {
                                    s = "";
                                }
                                bw_Upgrade_DB.ReportProgress(i++);
                                if (Global.Eng_debug_flag)
                                    Console.WriteLine("[Control Board => Driver Board] ==> End Model_Board must [DB] = now [" + Global.dictionary_COM[Global.COMportAddress].Model_Board + "] => (" + s + ")");
                                Global.Log += "[Control Board => Driver Board] ==> End Model_Board must [DB] = now [" + Global.dictionary_COM[Global.COMportAddress].Model_Board + "] => (" + s + ")" + Environment.NewLine;
                            }
                            else if (Global.dictionary_COM[Global.COMportAddress].Model_Board == "DB")
                            {
                                s = "";
                            }

                            // Creates and opens a new port in Global.P_comport at 250000 baud,
                            // 8N1, with a 1 s write timeout and a 3 s read timeout.
                            Global.P_comport = new SerialPort(Global.COMportAddress, 250000, Parity.None, 8, StopBits.One);
                            Global.P_comport.WriteTimeout = 1000;
                            Global.P_comport.ReadTimeout = 3000;
                            if (!Global.P_comport.IsOpen)
                            {
                                Global.P_comport.Open();
                            }

                            #region AP模式下先切換成BT模式 
                            // Taken only in AP mode with s cleared. BOOTME's reply becomes s, and
                            // the AP test below needs that reply to be non-empty and not "Error"
                            // or "NA".
                            if (Global.dictionary_COM[Global.COMportAddress].ProductMode == "AP" && s == "" && s != "Error" && s != "NA")
                            {
                                if (Global.Eng_debug_flag)
                                    Console.WriteLine("[Change Bootloader Mode] ==> Start");
                                Global.Log += "[Change Bootloader Mode] ==> Start" + Environment.NewLine;
                                s = cu.SendData_BOOTME(Global.COMportAddress, Global.dictionary_COM[Global.COMportAddress].BaudRate_AP, 1, 0);
                                bw_Upgrade_DB.ReportProgress(i++);
                                if (Global.Eng_debug_flag)
                                    Console.WriteLine("[Change Bootloader Mode] ==> End(" + s + ")");
                                Global.Log += "[Change Bootloader Mode] ==> End(" + s + ")" + Environment.NewLine;
                            }
                            else if (Global.dictionary_COM[Global.COMportAddress].Model_Name == "Pelvitix_Q8_Color")
                            {
                                // For this model, when the AP switch was not taken, the DB image
                                // is checked with Check_UpdateFile. s is cleared only if the
                                // colon-split check result has more than one part and the board is
                                // "DB".
                                Global.Firmware f;
                                f = Check_UpdateFile("", "9.9", Global.FW_DB.BinaryData, Global.dictionary_COM[Global.COMportAddress].FWKeyWord_DB);
                                String[] text = f.Check_Result.Split(':');
                                if ((text.Length > 1) && (Global.dictionary_COM[Global.COMportAddress].Model_Board == "DB"))
                                    s = "";
                                else
                                    s = "Error";
                            }
                            #endregion

                            // In AP mode the BOOTME reply must be a real reply. In BT mode s must
                            // still be "", meaning the board was already confirmed as DB.
                            if (((Global.dictionary_COM[Global.COMportAddress].ProductMode == "AP") && s != "" && s != "Error" && s != "NA") ||
                                (s == "" && s != "Error" && s != "NA" && Global.dictionary_COM[Global.COMportAddress].ProductMode == "BT"))
                            {
                                // s is set to "OK" so the SOHStart block below runs.
                                s = "OK";
                                if (s != "" && s != "Error" && s != "NA")
                                {
                                    #region SOHStart
                                    if (Global.Eng_debug_flag)
                                        Console.WriteLine("[SOHStart] ==> Start");
                                    Global.Log += "[SOHStart] ==> Start" + Environment.NewLine;
                                    // Sends "fw.bin" unless Global.FileName is set, in which case
                                    // only its file-name part is sent along with the firmware
                                    // size.
                                    string sfilename = "fw.bin";
                                    if (Global.FileName != "")
                                    {
                                        sfilename = Path.GetFileName(Global.FileName);
                                    }
                                    s = cu.SendData_SOHStart(Global.COMportAddress, sfilename, Global.FW_DB.FirmwareFileSize.ToString());
                                    bw_Upgrade_DB.ReportProgress(i++);
                                    if (Global.Eng_debug_flag)
                                        Console.WriteLine("[SOHStart] ==> End(" + s + ")");
                                    Global.Log += "[SOHStart] ==> End(" + s + ")" + Environment.NewLine;
                                    #endregion

                                    #region STX
                                    if (s != "" && s != "Error" && s != "NA")
                                    {
                                        //以下開始送STX
                                        Byte[] buffer = new byte[1024];
                                        int iSTXPacketID = 1;
                                        int itotal = 0;
                                        // For example, a size of 2500 gives ifilesize 2, idiv 452
                                        // and itotal 3. The last packet then holds 452 data bytes
                                        // and 572 bytes of 0xFF. A size of 2048 gives 2 full
                                        // packets with no padding.
                                        int ifilesize = Convert.ToInt16(Math.Floor((float)(Global.FW_DB.FirmwareFileSize / 1024)));
                                        int idiv = Global.FW_DB.FirmwareFileSize % 1024;
                                        if (idiv == 0)
                                        {
                                            itotal = ifilesize;
                                        }
                                        else
                                        {
                                            itotal = ifilesize + 1;
                                        }
                                        for (int k = 0; k < itotal; k++)
                                        {
                                            if (Global.Eng_debug_flag)
                                                Console.WriteLine("[STX] " + (k + 1) + " STXPacketID : " + iSTXPacketID + "==> Start");
                                            Global.Log += "[STX] " + (k + 1) + " STXPacketID : " + iSTXPacketID + "==> Start" + Environment.NewLine;

                                            // STXStartAddress is 0 after the trim above, so each
                                            // packet starts at k*1024. For the final partial
                                            // packet, ifilesize*1024 is that same offset.
                                            int start = Global.FW_DB.STXStartAddress + k * 1024;
                                            if ((idiv > 0) && (k == (itotal - 1)))
                                            {
                                                start = Global.FW_DB.STXStartAddress + ifilesize * 1024;
                                            }
                                            // The one buffer is reused for every packet. Every
                                            // byte is rewritten on each pass, so no data from an
                                            // earlier packet remains.
                                            for (int j = 0; j < 1024; j++)
                                            {
                                                if ((idiv > 0) && (k == (itotal - 1)))
                                                {
                                                    if (j < idiv)
                                                    {
                                                        buffer[j] = Global.FW_DB.BinaryData[start + j];
                                                    }
                                                    else
                                                    {
                                                        buffer[j] = 0xFF;
                                                    }
                                                }
                                                else
                                                {
                                                    buffer[j] = Global.FW_DB.BinaryData[start + j];
                                                }
                                            }
                                            if (s != "" && s != "Error" && s != "NA")
                                            {
                                                // Packet IDs start at 1 and advance only after an
                                                // accepted reply. A rejected reply breaks the loop
                                                // with s still rejected, which skips EOT and SOHEnd.
                                                s = cu.SendData_STX(Global.COMportAddress, iSTXPacketID, buffer);
                                                bw_Upgrade_DB.ReportProgress(i++);
                                                if (s == "" || s == "Error" || s == "NA")
                                                {
                                                    break;
                                                }
                                                iSTXPacketID++;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                            if (Global.Eng_debug_flag)
                                                Console.WriteLine("[STX] " + (k + 1) + " STXPacketID : " + iSTXPacketID + " ==> End(" + s + ")");
                                            Global.Log += "[STX] " + (k + 1) + " STXPacketID : " + iSTXPacketID + " ==> End(" + s + ")" + Environment.NewLine;
                                        }
                                        #endregion

                                        #region EOT
                                        // EOT is sent only after every STX packet was accepted.
                                        if (s != "" && s != "Error" && s != "NA")
                                        {
                                            if (Global.Eng_debug_flag)
                                                Console.WriteLine("[EOT] ==> Start");
                                            Global.Log += "[EOT] ==> Start" + Environment.NewLine;

                                            s = cu.SendData_EOT(Global.COMportAddress);
                                            bw_Upgrade_DB.ReportProgress(i++);
                                            if (Global.Eng_debug_flag)
                                                Console.WriteLine("[EOT] ==> End(" + s + ")");
                                            Global.Log += "[EOT] ==> End(" + s + ")" + Environment.NewLine;
                                            #endregion

                                            #region SOHEnd
                                            // SOHEnd is the last exchange. Its accepted reply is
                                            // the only place the result becomes true.
                                            if (s != "" && s != "Error" && s != "NA")
                                            {
                                                if (Global.Eng_debug_flag)
                                                    Console.WriteLine("[SOHEnd] ==> Start");
                                                Global.Log += "[SOHEnd] ==> Start" + Environment.NewLine;
                                                s = cu.SendData_SOHEnd(Global.COMportAddress);

                                                bw_Upgrade_DB.ReportProgress(i++);

                                                if (Global.Eng_debug_flag)
                                                    Console.WriteLine("[SOHEnd] ==> End(" + s + ")");
                                                Global.Log += "[SOHEnd] ==> End(" + s + ")" + Environment.NewLine;
                                                #endregion
                                                if (s != "" && s != "Error" && s != "NA")
                                                {
                                                    e.Result = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The elapsed time is logged in milliseconds whether the update succeeded or not.
                String total_time = (DateTime.Now - dt).TotalMilliseconds.ToString();

                if (Global.Eng_debug_flag)
                    Console.WriteLine("[Total DB Update] " + Global.dictionary_COM[Global.COMportAddress].BaudRate_AP + " ==> Total time : " + total_time);
                Global.Log += "[Total DB Update] " + Global.dictionary_COM[Global.COMportAddress].BaudRate_AP + " ==> Total time : " + total_time + Environment.NewLine;
            }
            catch (Exception ex)
            {
                // Any exception, including XML or serial failures, is caught and logged here. The
                // result is set to false, so the completion handler sees no Error and takes its
                // Result-false branch.
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update DB Error => [ " + ex.ToString() + " ]");
                Global.Log += "Update DB Error => [ " + ex.ToString() + " ]" + Environment.NewLine;
                e.Result = false;
            }
        }

        /// <summary>
        /// The value here is a step count, not a percentage, so it is clamped to the bar's Max. For
        /// example, with Max 100, step 105 shows as 100.
        /// </summary>
        private void bw_Upgrade_DB_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < progBarPlus_FW_Update.Max)
            {
                progBarPlus_FW_Update.Value = e.ProgressPercentage;
            }
            else
            {
                progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Max;
            }
            progBarPlus_FW_Update.Refresh();
        }
        private void bw_Upgrade_DB_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Runs first on every outcome, before the result is examined.
            comport_close();

            if (e.Cancelled)
            {
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update DB Cancelled!");
                Global.Log += "Update DB Cancelled!" + Environment.NewLine;
                export_update_log();
                Load_UI("FW Update Fail", true);
            }
            else if (e.Error != null)
            {
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update DB Error => [ " + e.Error.Message + " ]");
                Global.Log += "Update DB Error => [ " + e.Error.Message + " ]" + Environment.NewLine;
                export_update_log();
                Load_UI("FW Update Fail", true);
            }
            else if ((bool)e.Result)// Finish
            {
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update DB Result Finish => [ true ] ");
                Global.Log += "Update DB Result Finish => [ true ] " + Environment.NewLine;

                // Uses the same EEPROM condition as the CB handler, but waits 10 one-second steps
                // here instead of 15 before Upgrade_EEPROM.
                if ((Global.EEPROM_Flag == 1) && (!(Global._dic_EEPROM == null && Global._dic_EEPROM_KP == null) || (Global._dic_EEPROM_LUX != null)))
                {
                    if (Global.Eng_debug_flag)
                        Console.WriteLine("Ready to update EEPROM => Sleep 10s ");
                    Global.Log += "Ready to update EEPROM => Sleep 10s " + Environment.NewLine;

                    //等等給 DriverBoard 做Reset  
                    int icount = 0;
                    while (icount < 10)
                    {
                        progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Value + 1;
                        progBarPlus_FW_Update.Refresh();
                        Application.DoEvents();
                        SpinWait.SpinUntil(() => false, 1000);
                        icount++;

                        if (Global.Eng_debug_flag)
                            Console.WriteLine("Ready to update EEPROM => Sleep 10s : [ " + icount + " ]");
                        Global.Log += "Ready to update EEPROM => Sleep 10s : [ " + icount + " ]" + Environment.NewLine;
                    }
                    Upgrade_EEPROM();
                }
                else
                {
                    // With no EEPROM work, a reboot is sent at most 3 times, 50 ms apart, stopping
                    // at the first non-empty trimmed reply. For example, replies "", "" and "OK"
                    // end the loop with icount at 4.
                    cls_universal cu = new cls_universal();
                    string sresult = "";
                    int icount = 1;
                    do
                    {
                        sresult = cu.SendData_reboot(Global.COMportAddress, 250000).Trim();
                        Thread.Sleep(50);
                        if (Global.Eng_debug_flag)
                            Console.WriteLine("Set reboot[" + icount + "] => " + sresult);
                        Global.Log += "Set reboot[" + icount + "] => " + sresult + Environment.NewLine;
                        icount++;

                        // Each reboot attempt advances the bar by one, capped at Max.
                        if (progBarPlus_FW_Update.Value < progBarPlus_FW_Update.Max)
                        {
                            progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Value + 1;
                        }
                        else
                        {
                            progBarPlus_FW_Update.Value = progBarPlus_FW_Update.Max;
                        }

                        progBarPlus_FW_Update.Refresh();
                    } while ((sresult == "") && (icount <= 3));
                    // Shown once the reboot loop ends, whatever the reboot replies were.
                    Load_UI("DB Update Complete", true);
                }
            }
            else
            {
                // Reached when the DB worker returned false, including after a caught exception.
                // The log is exported before the failure is shown.
                if (Global.Eng_debug_flag)
                    Console.WriteLine("Update DB e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled + " ] , e.Error => [ " + e.Error + " ]");
                Global.Log += "Update DB e.Result => [ " + e.Result + " ] , e.Cancelled => [ " + e.Cancelled + " ] , e.Error => [ " + e.Error + " ]" + Environment.NewLine;
                export_update_log();
                Load_UI("FW Update Fail", true);
            }
        }
        #endregion
    }

}
