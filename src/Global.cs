using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using Ini;

namespace MelneNo
{
    /// <summary>
    /// The flags of kernel32's MoveFileEx.
    /// </summary>
    [Flags]
    internal enum MoveFileFlags
    {
        MOVEFILE_REPLACE_EXISTING = 0x00000001,
        MOVEFILE_COPY_ALLOWED = 0x00000002
    }

    /// <summary>
    /// State shared by the form, its workers and cls_universal.
    /// </summary>
    public class Global
    {
        /// <summary>
        /// A firmware image as Check_UpdateFile found it, and as the workers send it.
        /// </summary>
        public class Firmware
        {
            public byte[] BinaryData = null;
            public int FirmwareFileSize = 0;
            public int STXStartAddress = 0;
            public string FW_Version = "";
            public string Check_Result = "";
        }

        /// <summary>
        /// A program version and its date.
        /// </summary>
        public class SW_Info
        {
            public string Version = "";
            public string date = "";
        }

        /// <summary>
        /// The settings file beside the program (update server, SQL data source).
        /// </summary>
        public static string Setting(string section, string key, string default_value)
        {
            string value = new IniFile(Application.StartupPath + "\\Setting.ini").IniReadValue(section, key);
            return value != "" ? value : default_value;
        }

        public static bool Eng_debug_flag = false;
        public static string Log = "";
        public static string export_fileName = "Update_Log.txt";
        public static int engineer_mode = -1;
        public static int _dpi = 100;
        public static string r_systemName = "";

        //伺服器 : the update server's base address; the program's own check and its download ('+' stands for '&')
        public static string FOTA_new = Setting("FOTA", "Server", "");
        public static string Product_Name_AP = "MelneNo";
        public static string ServerAction = "fota?action=sw+name=" + Product_Name_AP;
        public static string ServerFileName = "fota?action=file+model={0}+file={1}";
        public static bool Internet_flag = false;
        public static SW_Info SW_Program = new SW_Info();
        public static SW_Info SW_Server = new SW_Info();

        //COM port
        public static Dictionary<string, Product> dictionary_COM = new Dictionary<string, Product>();
        public static string COMportAddress = "";
        public static SerialPort P_comport = null;
        public static int Search_Product_Count = 1;

        //Update
        public static string select_method = "";
        public static string FileName = "";
        public static bool OK_flag = false;
        public static Firmware FW_CB = new Firmware();
        public static Firmware FW_DB = new Firmware();
        public static int EEPROM_Flag = 0;
        public static string EEPROM_Version = "";
        public static string EEPROM_Version_KP = "";
        public static Dictionary<int, byte[,]> _dic_EEPROM = null;
        public static Dictionary<int, byte[,]> _dic_EEPROM_KP = null;
        public static Dictionary<int, byte[,]> _dic_EEPROM_LUX = null;

        /// <summary>
        /// One Product per serial port, keyed by the port's name.
        /// </summary>
        public void GetComName()
        {
            dictionary_COM.Clear();
            foreach (string port in SerialPort.GetPortNames())
            {
                if (!dictionary_COM.ContainsKey(port))
                    dictionary_COM.Add(port, new Product { Serial_Port = port });
            }
        }
    }
}
