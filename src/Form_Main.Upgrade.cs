/*
 * Drives a firmware and EEPROM update from the main form. button_1_Click checks the versions held
 * in the selected port's record, Global.dictionary_COM[Global.COMportAddress], and
 * check_CustomUpdate turns the current and new versions into five flags. Firmware images then come
 * from a server or from embedded resources, and load_buildin_eeprom fills the Global EEPROM
 * dictionaries. Upgrade sizes the progress bar, shows a prompt and hands off to the board-specific
 * routines. check_CustomUpdate must run before load_buildin_eeprom, because it narrows the port
 * record's built-in EEPROM version fields to one matching resource version. The other helpers read
 * the Windows version and DPI and switch the form's background and size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Reflection;
using System.Management;
using System.Drawing;
using ProgBar;

namespace MelneNo
{
    public partial class Form_Main : Form
    {
        /// <summary>
        /// Returns the Version property of the first WMI Win32_OperatingSystem instance. It returns
        /// an empty string when no instance is found or the query throws; the exception text goes
        /// only to the console. Because of the "as string" cast, the result is null if the property
        /// is not a string.
        /// </summary>
        public static string get_OSVersion()
        {
            try
            {
                ManagementObject Mo = GetMngObj("Win32_OperatingSystem");
                // A missing WMI instance yields empty text, which check_dpi treats as an unknown
                // version and answers with 100.
                if (Mo == null) return string.Empty;
                return Mo["Version"] as string;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return string.Empty;
            }

        }
        /// <summary>
        /// Returns the first non-null instance of the named WMI class, stopping enumeration at that
        /// hit. It returns null when the class has no instances or when any step, including the
        /// cast, throws.
        /// </summary>
        private static ManagementObject GetMngObj(string className)
        {
            try
            {
                ManagementClass Mc = new ManagementClass(className);
                foreach (ManagementBaseObject Mbo in Mc.GetInstances())
                {
                    ManagementObject retObj = (ManagementObject)Mbo;
                    if (retObj != null) return retObj;
                }
                return null;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }

        }
        /// <summary>
        /// 檢查windows版本
        /// </summary>
        private int check_dpi()
        {
            Global.r_systemName = "";
            // 100 is the result for every version whose major part is not 6, and for empty or
            // undotted version strings.
            int dpi = 100;
            Global.r_systemName = get_OSVersion();
            if (Global.r_systemName != "")
            {
                string[] V = Global.r_systemName.Split('.'); //Microsoft Windows : 6.1 win7 , 6.3 win8.1 , 10.0 win10 
                if (V.Length > 1)
                {
                    // Only a major version of 6 measures the real DPI. For example, "6.1.7601"
                    // with DpiX 120 returns 125, while "10.0.19045" keeps 100 without measuring.
                    if (V[0] == "6")
                    {
                        Graphics graph = this.CreateGraphics();
                        float dpiX = graph.DpiX;
                        // Maps 96 to 100 and 120 to 125; any other DpiX, including values below
                        // 96, returns 150.
                        dpi = dpiX == 96f ? 100 : dpiX == 120 ? 125 : 150;          
                    }
                    if (Global.Eng_debug_flag) { Console.WriteLine("Windows Version [ " + Global.r_systemName + " ] ==> { " + V[0] + " }  , dpi:" + dpi); }
                    // Appends to the shared Global.Log text whether or not the debug flag is set.
                    Global.Log = Global.Log + "Windows Version [ " + Global.r_systemName + " ] ==> { " + V[0] + " }  , dpi:" + dpi + System.Environment.NewLine;
                }
            }
            return dpi;
        }
        /// <summary>
        /// true selects the short layout (340x210) and false the tall one (340x550), each with its
        /// matching embedded background. If the resource stream is null, neither the image nor the
        /// size changes.
        /// </summary>
        private void Zoom_MainForm(bool flag)
        {
            if (flag)
            {
                Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
                Stream preStream = assem.GetManifestResourceStream("MelneNo.Resources.images.S_background_with_redline_reference.png");
                if (preStream != null)
                {
                    Bitmap img = new Bitmap(preStream);
                    this.BackgroundImage = img;
                    this.Size = new Size(340, 210);
                }
            }
            else
            {
                Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
                Stream preStream = assem.GetManifestResourceStream("MelneNo.Resources.images.L_background_with_redline_reference.png");
                if (preStream != null)
                {
                    Bitmap img = new Bitmap(preStream);
                    this.BackgroundImage = img;
                    this.Size = new Size(340, 550);
                }
            }
    
        }
        /// <summary>
        /// Draws a one-pixel horizontal line at y = 104, 16 pixels in from each edge, white when
        /// flag is true and black otherwise. It paints directly through CreateGraphics, so the next
        /// repaint of the form erases it.
        /// </summary>
        private void MainDrawLine(bool flag)
        {
            Graphics g = this.CreateGraphics();
            Pen p;
            if (flag) p = new Pen(Color.White); else p = new Pen(Color.Black);
            p.Width = 1;
            g.DrawLine(p, 16, 104, this.Width - 16, 104);
            p.Dispose();
            g.Dispose();
        }
        /// <summary>
        /// Converts "major.minor" or "major.minor.patch" to major + minor/100 + patch/10000, after
        /// removing any V in either case and the surrounding spaces. For example, "V2.9.2" gives 2
        /// + 0.09 + 0.0002 = 2.0902, and "3.1" gives 3.01. Empty strings, and strings with one part
        /// or more than three parts, return 0. A non-numeric part makes int.Parse throw and a null
        /// argument throws on ToUpper; nothing here catches either.
        /// </summary>
        private static double versionTodouble(string version)
        {
            string[] fileVers = null;
            double get_fileVers = 0;
            if (version != "")
            {
                fileVers = version.ToUpper().Replace("V", "").Trim().Split('.');
                if (fileVers != null)
                {
                    if (fileVers.Length == 2)
                    {
                        get_fileVers = int.Parse(fileVers[0]) + int.Parse(fileVers[1]) * 0.01;
                    }
                    else if (fileVers.Length == 3)
                    {
                        get_fileVers = int.Parse(fileVers[0]) + int.Parse(fileVers[1]) * 0.01 + int.Parse(fileVers[2]) * 0.0001;
                    }
                }
            }
            return get_fileVers;
        }
        /// <summary>
        /// CB_select and DB_select are the new versions offered for the two boards; CB_Lamp and
        /// DB_Lamp are the port record's ProductVersion_CB and ProductVersion_DB. All four arrive
        /// from the caller already stripped of V and spaces. Returns (update CB, update DB, load
        /// full EEPROM tables, load KP tables, load LUX tables), and any case matching no branch
        /// returns all false. As side effects it zeroes Global.EEPROM_Flag and may overwrite the
        /// record's BuildinVersion_EEPROM and BuildinVersion_EEPROM_KP.
        /// </summary>
        private static System.Tuple<bool, bool,bool, bool,bool> check_CustomUpdate(string CB_select, string CB_Lamp,string DB_select, string DB_Lamp)
        {
            Global.EEPROM_Flag = 0;
            bool flag_custom = false;
            bool flag_custom_DB = false;
            bool flag_EEPROM_all_CB = false;
            bool flag_EEPROM_KP_DB = false;
            bool flag_EEPROM_luxcal = false;

            // These flags record only whether the embedded tables exist for every driver. The
            // result flags below copy them only in the version branches that allow an EEPROM load.
            bool flag_check_EEPROM_all_CB = false;
            bool flag_check_EEPROM_KP_DB = false;
            bool flag_check_EEPROM_luxcal = false;
            bool flag_check_EEPROM_KP = false;
 
            // With no drivers the whole resource scan is skipped, and all three availability flags
            // stay false.
            if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty > 0)
            {
                int ee_count = 0;
                int ee_KP_count = 0;
                int ee_lux_count = 0;
   
                string buildin_ee = "";
                string[] xP = null;
                string P_ee = "";
                // The device's EEPROM version is the text before the first underscore. Split
                // always returns at least one element, so P_ee is set whenever the field is
                // non-null.
                xP = Global.dictionary_COM[Global.COMportAddress].ProductVersion_EEPROM.Trim().Split('_');
                if (xP != null) if (xP.Count() > 0) P_ee = xP[0].Trim();
                // KP tables can only be chosen when this EEPROM version converts below 3.1. An
                // empty version converts to 0 and so qualifies.
                if (versionTodouble(P_ee) < 3.1) flag_check_EEPROM_KP = true;

                // For each driver serial in Product_ArraySN_DB, counts which EEPROM, EEPROM_KP and
                // EEPROM_LUX tables are embedded. Each stream is opened only to test that it
                // exists and is disposed at once.
                for (int i = 0; i < Global.dictionary_COM[Global.COMportAddress].Driver_Qty; i++)
                {
                    Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
                    Stream preStream = null;

                    // The field may hold a comma-separated list of candidate versions, each tried
                    // as the resource suffix _[version]. Every match increments ee_count and
                    // writes that single version back to the field. After the first driver with a
                    // match, later drivers and load_buildin_eeprom therefore see only the last
                    // matching version. For example, "1.0,1.1" with both tables present for driver
                    // 0 adds 2 and leaves "1.1".
                    buildin_ee = Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM.Trim();
                    if (buildin_ee != "")
                    {
                        xP = buildin_ee.Split(',');
                        for (int k = 0; k < xP.Count(); k++)
                        {
                            buildin_ee = "_[" + xP[k].Trim() + "]";
                            preStream = assem.GetManifestResourceStream("MelneNo.Resources.EEPROM." + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB[i] + buildin_ee + ".bin");
                            if (preStream != null)
                            {
                                preStream.Dispose();
                                ee_count++;
                                Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM = xP[k].Trim();
                            }
                        }
                    }
                    xP = null;
                    preStream = null;

                    // Same candidate search for the KP tables, narrowing BuildinVersion_EEPROM_KP
                    // in the same way.
                    buildin_ee = Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM_KP.Trim();
                    if (buildin_ee != "")
                    {
                        xP = buildin_ee.Split(',');
                        for (int k = 0; k < xP.Count(); k++)
                        {
                            buildin_ee = "_[" + xP[k].Trim() + "]";
                            preStream = assem.GetManifestResourceStream("MelneNo.Resources.EEPROM_KP." + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB[i] + buildin_ee + ".bin");
                            if (preStream != null)
                            {
                                preStream.Dispose();
                                ee_KP_count++;
                                Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM_KP = xP[k].Trim();
                            }
                        }
                    }

                    // LUX table names carry no version suffix, so each driver contributes at most
                    // one match.
                    preStream = assem.GetManifestResourceStream("MelneNo.Resources.EEPROM_LUX." + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB[i] + ".bin");
                    if (preStream != null)
                    {
                        preStream.Dispose();
                        ee_lux_count++;
                    }

                }

                // Each availability flag needs its total match count to equal Driver_Qty. The full
                // and KP tables also need UpdateEEPROM to be "ALL" or "KP" respectively, while LUX
                // availability ignores UpdateEEPROM.
                if (ee_count > 0 && ee_count == Global.dictionary_COM[Global.COMportAddress].Driver_Qty && Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "ALL") flag_check_EEPROM_all_CB = true;
                if (ee_KP_count > 0 && ee_KP_count == Global.dictionary_COM[Global.COMportAddress].Driver_Qty && Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "KP") flag_check_EEPROM_KP_DB = true;
                if (ee_lux_count > 0 && ee_lux_count == Global.dictionary_COM[Global.COMportAddress].Driver_Qty) flag_check_EEPROM_luxcal = true;
            }


            // With no drivers only the CB is flagged; the condition holds for an empty CB_Lamp or
            // any numeric one of 0 or above.
            if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty == 0 && (versionTodouble(CB_Lamp) >= 0 || CB_Lamp == ""))
            {
                flag_custom = true;
            }
            else if ((CB_Lamp == "" || CB_Lamp == "0.0") && (DB_Lamp == "" || DB_Lamp == "0.0"))
            {
                if (versionTodouble(CB_select) >= 2 && versionTodouble(DB_select) >= 2) // all fw v2.0.0
                {
                    if (CB_Lamp == "" || CB_Lamp == "0.0")
                    {
                        flag_custom = true;
                        if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM != "Q10_SP")
                        {
                            flag_custom_DB = true;
                        }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "ALL")
                    {
                        if (versionTodouble(DB_select) >= 3 && versionTodouble(DB_Lamp) >= 3)
                        {
                            flag_custom = true;
                            flag_custom_DB = true;
                            if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                        }
                        else if (versionTodouble(DB_select) >= 3 && versionTodouble(DB_Lamp) < 3)
                        {
                            if (flag_check_EEPROM_all_CB)
                            {
                                flag_custom = true;
                                flag_custom_DB = true;
                                flag_EEPROM_all_CB = true;
                                if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                            }
                        }
                        else
                        {
                            flag_custom = true;
                            flag_custom_DB = true;
                        }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "LUX" && versionTodouble(DB_select) >= 3)
                    {
                        flag_custom = true;
                        flag_custom_DB = true;
                        if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "KP" && versionTodouble(DB_select) >= 2.7)
                    {
                        flag_custom = true;
                        flag_custom_DB = true;
                        if (flag_check_EEPROM_KP)
                        {
                            if (flag_check_EEPROM_KP_DB)
                            {
                                flag_EEPROM_KP_DB = true;
                            }
                        }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "Q10_SP")
                    {
                        flag_custom = true;
                        if (versionTodouble(DB_select) >= versionTodouble("2.9.2")) flag_custom_DB = true;
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "")
                    {
                        flag_custom = true;
                        flag_custom_DB = true;
                    }
                }
                else if ((CB_Lamp == "" || CB_Lamp == "0.0") && versionTodouble(CB_select) >= 2)
                {
                    flag_custom = true;
                }
                else if (versionTodouble(CB_select) > 1 && versionTodouble(DB_select) > 1) // all fw v1.0.0
                {
                    flag_custom = true;
                    flag_custom_DB = true;
                }
            }
            else if ((CB_Lamp == "" || CB_Lamp == "0.0") && versionTodouble(DB_Lamp) >= 2)
            {
                if (versionTodouble(CB_select) >= 2) flag_custom = true;
            }
            else if ((CB_Lamp == "" || CB_Lamp == "0.0") && versionTodouble(DB_Lamp) > 1)
            {
                if (versionTodouble(CB_select) > 1) flag_custom = true;
            }
            else if ((DB_Lamp == "" || DB_Lamp == "0.0") && versionTodouble(CB_Lamp) >= 2)
            {
                if (versionTodouble(CB_select) >= 2 && versionTodouble(DB_select) >= 2)
                {
                    flag_custom = true;
                    flag_custom_DB = true;
                }
                else if (versionTodouble(DB_select) >= 2)
                {
                    if (DB_Lamp == "0.0")
                    {
                        flag_custom_DB = true;
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "ALL")
                    {
                        if (versionTodouble(DB_select) >= 3 && versionTodouble(DB_Lamp) >= 3)
                        {
                            flag_custom_DB = true;
                            if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                        }
                        else if (versionTodouble(DB_select) >= 3 && versionTodouble(DB_Lamp) < 3)
                        {
                            if (flag_check_EEPROM_all_CB)
                            {
                                flag_custom_DB = true;
                                flag_EEPROM_all_CB = true;
                                if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                            }
                        }
                        else
                        {
                            flag_custom_DB = true;
                        }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "LUX" && versionTodouble(DB_select) >= 3)
                    {
                        flag_custom_DB = true;
                        if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "KP" && versionTodouble(DB_select) >= 2.7)
                    {
                        flag_custom_DB = true;
                        if (flag_check_EEPROM_KP)
                        {
                            if (flag_check_EEPROM_KP_DB)
                            {
                                flag_EEPROM_KP_DB = true;
                            }
                        }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "")
                    {
                        flag_custom_DB = true;
                    }
                }
            }
            else if ((DB_Lamp == "" || DB_Lamp == "0.0") && versionTodouble(DB_Lamp) > 1)
            {
                if (versionTodouble(CB_select) > 1) flag_custom_DB = true;
            }
            else if (versionTodouble(DB_Lamp) >= 2 && versionTodouble(DB_Lamp) >= 2)
            {
                if (versionTodouble(CB_select) >= 2 && versionTodouble(DB_select) >= 2)
                {
                    if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "ALL")
                    {
                        if (versionTodouble(DB_select) >= 3 && versionTodouble(DB_Lamp) >= 3)
                        {
                            flag_custom = true;
                            flag_custom_DB = true;
                            if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                        }
                        else if (versionTodouble(DB_select) >= 3 && versionTodouble(DB_Lamp) < 3)
                        {
                            if (flag_check_EEPROM_all_CB)
                            {
                                flag_custom = true;
                                flag_custom_DB = true;
                                flag_EEPROM_all_CB = true;
                                if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                            }
                        }
                        else
                        {
                            flag_custom = true;
                            flag_custom_DB = true;

                        }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "LUX" && versionTodouble(DB_select) >= 3)
                    {
                        flag_custom = true;
                        flag_custom_DB = true;
                        if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "KP" && versionTodouble(DB_select) >= 2.7)
                    {
                        flag_custom = true;
                        flag_custom_DB = true;
                        if (flag_check_EEPROM_KP)
                        {
                            if (flag_check_EEPROM_KP_DB)
                            {
                                flag_EEPROM_KP_DB = true;
                            }
                        }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "Q10_SP")
                    {
                        flag_custom = true;
                        if (versionTodouble(DB_Lamp) > versionTodouble("2.9.2")) flag_custom_DB = true;
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "")
                    {
                        if (Global.dictionary_COM[Global.COMportAddress].Model_Name == "Pelvitix_Matrix_Color")
                        {
                            if (versionTodouble(DB_select) >= 3 && versionTodouble(DB_Lamp) >= 3)
                            {
                                flag_custom = true;
                                flag_custom_DB = true;
                            }
                        }
                        else
                        {
                            flag_custom = true;
                            flag_custom_DB = true;
                        }
                    }
                }
                else if (versionTodouble(DB_select) >= 2 && CB_select == "")
                {
                    if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "ALL" && versionTodouble(DB_select) >= 3 && flag_check_EEPROM_all_CB)
                    {
                        flag_custom_DB = true;
                        flag_EEPROM_all_CB = true;
                        if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "LUX" && versionTodouble(DB_select) >= 3)
                    {
                        flag_custom_DB = true;
                        if (flag_check_EEPROM_luxcal) { flag_EEPROM_luxcal = true; }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "KP" && versionTodouble(DB_select) >= 2.7)
                    {
                        flag_custom_DB = true;
                        if (flag_check_EEPROM_KP)
                        {
                            if (flag_check_EEPROM_KP_DB)
                            {
                                flag_EEPROM_KP_DB = true;
                            }
                        }
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "" || Global.dictionary_COM[Global.COMportAddress].UpdateEEPROM == "Q10_SP")
                    {
                        flag_custom_DB = true;
                    }
                }
                else if (versionTodouble(CB_select) >= 2 && DB_select == "")
                {
                    flag_custom = true;
                }
            }

            // button_1_Click reads this tuple by position as Item1 to Item5, so the order must not
            // change.
            return new System.Tuple<bool, bool,bool, bool,bool>(flag_custom,flag_custom_DB,flag_EEPROM_all_CB, flag_EEPROM_KP_DB, flag_EEPROM_luxcal);
        }
        /// <summary>
        /// 按下"Update"
        /// </summary>
        private void button_1_Click(object sender, EventArgs e)
        {
            // Clears every buffer and flag a previous run may have left, so only data loaded
            // during this click reaches Upgrade. select_method is left empty, which is what the
            // Server and BuildIn checks below test for.
            Global.FW_CB.BinaryData = null;
            Global.FW_DB.BinaryData = null;
            Global._dic_EEPROM = null;
            Global._dic_EEPROM_KP = null;
            Global._dic_EEPROM_LUX = null;
            Global.EEPROM_Version = "";
            Global.EEPROM_Version_KP = "";
            Global.OK_flag = false;
            progBarPlus_FW_Update.Value = 0;
            Global.select_method = "";
            Global.EEPROM_Flag = 0;

            // When the button shows "Update V", the click does nothing beyond this reset.
            if (button_1.Text.Trim() != "Update V")
            {

                // Compatibility gate that shows the Custom_Compatible_Fail screen and loads
                // nothing. It trips when the new CB, new DB or current CB version is present but
                // converts below 2. It also trips for a current DB that is present, not "0.0" and
                // below 2, or for one specific model and driver pairing. Each string first loses
                // uppercase V and every space, so " V1.9 " becomes "1.9" and converts to 1.09.
                if (Global.dictionary_COM[Global.COMportAddress].Update_New_Version_CB.Replace("V", "").Replace(" ", "").Trim() != "" && versionTodouble(Global.dictionary_COM[Global.COMportAddress].Update_New_Version_CB.Replace("V", "").Replace(" ", "").Trim()) < 2 ||
                    Global.dictionary_COM[Global.COMportAddress].Update_New_Version_DB.Replace("V", "").Replace(" ", "").Trim() != "" && versionTodouble(Global.dictionary_COM[Global.COMportAddress].Update_New_Version_DB.Replace("V", "").Replace(" ", "").Trim()) < 2 ||
                    Global.dictionary_COM[Global.COMportAddress].ProductVersion_CB.Replace("V", "").Replace(" ", "").Trim() != "" && versionTodouble(Global.dictionary_COM[Global.COMportAddress].ProductVersion_CB.Replace("V", "").Replace(" ", "").Trim()) < 2 ||
                    (Global.dictionary_COM[Global.COMportAddress].ProductVersion_DB.Replace("V", "").Replace(" ", "").Trim() != "" && Global.dictionary_COM[Global.COMportAddress].ProductVersion_DB.Replace("V", "").Replace(" ", "").Trim() != "0.0" && versionTodouble(Global.dictionary_COM[Global.COMportAddress].ProductVersion_DB.Replace("V", "").Replace(" ", "").Trim()) < 2) ||
                    ((Global.dictionary_COM[Global.COMportAddress].Model_Name == "Pelvitix_Q8_Color") && (Global.dictionary_COM[Global.COMportAddress].Model_AP_driver == "Pelvitix_Q8_Color_Driver"))
                    )
                {
                    Load_UI("Custom_Compatible_Fail", false);

                }
                else
                {
                    Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
                    Stream preStream = null;
                    // The same four normalized strings are passed in the order new CB, current CB,
                    // new DB, current DB.
                    Tuple<bool, bool, bool, bool, bool> getresult = check_CustomUpdate(Global.dictionary_COM[Global.COMportAddress].Update_New_Version_CB.Replace("V", "").Replace(" ", "").Trim(), Global.dictionary_COM[Global.COMportAddress].ProductVersion_CB.Replace("V", "").Replace(" ", "").Trim(), Global.dictionary_COM[Global.COMportAddress].Update_New_Version_DB.Replace("V", "").Replace(" ", "").Trim(), Global.dictionary_COM[Global.COMportAddress].ProductVersion_DB.Replace("V", "").Replace(" ", "").Trim());

                    if (getresult != null)
                    {
                        cls_universal cu = new cls_universal();
                        // Server mode first asks the server which versions are available; every +
                        // in ServerAction is turned into & beforehand.
                        if (Global.select_method == "" && Global.dictionary_COM[Global.COMportAddress].Update_New_menthod == "Server")
                        {
                            String returnCode = cu.GetFirmwareVersionFromServer(Global.dictionary_COM[Global.COMportAddress].ServerAction.Replace("+", "&").Trim());
                            string[] xP = returnCode.Split(',');
                            // A usable reply has at least two comma-separated parts and is not "",
                            // "NA" or "Error". Any other reply shows FW Update Fail and returns
                            // before any EEPROM loading.
                            if (returnCode != "" && returnCode != "NA" && returnCode != "Error" && xP.Length > 1)
                            {
                                // When either board is flagged, both images are requested. Each
                                // part must split on ':' into exactly two pieces, and the first
                                // piece, prefixed with CB_ or DB_, names the file. For example, a
                                // reply "a:b,c:d" downloads CB_a and DB_c.
                                if (getresult.Item1 || getresult.Item2)
                                {
                                    string[] yP = xP[0].Split(':');
                                    if (yP.Length == 2)
                                    {
                                        Global.FW_CB.BinaryData = cu.DownloadFirmwareFromServer(Global.dictionary_COM[Global.COMportAddress].Model_Name, Global.dictionary_COM[Global.COMportAddress].ServerFileName, "CB_" + yP[0].Trim());
                                        // Check_UpdateFile validates the downloaded image. Only a
                                        // Check_Result containing a colon copies the file size
                                        // (which Upgrade turns into a page count) and the STX
                                        // start address.
                                        Global.Firmware firmware_CB = Check_UpdateFile("", Global.FW_CB.FW_Version, Global.FW_CB.BinaryData, Global.dictionary_COM[Global.COMportAddress].FWKeyWord_CB);
                                        string[] zP = firmware_CB.Check_Result.Split(':');
                                        if (zP.Length > 1)
                                        {
                                            Global.FW_CB.FirmwareFileSize = firmware_CB.FirmwareFileSize;
                                            Global.FW_CB.STXStartAddress = firmware_CB.STXStartAddress;
                                        }
                                    }
                                    string[] z1 = xP[1].Split(':');
                                    if (z1.Length == 2)
                                    {
                                        Global.FW_DB.BinaryData = cu.DownloadFirmwareFromServer(Global.dictionary_COM[Global.COMportAddress].Model_Name, Global.dictionary_COM[Global.COMportAddress].ServerFileName, "DB_" + z1[0].Trim());
                                        Global.Firmware firmware_DB = Check_UpdateFile("", Global.FW_DB.FW_Version, Global.FW_DB.BinaryData, Global.dictionary_COM[Global.COMportAddress].FWKeyWord_DB);
                                        string[] z2 = firmware_DB.Check_Result.Split(':');
                                        if (z2.Length > 1)
                                        {
                                            Global.FW_DB.FirmwareFileSize = firmware_DB.FirmwareFileSize;
                                            Global.FW_DB.STXStartAddress = firmware_DB.STXStartAddress;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Load_UI("FW Update Fail",true);
                                return;
                            }
                        }
                        else if (Global.select_method == "" && Global.dictionary_COM[Global.COMportAddress].Update_New_menthod == "BuildIn")
                        {
                            // BuildIn mode reads each flagged board's image from an embedded
                            // resource named by Model_Name. When that resource is absent, the
                            // board's buffer stays null.
                            if (getresult.Item1)
                            {
                                preStream = assem.GetManifestResourceStream("MelneNo.Resources.Product." + Global.dictionary_COM[Global.COMportAddress].Model_Name + ".CB.bin");
                                if (preStream != null)
                                {
                                    Global.FW_CB.BinaryData = new byte[preStream.Length];
                                    preStream.Read(Global.FW_CB.BinaryData, 0, Global.FW_CB.BinaryData.Length);
                                    preStream.Dispose();
                                    // Built-in images are checked against BuildinVersion_CB or
                                    // BuildinVersion_DB, whereas server images are checked against
                                    // FW_CB.FW_Version or FW_DB.FW_Version.
                                    Global.Firmware firmware_CB = Check_UpdateFile("", Global.dictionary_COM[Global.COMportAddress].BuildinVersion_CB, Global.FW_CB.BinaryData, Global.dictionary_COM[Global.COMportAddress].FWKeyWord_CB);
                                    string[] zP = firmware_CB.Check_Result.Split(':');
                                    if (zP.Length > 1)
                                    {
                                        Global.FW_CB.FirmwareFileSize = firmware_CB.FirmwareFileSize;
                                        Global.FW_CB.STXStartAddress = firmware_CB.STXStartAddress;
                                    }
                                }
                            }
                            if (getresult.Item2)
                            {
                                preStream = assem.GetManifestResourceStream("MelneNo.Resources.Product." + Global.dictionary_COM[Global.COMportAddress].Model_Name + ".DB.bin");
                                if (preStream != null)
                                {
                                    Global.FW_DB.BinaryData = new byte[preStream.Length];
                                    preStream.Read(Global.FW_DB.BinaryData, 0, Global.FW_DB.BinaryData.Length);
                                    preStream.Dispose();
                                    Global.Firmware firmware_DB = Check_UpdateFile("", Global.dictionary_COM[Global.COMportAddress].BuildinVersion_DB, Global.FW_DB.BinaryData, Global.dictionary_COM[Global.COMportAddress].FWKeyWord_DB);
                                    string[] zP = firmware_DB.Check_Result.Split(':');
                                    if (zP.Length > 1)
                                    {
                                        Global.FW_DB.FirmwareFileSize = firmware_DB.FirmwareFileSize;
                                        Global.FW_DB.STXStartAddress = firmware_DB.STXStartAddress;
                                    }
                                }
                            }
                        }

                        // Full EEPROM tables take precedence over KP tables, while LUX tables load
                        // independently. These loads run in every mode, even when no firmware
                        // image was fetched.
                        if (getresult.Item3)
                        {
                            load_buildin_eeprom("ALL");
                        }
                        else if (getresult.Item4)
                        {
                            load_buildin_eeprom("KP");
                        }
                        if (getresult.Item5)
                        {
                            load_buildin_eeprom("LUX");
                        }

                        // Upgrade runs whenever a firmware board was flagged, even if its image
                        // did not load. An EEPROM-only result shows Custom_Compatible_Fail, and
                        // the tables loaded above stay in Global.
                        if (getresult.Item1 || getresult.Item2)
                            Upgrade();
                        else
                            Load_UI("Custom_Compatible_Fail", false);

                    }
                }


            }
        }
        /// <summary>
        /// Loads one table set, chosen by cResult ("ALL", "KP" or "LUX"), into the matching Global
        /// dictionary keyed by driver index; any other value changes nothing. A set is kept, and
        /// Global.EEPROM_Flag set to 1, only when its count equals the length of
        /// Product_ArraySN_DB; otherwise that dictionary becomes null. EEPROM_Flag is shared, so
        /// one kept set raises it even when another set was discarded.
        /// </summary>
        private void load_buildin_eeprom(string cResult)
        {
            Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
            Stream preStream = null;

            if (cResult == "ALL")
            {
                // Cleared first so that a failed load or a port with no drivers never leaves an
                // earlier set in place.
                Global._dic_EEPROM = null;
                if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty > 0)
                {
                    Global._dic_EEPROM = new Dictionary<int, byte[,]>();
                    // Uses the version narrowed by check_CustomUpdate; an empty version means no
                    // suffix. For example, "1.1" opens EEPROM.<Product_ArraySN_DB
                    // entry>_[1.1].bin.
                    string buildin_ee = Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM.Trim();
                    if(buildin_ee!="") buildin_ee = "_[" + buildin_ee + "]";

                    

                    for (int i = 0; i < Global.dictionary_COM[Global.COMportAddress].Driver_Qty; i++)
                    {
                        preStream = assem.GetManifestResourceStream("MelneNo.Resources.EEPROM." + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB[i] + buildin_ee + ".bin");
                        if (preStream != null)
                        {
                            // Full tables are fixed at 508 rows of 130 bytes. A 66,040-byte file
                            // fills exactly 508 rows, longer files are cut at 508 rows, and
                            // shorter ones leave the trailing rows zero. The file length must be a
                            // multiple of 130, because a partial last row is copied byte by byte
                            // past the end of file_data and throws.
                            byte[,] rom = new byte[508, 130];
                            byte[] file_data = new byte[preStream.Length];
                            preStream.Read(file_data, 0, file_data.Length);
                            preStream.Dispose();

                            int row = 0;
                            for (int offset = 0; offset < file_data.Length; offset += 130)
                            {
                                if (row == rom.GetLength(0))
                                {
                                    break;
                                }
                                for (int j = 0; j < 130; j++)
                                {
                                    rom[row, j] = file_data[offset + j];
                                }
                                row++;
                            }
                            Global._dic_EEPROM.Add(i, rom);
                        }
                    }

                    // Any driver without a resource makes the count fall short, and the whole set
                    // is discarded.
                    if (Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB.GetLength(0) != Global._dic_EEPROM.Count)
                        Global._dic_EEPROM = null;
                    else
                        Global.EEPROM_Flag = 1;
                }
            }
            else if (cResult == "KP")
            {
                Global._dic_EEPROM_KP = null;
                if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty > 0)
                {
                    Global._dic_EEPROM_KP = new Dictionary<int, byte[,]>();
                    string buildin_ee = Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM_KP.Trim();
                    if (buildin_ee != "") buildin_ee = "_[" + buildin_ee + "]";
                    // KP tables use 34-byte rows and as many whole rows as fit. A 700-byte file
                    // gives 20 rows, and its last 20 bytes are never copied.
                    int column_KP = 34;
                    for (int i = 0; i < Global.dictionary_COM[Global.COMportAddress].Driver_Qty; i++)
                    {
                        preStream = assem.GetManifestResourceStream("MelneNo.Resources.EEPROM_KP." + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB[i] + buildin_ee + ".bin");
                        if (preStream != null)
                        {
                            
                            byte[,] rom = new byte[preStream.Length/ column_KP, column_KP];
                            byte[] file_data = new byte[preStream.Length];
                            preStream.Read(file_data, 0, file_data.Length);
                            preStream.Dispose();

                            int row = 0;
                            for (int offset = 0; offset < file_data.Length; offset += column_KP)
                            {
                                if (row == rom.GetLength(0))
                                {
                                    break;
                                }
                                for (int j = 0; j < column_KP; j++)
                                {
                                    rom[row, j] = file_data[offset + j];
                                }
                                row++;
                            }
                            Global._dic_EEPROM_KP.Add(i, rom);
                        }
                    }

                    if (Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB.GetLength(0) != Global._dic_EEPROM_KP.Count)
                        Global._dic_EEPROM_KP = null;
                    else
                        Global.EEPROM_Flag = 1;
                }
            }
            else if (cResult == "LUX")
            {
                Global._dic_EEPROM_LUX = null;
                if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty > 0)
                {
                    Global._dic_EEPROM_LUX = new Dictionary<int, byte[,]>();
                    string buildin_ee = Global.dictionary_COM[Global.COMportAddress].BuildinVersion_EEPROM.Trim();
                    if (buildin_ee != "") buildin_ee = "_[" + buildin_ee + "]";
                    // LUX tables use 12-byte rows sized in the same way, so a 100-byte file gives
                    // 8 rows and drops 4 bytes. Their resource name carries no version suffix.
                    int column_LUX = 12;
                    for (int i = 0; i < Global.dictionary_COM[Global.COMportAddress].Driver_Qty; i++)
                    {
                        preStream = assem.GetManifestResourceStream("MelneNo.Resources.EEPROM_LUX." + Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB[i] + ".bin");
                        if (preStream != null)
                        {

                            byte[,] rom = new byte[preStream.Length / column_LUX, column_LUX];
                            byte[] file_data = new byte[preStream.Length];
                            preStream.Read(file_data, 0, file_data.Length);
                            preStream.Dispose();

                            int row = 0;
                            for (int offset = 0; offset < file_data.Length; offset += column_LUX)
                            {
                                if (row == rom.GetLength(0))
                                {
                                    break;
                                }
                                for (int j = 0; j < column_LUX; j++)
                                {
                                    rom[row, j] = file_data[offset + j];
                                }
                                row++;
                            }
                            Global._dic_EEPROM_LUX.Add(i, rom);
                        }
                    }

                    if (Global.dictionary_COM[Global.COMportAddress].Product_ArraySN_DB.GetLength(0) != Global._dic_EEPROM_LUX.Count)
                        Global._dic_EEPROM_LUX = null;
                    else
                        Global.EEPROM_Flag = 1;
                }
            }

 
        }
        /// <summary>
        /// Sizes the progress bar from what is loaded in Global, asks for confirmation through
        /// Load_UI, then starts at most one routine. CB comes first, then the single-driver or
        /// multi-driver DB routine, then the EEPROM-only routine.
        /// </summary>
        private void Upgrade()
        {

            Global.OK_flag = false;
            progBarPlus_FW_Update.Value = 0;
            // Progress units start at 10 base steps; the counts below are added to them.
            int progress_max = 10;
            if (Global.FW_CB.BinaryData != null)
            {
                if (Global.FW_CB.BinaryData.Length != 0)
                {
                    int Pages_flash = 0;
                    // The page count is the firmware size rounded up to 1 KiB pages: 50,000 bytes
                    // gives floor 48 with remainder 848, so 49 pages. Convert.ToInt16 throws above
                    // 32,767 pages.
                    int Pages_flashFloor = Convert.ToInt16(Math.Floor(Global.FW_CB.FirmwareFileSize / 1024f));
                    int MOD_flash = Global.FW_CB.FirmwareFileSize % 1024;
                    if (MOD_flash == 0)
                    {
                        Pages_flash = Pages_flashFloor;
                    }
                    else
                    {
                        Pages_flash = Pages_flashFloor + 1;
                    }
                    progress_max = progress_max + Pages_flash;
                }
            }
            if (Global.FW_DB.BinaryData != null)
            {
                if (Global.FW_DB.BinaryData.Length != 0)
                {
                    // A DB image adds 25, plus 10 more for one driver or 50 for several when a CB
                    // image is also queued. With several drivers the DB pages count once per
                    // driver, plus 10. Worked total: CB 49 pages, DB 20,480 bytes (20 pages),
                    // Driver_Qty 2 and no EEPROM give 10 + 49 + 25 + 50 + 40 + 10 = 184.
                    progress_max = progress_max + 25;
                    if (Global.FW_CB.BinaryData != null)
                    {
                        if (Global.FW_CB.BinaryData.Length != 0)
                        {
                            if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty == 1)
                            {
                                progress_max = progress_max + 10;
                            }
                            else if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty > 1)
                            {
                                progress_max = progress_max + 50;
                            }
                        }
                    }
                    int Pages_flash = 0;
                    int Pages_flashFloor = Convert.ToInt16(Math.Floor(Global.FW_DB.FirmwareFileSize / 1024f));
                    int MOD_flash = Global.FW_DB.FirmwareFileSize % 1024;
                    if (MOD_flash == 0)
                    {
                        Pages_flash = Pages_flashFloor;
                    }
                    else
                    {
                        Pages_flash = Pages_flashFloor + 1;
                    }

                    if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty == 1)
                    {
                        progress_max = progress_max + Pages_flash;
                    }
                    else if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty > 1)
                    {
                        progress_max = progress_max + (Pages_flash * Global.dictionary_COM[Global.COMportAddress].Driver_Qty);
                        progress_max = progress_max + 10;
                    }
                    
                }
            }
            // Each LUX table adds its row count plus 40. Full tables add 508 + 30 = 538 per driver
            // and KP tables add rows + 40; both count only while EEPROM_Flag is 1, and full tables
            // win over KP.
            if (Global._dic_EEPROM_LUX != null)
            {
                foreach (KeyValuePair<int, byte[,]> kvp in Global._dic_EEPROM_LUX)
                {
                    progress_max = progress_max + kvp.Value.GetLength(0) + 40;
                }
            }
            if (Global.EEPROM_Flag == 1 && Global._dic_EEPROM != null)
            {
                foreach (KeyValuePair<int, byte[,]> kvp in Global._dic_EEPROM)
                {
                    progress_max = progress_max + kvp.Value.GetLength(0) + 30;
                }
            }
            else if (Global.EEPROM_Flag == 1 && Global._dic_EEPROM_KP != null)
            {
                foreach (KeyValuePair<int, byte[,]> kvp in Global._dic_EEPROM_KP)
                {
                    progress_max = progress_max + kvp.Value.GetLength(0) + 40;
                }
            }

            progBarPlus_FW_Update.Max = progress_max;

            // The prompt text depends on select_method. Any other value skips the prompt, and
            // since OK_flag was just cleared, nothing below runs.
            if (Global.select_method == "")
                Load_UI("FW Update ?", false);
            else if (Global.select_method == "Custom_Update")
                Load_UI("Custom : ?", false);


            // OK_flag was cleared at the top, so the update proceeds only if it is true once
            // Load_UI returns.
            if (Global.OK_flag)
            {
                // Only one routine starts here, and a CB image takes precedence over both the DB
                // image and the EEPROM tables.
                if (Global.FW_CB.BinaryData != null)
                    Upgrade_CB();
                else if (Global.FW_DB.BinaryData != null)
                {
                    // A DB-only run picks Upgrade_DB for one driver and Upgrade_MutiDB for
                    // several; a Driver_Qty of 0 starts nothing.
                    if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty == 1)
                        Upgrade_DB();
                    else if (Global.dictionary_COM[Global.COMportAddress].Driver_Qty > 1)
                        Upgrade_MutiDB();
                }
                else if (Global.EEPROM_Flag == 1 && (Global._dic_EEPROM != null || Global._dic_EEPROM_KP != null || Global._dic_EEPROM_LUX != null))
                {
                    // An EEPROM-only run needs EEPROM_Flag 1 and at least one table set that
                    // survived loading.
                    Upgrade_EEPROM();

                }
            }

        }


    }
}
