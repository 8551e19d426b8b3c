namespace MelneNo
{
    /// <summary>
    /// A lamp on one serial port: what the lamp reports, its infor.xml entry and the latest versions available.
    /// </summary>
    public class Product
    {
        public string Serial_Port = "";
        public int BaudRate_AP = 0;
        public string ProductMode = "";
        public string Model_Board = "";

        //infor.xml
        public string Model_Name = "";
        public string Model_AP_driver = "";
        public string UpdateEEPROM = "";
        public string Update_New_menthod = "";
        public string ServerAction = "";
        public string ServerFileName = "";
        public string FWKeyWord_CB = "";
        public string FWKeyWord_DB = "";
        public string BuildinVersion_CB = "";
        public string BuildinVersion_DB = "";
        public string BuildinVersion_EEPROM = "";
        public string BuildinVersion_EEPROM_KP = "";

        //Lamp
        public string ProductVersion_CB = "";
        public string ProductVersion_DB = "";
        public string ProductVersion_EEPROM = "";
        public string Product_ArraySN_CB = "";
        public string[] Product_ArraySN_DB = new string[0];
        public int Driver_Qty = 0;

        //Latest available
        public string Update_New_Version_CB = "";
        public string Update_New_Version_DB = "";
        public string Update_New_date_CB = "";
    }
}
