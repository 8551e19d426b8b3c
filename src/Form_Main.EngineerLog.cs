/*
 * Writes the firmware versions of the board on the current port as one row in an SQL update log.
 * The board's record is looked up in Global.dictionary_COM by Global.COMportAddress, so that
 * address must be set before this runs. The insert runs in a transaction. Every outcome is
 * appended to Global.Log, and the console also gets a copy when Global.Eng_debug_flag is set.
 */
#define Formal_RELEASE

using System;
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace MelneNo
{
    public partial class Form_Main : Form
    {
        private void save_Lamp_version()
        {

            try
            {
                String ConnectionString = "User ID=" + SQL_UserName + "; Password=" + SQL_UserPassword + "; Trusted_Connection=False;Server=" + SQL_Server + ";Data Source=" + SQL_Data_Source + ";Initial Catalog=" + SQL_DBName + ";pooling=False";

                // The status is always the literal '1', and the timestamp comes from the server's
                // GETDATE(), not from the local clock.
                string SqlCmd = "INSERT INTO [Shipped_management_system].[dbo].[FW_update_Log] (SN, status, datetime,CB,DB)  VALUES(@SN,'1',GETDATE(), @CB, @DB); ";
                // Every uppercase V and every space is removed, not only a leading prefix, so "V
                // 1.2 " becomes "1.2".
                string versionCB = Global.dictionary_COM[Global.COMportAddress].ProductVersion_CB.Replace("V", "").Replace(" ", "").Trim();
                string versionDB = Global.dictionary_COM[Global.COMportAddress].ProductVersion_DB.Replace("V", "").Replace(" ", "").Trim();
                SqlConnection myCon = new SqlConnection(ConnectionString);
                myCon.Open();
                SqlTransaction SqlTran = myCon.BeginTransaction();
                SqlCommand myCmd = new SqlCommand(SqlCmd, myCon, SqlTran);
                // A null serial number is stored as an empty string.
                myCmd.Parameters.AddWithValue("@SN", Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_CB ?? "");
                myCmd.Parameters.AddWithValue("@CB", versionCB);
                myCmd.Parameters.AddWithValue("@DB", versionDB);

                try
                {
                    myCmd.ExecuteNonQuery();
                    SqlTran.Commit();
                    if (Global.Eng_debug_flag) Console.WriteLine("Save SN : " + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_CB + "  => [ Saved Success ]");
                    Global.Log = Global.Log + "Save SN : " + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_CB + "  => [ Saved Success ]" + Environment.NewLine;
                    MessageBox.Show("[ Engineer_mode ] S/N : " + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_CB?.Trim() + " => [ Saved Success ]", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                catch (Exception ex)
                {
                    // An insert or commit failure is rolled back and logged only, with no message
                    // box, and the application keeps running.
                    SqlTran.Rollback();
                    if (Global.Eng_debug_flag) Console.WriteLine("Save SN : " + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_CB + " ] => [ Rollback " + ex.ToString() + " ]");
                    Global.Log = Global.Log + "Save SN : " + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_CB + " ] => [ Rollback " + ex.ToString() + " ]" + Environment.NewLine;
                }
                finally
                {
                    // Runs on both paths, so the connection is closed whether or not the insert
                    // succeeded.
                    myCon.Close();
                }
            }
            catch (Exception ex)
            {
                Product product;
                // TryGetValue is used because this catch may be reached through a missing
                // dictionary key, and indexing again would throw inside the handler.
                string SN = Global.dictionary_COM.TryGetValue(Global.COMportAddress, out product) ? product.Product_ArraySN_CB : "";
                if (Global.Eng_debug_flag) Console.WriteLine("Save SN : " + SN + " ] => [ " + ex.ToString() + " ]");
                Global.Log = Global.Log + "Save SN : " + SN + " ] => [ " + ex.ToString() + " ]" + Environment.NewLine;
                MessageBox.Show("[ Engineer_mode ] S/N : " + SN?.Trim() + " can't connect SQL server.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                // Any setup failure, such as the connection failing to open, ends the whole
                // application after the message is dismissed.
                Application.Exit();
            }
        }

    }
}
