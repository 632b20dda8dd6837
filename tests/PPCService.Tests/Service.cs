using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using PPCService;
using Xunit;

namespace PPCService.Tests
{
    /// <summary>
    /// The program's folder (MyLocation), laid anew for each test, and the service started in it
    /// as its host starts it: OnStart, then OnStop on Dispose.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public const int Port = 18599;
        public static readonly string Dir = PpcSrvNET.MyLocation().TrimEnd('\\');
        // settings.ini is read in lower case, so out files go to a folder whose path is lower case.
        public static readonly string OutDir = Path.Combine(Path.GetTempPath(), "ppcservice-out");
        public readonly PpcSrvNET Body;

        public static string PathOf(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>Empties the folder of the service's files and writes settings/port.txt.</summary>
        public static void Clean()
        {
            foreach (string dir in new[] { PathOf("backups"), PathOf("settings"), PathOf("tmp"), OutDir })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(OutDir);
            File.Delete(PathOf("data.xml"));
            Directory.CreateDirectory(PathOf("settings"));
            Directory.CreateDirectory(PathOf("backups"));
            File.WriteAllText(PathOf("settings/port.txt"), Port.ToString());
        }

        /// <summary>A setting folder settings/NAME whose out file is NAME.out in OutDir.</summary>
        public static string AddSetting(string name)
        {
            Directory.CreateDirectory(PathOf("settings/" + name));
            string outfile = Path.Combine(OutDir, name + ".out");
            File.WriteAllText(PathOf("settings/" + name + "/settings.ini"), "[main]" + Environment.NewLine + "Out File=" + outfile + Environment.NewLine);
            return outfile;
        }

        public Service()
        {
            Body = new PpcSrvNET();
            Call("OnStart", new object[] { new string[0] });
        }

        public MainDS Data
        {
            get { return (MainDS)Field("data"); }
        }

        public MainDS.ordersRow[] Orders
        {
            get { return Data.orders.Rows.Cast<MainDS.ordersRow>().ToArray(); }
        }

        public MainDS.productsRow[] Lines
        {
            get { return Data.products.Rows.Cast<MainDS.productsRow>().ToArray(); }
        }

        public object Field(string name)
        {
            return typeof(PpcSrvNET).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Body);
        }

        public void Dispose()
        {
            Call("OnStop", new object[0]);
        }

        private void Call(string method, object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Body, args);
        }

        /// <summary>A request on a connection of its own, as the listener closes each one after its answer.</summary>
        public static string Get(string query)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/" + query);
            request.KeepAlive = false;
            request.Timeout = 10000;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>An order line of order ORGID+a1+dt 01.01.2026_10.00.00 with RC lines; extra adds keys.</summary>
        public static string LineQuery(string orgid, string gid, int rc, string extra)
        {
            return "order_detail.to?orgid=" + orgid + "&hisid=a1&gid=" + gid + "&pc=P" + gid + "&qu=2&dt=01.01.2026_10.00.00" +
                "&tt=12.5&rc=" + rc + "&cc=C1&cd=0&dis=0,5&pd=0" + extra;
        }

        public static string SendLine(string orgid, string gid, int rc, string extra)
        {
            return Get(LineQuery(orgid, gid, rc, extra));
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            bool met;
            while (!(met = condition()) && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(200);
            Assert.True(met, "timed out");
        }

        public static string Log()
        {
            string log = PathOf("settings/tcplog.txt");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }
    }
}
