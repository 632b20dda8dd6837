/*
 * Reads the "out file" setting from settings.ini in a given folder and writes orders with their
 * product rows to that file as comma-separated lines. The constructor reads the setting at once,
 * so a missing settings.ini throws from the constructor. MakeOutFile refuses to write while the
 * output file already exists, and OutFileStillThere lets a caller check that first.
 */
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
            // Ensures a trailing backslash, e.g. "C:\data" becomes "C:\data\"; an empty root_dir
            // makes Substring throw.
            if (RootFolder.Substring(RootFolder.Length - 1) != "\\") 
                RootFolder += "\\";
            read();
        }

        public bool OutFileStillThere() { 
            // With no out file configured, the file counts as still there.
            if (OutFile == "" || OutFile == null)
                return true;
            return File.Exists(OutFile);
        }

        private void read()
        {
            // The whole file is lowercased, so both the key and the path value come out in lower
            // case.
            string ini = File.ReadAllText(RootFolder + "settings.ini").ToLower();
            string[] lines = ini.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            string[] key_value;
            foreach (string l in lines)
            {
                if (l.Contains("="))
                {
                    // Only lines splitting into exactly two parts count: "a=b=c" and "out file="
                    // are ignored, and a later matching line overwrites an earlier one.
                    key_value = l.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (key_value.Length == 2)
                    { 
                        if (key_value[0].Trim() == "out file")
                        { 
                            OutFile = key_value[1].Trim();
                        }
                    }
                }
            }
        }
        public bool MakeOutFile(Dictionary<MainDS.ordersRow, List<MainDS.productsRow>> list)
        {
            // Returns false without writing while the file exists.
            if (File.Exists(OutFile))
                return false;
            try
            {
                string content = "";
                string time;
                string extra;
                string notes;
                foreach (MainDS.ordersRow or in list.Keys)
                {
                    time = "";
                    try
                    {
                        time = or.datestamp;
                        // A value shaped yyyy-MM-ddTHH:mm:ss gives "HH:mm"; with length 11 to 15
                        // Substring throws and time keeps the full datestamp.
                        if (time.Length > 10)
                            time = time.Substring(11, 2) + ":" + time.Substring(14, 2);
                    }
                    catch { }
                    extra = or.extra == null ? "" : or.extra;
                    if (extra == "$")
                        extra = "";
                    // One "K" line per order: "$" in client_code becomes a comma, and the discount
                    // is printed with three decimals and a dot, with ".000" dropped, so 5 gives
                    // "5" and 2.5 gives "2.500".
                    content = content + "-,K," + or.client_code.Replace("$", ",") + "," +
                        or.client_discount.ToString("F3").Replace(",", ".").Replace(".000", "") + "," +
                        or.uid + "," + extra + "," + time +Environment.NewLine;
                    foreach (MainDS.productsRow orp in list[or])
                    {
                        // A "B" line per product, with notes appended after a comma only when
                        // non-empty.
                        notes = orp.notes == null ? "" : orp.notes.Trim();
                        if(notes!="")
                            notes = "," + notes;
                        content = content + "-,B," +
                            orp.product_code + "," +
                            orp.product_quantity.ToString("F3").Replace(",",".").Replace(".000", "") + "," +
                            orp.temp_discount.ToString("F3").Replace(",", ".").Replace(".000", "") + "," +
                            notes + Environment.NewLine;
                    }
                }
                File.WriteAllText(OutFile, content);
                return true;
            }
            catch {
                // Any failure deletes the output file, so no partial file remains, and returns
                // false.
                File.Delete(OutFile);
                return false;
            }
        }
    }
}
