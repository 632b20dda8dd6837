/*
 * A Windows service that collects order line items, groups them into orders in an in-memory MainDS
 * dataset, and writes finished orders out per settings folder. OrderDetailCame adds one product
 * row per request under an order header matched by orgid, hisid and dt. A five-second timer then
 * counts each open order's products and marks complete orders 'r'. It hands those orders to each
 * SettingsObj to write out-files and marks the written ones 'd'. The dataset is kept in data.xml
 * beside the executable, with hourly backups and a purge of old 'd' orders on stop. Running with
 * any command-line argument shows the MainReadOn dialog instead of starting the service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Timers;
using System.Windows.Forms;

namespace PPCService
{
    public class PpcSrvNET : ServiceBase
    {
        private System.ComponentModel.Container components;

        /// <summary>
        /// Fires every 1,000,000 ms (about 16.7 minutes); each tick stops the current SrvSocket and
        /// replaces it with a new one.
        /// </summary>
        private System.Timers.Timer listener_renewal;

        /// <summary>
        /// Fires every 5000 ms. Its handler disables the timer for the length of a pass so a slow
        /// pass does not start again while still running.
        /// </summary>
        private System.Timers.Timer totalize_caller;

        /// <summary>
        /// Holds the orders and products tables. A product belongs to an order when its ix equals
        /// the order's ix Guid.
        /// </summary>
        private MainDS data;

        private SrvSocket Listener;

        /// <summary>
        /// Set in the constructor, so it refers to the most recently constructed service instance.
        /// </summary>
        public static PpcSrvNET ServiceBody;

        public List<SettingsObj> SettingsList;

        /// <summary>
        /// Starts at -1, which no DateTime.Hour value (0 to 23) can equal, so the first timer tick
        /// always makes a backup.
        /// </summary>
        private int LastHour = -1;

        private static void Main(string[] args)
        {
            // Any argument at all, whatever its value, selects the dialog path, and the service is
            // not run.
            if (args.Length > 0)
            {
                MainReadOn dialog = new MainReadOn();
                dialog.ShowDialog();
                dialog.Dispose();
                return;
            }
            try
            {
                ServiceBase[] ServicesToRun = new ServiceBase[] { new PpcSrvNET() };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception exc)
            {
                // Run failures are only logged; the process then returns from Main.
                LogTheEvent("EntryPointError:" + exc.Message);
            }
        }

        /// <summary>
        /// Plays a tone of freq hertz for duration milliseconds; used only for the audible alert in
        /// DoOutfilesMake.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "Beep")]
        private static extern bool Beep(int freq, int duration);

        /// <summary>
        /// Creates both timers with their intervals and handlers. System.Timers.Timer starts
        /// disabled, so neither ticks until OnStart sets Enabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.listener_renewal = new System.Timers.Timer();
            this.totalize_caller = new System.Timers.Timer();
            this.data = new MainDS();
            ((System.ComponentModel.ISupportInitialize)(this.listener_renewal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.totalize_caller)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.data)).BeginInit();
            // 
            // listener_renewal
            // 
            this.listener_renewal.Interval = 1000000D;
            this.listener_renewal.Elapsed += new System.Timers.ElapsedEventHandler(this.listener_renewal_Elapsed);
            // 
            // totalize_caller
            // 
            this.totalize_caller.Interval = 5000D;
            this.totalize_caller.Elapsed += new System.Timers.ElapsedEventHandler(this.totalize_caller_Elapsed);
            // 
            // data
            // 
            this.data.DataSetName = "data";
            this.data.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // Service1
            // 
            this.ServiceName = "Pocket PC Sevice NET II";
            ((System.ComponentModel.ISupportInitialize)(this.listener_renewal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.totalize_caller)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.data)).EndInit();

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public PpcSrvNET()
        {
            InitializeComponent();
            ServiceBody = this;
            SettingsList = new List<SettingsObj>();
        }

        protected override void OnStart(string[] args)
        {
            // Settings are read before the timers are enabled, so the first totalize pass already
            // sees every settings folder. SettingsList is cleared first so a restart does not add
            // each folder twice.
            Listener = new SrvSocket();
            SettingsList.Clear();
            ReadSettings();

            this.totalize_caller.Enabled = true;
            this.listener_renewal.Enabled = true;

            string datafile = MyLocation() + @"data.xml";
            // Without data.xml the service starts with empty tables. A read failure is logged and
            // startup still continues.
            if (File.Exists(datafile))
            {
                try
                {
                    data.ReadXml(datafile, XmlReadMode.IgnoreSchema);
                }
                catch (Exception exc)
                {
                    LogTheEvent("ERROR.START:" + exc.Message);
                }
            }
        }

        /// <summary>
        /// Overwrites data.xml with the whole dataset, without schema. The log tag reads
        /// ERROR.STOP.DDS whichever caller triggered the save.
        /// </summary>
        private void DoDataSave()
        {
            string datafile = MyLocation() + @"data.xml";
            try
            {
                data.WriteXml(datafile, XmlWriteMode.IgnoreSchema);
            }
            catch (Exception exc)
            {
                LogTheEvent("ERROR.STOP.DDS:" + exc.Message);
            }
        }

        private void listener_renewal_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Any exception from stopping the old listener is ignored, so a new listener is
                // still created.
                Listener.DoStop();
            }
            catch { }

            Listener = new SrvSocket();
        }

        protected override void OnStop()
        {
            // Old delivered orders are purged first, so neither the backup nor the saved data.xml
            // still contains them.
            DoOldDataDelete();
            DoDataBackup();
            DoDataSave();

            listener_renewal.Enabled = false;
            totalize_caller.Enabled = false;
            try
            {
                Listener.DoStop();
            }
            catch { }


        }

        private void DoDataBackup()
        {
            string backupdir = MyLocation() + @"backups\";
            if (!Directory.Exists(backupdir)) { Directory.CreateDirectory(backupdir); }
            // The name has minute resolution, so two backups within the same minute write to the
            // same file. The yyyy-MM-dd HH.mm pattern sorts alphabetically in time order.
            string backupfile = backupdir + @"backup_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm") + ".xml";
            try
            {
                data.WriteXml(backupfile, XmlWriteMode.IgnoreSchema);
            }
            catch (Exception exc)
            {
                LogTheEvent("ERROR.BACKUP:" + exc.Message);
            }
            try
            {
                List<string> filelist = new List<string>();
                foreach (string path in Directory.GetFiles(MyLocation() + @"backups\", "*.xml"))
                {
                    filelist.Add(path);
                }

                // After sorting, the oldest names come first; removing from the front keeps the
                // 100 newest. For example, with 102 files the two oldest are deleted.
                filelist.Sort();
                while (filelist.Count > 100)
                {
                    string fn = filelist[0];
                    filelist.Remove(fn);
                    File.Delete(fn);
                }
            }
            catch (Exception exc)
            {
                LogTheEvent("ERROR.BACKUP_CLEAR:" + exc.Message);

            }
        }

        /// <summary>
        /// Returns the executable's folder with a trailing backslash, so callers can append
        /// relative names such as data.xml directly.
        /// </summary>
        public static string MyLocation()
        {
            FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
            String dir = fi.Directory.FullName;
            if (dir.Substring(dir.Length - 1) != @"\") { dir = dir + @"\"; }
            return dir;

        }

        public static void LogTheEvent(string sEvent)
        {
            try
            {
                string st = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                // A new log file starts with an "X" line. Every failure here is swallowed, for
                // example when the settings folder does not exist yet, and the event is then lost.
                if (!File.Exists(MyLocation() + @"settings\tcplog.txt")) { File.WriteAllText(MyLocation() + @"settings\tcplog.txt", "X" + Environment.NewLine); }
                File.AppendAllText(MyLocation() + @"settings\tcplog.txt", st + "  " + sEvent + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Same scheme as LogTheEvent, but writes to settings\wrlog.txt.
        /// </summary>
        public static void LogTheInput(string sInput)
        {
            try
            {
                string st = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                if (!File.Exists(MyLocation() + @"settings\wrlog.txt")) { File.WriteAllText(MyLocation() + @"settings\wrlog.txt", "X" + Environment.NewLine); }
                File.AppendAllText(MyLocation() + @"settings\wrlog.txt", st + "  " + sInput + Environment.NewLine);
            }
            catch { }
        }

        private void totalize_caller_Elapsed(object sender, ElapsedEventArgs e)
        {
            totalize_caller.Enabled = false;
            if (LastHour != DateTime.Now.Hour)
            {
                LastHour = DateTime.Now.Hour;
                // Runs the first time a tick sees a new clock hour, which gives roughly one backup
                // per hour while the service runs.
                DoDataBackup();
            }

            try
            {
                DoTotalize();
            }
            catch (Exception exc)
            {
                LogTheEvent("ERROR.Totalize:" + exc.Message);
            }

            bool GotSomethingNew = false;
            try
            {
                // DoTotalize saves by itself when orders become ready. This flag triggers the save
                // only when DoOutfilesMake marked orders 'd'.
                GotSomethingNew = DoOutfilesMake();
            }
            catch (Exception exc)
            {
                LogTheEvent("ERROR.Outf:" + exc.Message);
            }

            totalize_caller.Enabled = true;
            if (GotSomethingNew) { DoDataSave(); }
        }

        /// <summary>
        /// Returns "error;key" for the first missing required key. A gid already stored as a
        /// product's mguid returns welldone without adding anything, so a repeated request stores
        /// its item only once.
        /// </summary>
        public string OrderDetailCame(Dictionary<string, string> request)
        {
            string[] keys = { "orgid", "hisid", "gid", "pc", "qu", "dt", "tt", "rc", "cc", "cd", "dis", "pd" };
            foreach (string key in keys)
            {
                if (!request.ContainsKey(key))
                {
                    return "error;" + key;
                }
            }

            // These keys are optional and default to empty; an empty "so" is stored as sort order 0.
            string[] dkeys = { "dw", "so", "nt" };
            foreach (string dk in dkeys)
            {
                if (!request.ContainsKey(dk)) { request.Add(dk, ""); }
            }

            foreach (MainDS.productsRow row in data.products.Rows)
            {
                if (row.mguid == request["gid"])
                {
                    return "welldone=" + request["gid"];
                }
            }


            try
            {
                MainDS.ordersRow order = null;
                foreach (MainDS.ordersRow row in data.orders.Rows)
                {
                    // The first item for an orgid/hisid/dt combination creates the order header.
                    // Later items reuse that header, and their own tt, rc, cc, cd and dw values
                    // are ignored.
                    if (row.orgid == request["orgid"] && row.uid == request["hisid"] && row.datestamp == request["dt"])
                    {
                        order = row;
                        break;
                    }
                }

                if (order == null)
                {
                    order = data.orders.NewordersRow();
                    order.ix = Guid.NewGuid();
                    order.orgid = request["orgid"];
                    order.uid = request["hisid"];
                    order.datestamp = request["dt"];
                    order.extra = request["dw"];
                    order.total = AnyStrToDecimal(request["tt"]);
                    // A non-numeric rc throws here before the header is added; the request is
                    // logged and answered with "error".
                    order.records_count = Convert.ToInt32(request["rc"]);
                    // records_now stays 0 until DoTotalize counts the order's products. The empty
                    // status marks the order as open for DoTotalize.
                    order.records_now = 0;
                    order.client_code = request["cc"];
                    order.client_discount = AnyStrToDecimal(request["cd"]);
                    order.status = "";
                    data.orders.Rows.Add(order);
                }


                MainDS.productsRow product = data.products.NewproductsRow();
                product.mguid = request["gid"];
                product.ix = order.ix;
                product.pix = Guid.NewGuid();
                product.product_code = request["pc"];
                product.product_quantity = AnyStrToDecimal(request["qu"]);
                product.temp_discount = AnyStrToDecimal(request["dis"]);
                product.product_discount = AnyStrToDecimal(request["pd"]);
                // An "so" that is present but not an integer throws here. In that case the order
                // header has already been added but the product has not.
                product.sortorder = request["so"] == "" ? 0 : Convert.ToInt32(request["so"]);
                product.notes = request["nt"];
                data.products.Rows.Add(product);
            }
            catch (Exception exc)
            {
                LogTheEvent("ERROR.IN:" + exc.Message);
                return "error";
            }

            return "welldone=" + request["gid"];
        }

        /// <summary>
        /// Counts the products of every open order first, then updates each order from those
        /// counts. For example, with records_count 3: after two items records_now is 2 and the
        /// order stays open; the third item brings it to 3, and status becomes 'r'.
        /// </summary>
        public void DoTotalize()
        {
            bool GotData = false;
            Dictionary<MainDS.ordersRow, int> ToFix = new Dictionary<MainDS.ordersRow, int>();
            foreach (DataRow r in data.orders.Select("status='' or status is null"))
            {
                MainDS.ordersRow ordr = (MainDS.ordersRow)r;
                DataRow[] ddr = data.products.Select("ix='" + ordr.ix.ToString() + "'");
                ToFix.Add(ordr, ddr.Length);
            }
            foreach (MainDS.ordersRow ordr in ToFix.Keys)
            {
                ordr.records_now = ToFix[ordr];
                // The test uses <=, so an order that has received more items than rc announced is
                // also marked ready.
                if (ordr.records_count <= ordr.records_now)
                {
                    ordr.status = "r";
                    GotData = true;
                }
            }

            if (GotData) { DoDataSave(); }
        }

        /// <summary>
        /// Both '.' and ',' are replaced by the current culture's decimal separator. With separator
        /// '.', "12,5" becomes 12.5. But "1,234.5" becomes "1.234.5", fails to convert, and yields
        /// 0, as any unparsable text does.
        /// </summary>
        private decimal AnyStrToDecimal(string relatedstring)
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            string sep = ci.NumberFormat.NumberDecimalSeparator;
            relatedstring = relatedstring.Replace(".", sep).Replace(",", sep).Trim();
            try
            {
                return Convert.ToDecimal(relatedstring);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Each subfolder of settings\ that contains settings.ini becomes a SettingsObj named after
        /// the folder. Folders without that file are ignored.
        /// </summary>
        private void ReadSettings()
        {
            string settingsdir = MyLocation() + @"settings\";
            if (!Directory.Exists(settingsdir))
            {
                Directory.CreateDirectory(settingsdir);
            }
            DirectoryInfo settingsdirinfo = new DirectoryInfo(settingsdir);
            foreach (DirectoryInfo folder in settingsdirinfo.GetDirectories())
            {
                string sfol = folder.FullName;
                if (sfol.Substring(sfol.Length - 1) != @"\") { sfol = sfol + @"\"; }
                if (File.Exists(sfol+@"settings.ini"))
                {
                    SettingsObj setting = new SettingsObj(folder.Name, sfol);
                    SettingsList.Add(setting);
                }
            }
        }

        /// <summary>
        /// Returns true when at least one order was handed over successfully and has been marked
        /// 'd'.
        /// </summary>
        private bool DoOutfilesMake()
        {
            List<MainDS.ordersRow> ToDelete = new List<MainDS.ordersRow>();

            foreach (SettingsObj setting in SettingsList)
            {
                // Only a setting whose OutFileStillThere returns false receives ready orders in
                // this pass.
                if (!setting.OutFileStillThere())
                {
                    try
                    {
                        Dictionary<MainDS.ordersRow, List<MainDS.productsRow>> ReadyOrders = new Dictionary<MainDS.ordersRow, List<MainDS.productsRow>>();
                        // The setting name is lowercased here, but MainDS compares strings without
                        // regard to case, so an order with orgid SHOP1 is picked up for setting shop1.
                        foreach (DataRow r0 in data.orders.Select("orgid='" + setting.Name.ToLower() + "' and status='r'"))
                        {
                            MainDS.ordersRow ordr = (MainDS.ordersRow)r0;
                            List<MainDS.productsRow> Products = new List<MainDS.productsRow>();
                            // Products are passed in ascending sortorder; items sent without "so"
                            // are stored as 0 and come first.
                            DataRow[] ProductRows = data.products.Select("ix='" + ordr.ix.ToString() + "'", "sortorder");
                            foreach (DataRow r in ProductRows)
                            {
                                Products.Add((MainDS.productsRow)r);
                            }
                            ReadyOrders.Add(ordr, Products);
                            // ReadyOrders keeps growing across this loop, so each MakeOutFile call gets
                            // every ready order collected so far for this setting, not just the
                            // current one. An order is queued for status 'd' only when the call
                            // that added it returns true.
                            if (setting.MakeOutFile(ReadyOrders)) { ToDelete.Add(ordr); }
                        }
                    }
                    catch (Exception exc)
                    {
                        // The error skips the rest of this setting's orders only. Orders already
                        // queued in ToDelete before the exception are still marked 'd'.
                        LogTheEvent("ERROR.OUTFILE (" + setting.Name + "):" + exc.Message);
                    }

                }
                else
                {
                    // The out file is still waiting: this setting is skipped (with a beep when
                    // beeping is on) and the pass goes on with the next setting.
                    if (!Listener.DoBeep)
                    {
                        continue;
                    }
                    // Alert pattern: low, high, low tone, about 1.1 seconds in total, repeated on
                    // every pass while a file is still waiting.
                    Beep(1000, 300);
                    Beep(7000, 500);
                    Beep(1000, 300);
                }
            }

            // Statuses are changed only after every setting has been handled. Those orders leave
            // the 'r' selection from the next pass on.
            foreach (MainDS.ordersRow del in ToDelete)
            { 
                del.status="d";
            }
            return ToDelete.Count > 0;
        }


        /// <summary>
        /// Removes each 'd' order whose datestamp is more than 14 days old, together with all of
        /// its products.
        /// </summary>
        private void DoOldDataDelete()
        {
            List<MainDS.ordersRow> ToPurge = new List<MainDS.ordersRow>();

            try
            {
                foreach (DataRow r0 in data.orders.Select("status='d'"))
                {
                    MainDS.ordersRow ord = (MainDS.ordersRow)r0;
                    // The datestamp must have the form dd.MM.yyyy_HH.mm.ss. If any 'd' order fails
                    // to parse, the exception ends the collecting loop, and the purge loop never
                    // runs, so nothing is removed that time.
                    DateTime order_created = DateTime.ParseExact(ord.datestamp, "dd.MM.yyyy_HH.mm.ss", CultureInfo.CurrentCulture);
                    if (order_created.AddDays(14) < DateTime.Now)
                    {
                        ToPurge.Add(ord);
                    }
                }

                foreach (MainDS.ordersRow ord in ToPurge)
                {
                    List<MainDS.productsRow> ProductsToRemove = new List<MainDS.productsRow>();
                    foreach (DataRow r0 in data.products.Select("ix = '" + ord.ix.ToString() + "'"))
                    {
                        MainDS.productsRow prod = (MainDS.productsRow)r0;
                        ProductsToRemove.Add(prod);
                    }
                    foreach (MainDS.productsRow product in ProductsToRemove)
                    {
                        // Products go first, then their order, so no product is left with an ix
                        // that no order has.
                        data.products.Rows.Remove(product);
                    }
                    ProductsToRemove.Clear();
                    data.orders.Rows.Remove(ord);
                }
            }
            catch (Exception exc)
            {
                LogTheEvent("ERROR.CLEAR_OLD " + exc.Message);
            }
        }
    }
}
