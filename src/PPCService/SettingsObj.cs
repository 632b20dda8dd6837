using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PPCService
{
    public class SettingsObj
    {
        public string Name;
        public string RootFolder;
        public string OutFile;

        public SettingsObj(string name, string root_dir)
        {
            Name = name;
            RootFolder = root_dir;
            if (RootFolder.Substring(RootFolder.Length - 1) != "\\") 
                RootFolder += "\\";
            read();
        }

        public bool OutFileStillThere() { 
            if (OutFile == "" || OutFile == null)
                return true;
            return File.Exists(OutFile);
        }

        private void read()
        {
            string el = File.ReadAllText(RootFolder + "settings.ini").ToLower();
            string[] lines_1 = el.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            string[] lines_2;
            foreach (string l in lines_1)
            {
                if (l.Contains("="))
                {
                    lines_2 = l.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines_2.Length == 2)
                    { 
                        if (lines_2[0].Trim() == "out file")
                        { 
                            OutFile = lines_2[1].Trim();
                        }
                    }
                }
            }
        }
        public bool MakeOutFile(Dictionary<MainDS.ordersRow, List<MainDS.productsRow>> list)
        {
            if (File.Exists(OutFile))
                return false;
            try
            {
                string stuff = "";
                string stuff_2;
                string stuff_3;
                string stuff_4;
                foreach (MainDS.ordersRow or in list.Keys)
                {
                    stuff_2 = "";
                    try
                    {
                        stuff_2 = or.datestamp;
                        if (stuff_2.Length > 10)
                            stuff_2 = stuff_2.Substring(11, 2) + ":" + stuff_2.Substring(14, 2);
                    }
                    catch { }
                    stuff_3 = or.extra == null ? "" : or.extra;
                    if (stuff_3 == "$")
                        stuff_3 = "";
                    stuff = stuff + "-,K," + or.client_code.Replace("$", ",") + "," +
                        or.client_discount.ToString("F3").Replace(",", ".").Replace(".000", "") + "," +
                        or.uid + "," + stuff_3 + "," + stuff_2 +Environment.NewLine;
                    foreach (MainDS.productsRow orp in list[or])
                    {
                        stuff_4 = orp.notes == null ? "" : orp.notes.Trim();
                        if(stuff_4!="")
                            stuff_4 = "," + stuff_4;
                        stuff = stuff + "-,B," +
                            orp.product_code + "," +
                            orp.product_quantity.ToString("F3").Replace(",",".").Replace(".000", "") + "," +
                            orp.temp_discount.ToString("F3").Replace(",", ".").Replace(".000", "") + "," +
                            stuff_4 + Environment.NewLine;
                    }
                }
                File.WriteAllText(OutFile, stuff);
                return true;
            }
            catch {
                File.Delete(OutFile);
                return false;
            }
        }
    }
}
