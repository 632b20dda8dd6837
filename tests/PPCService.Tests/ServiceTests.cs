/*
 * Runs the service in-process and checks its behaviour through HTTP requests on Service.Port and
 * through the files it writes. Each test starts from a cleaned folder and, where it needs one,
 * writes data.xml or settings before it starts the service. The checks cover how order lines are
 * stored, how orders become ready and are written to out files, backups and purging on stop, the
 * agent working file, and the renewal of the listener. Work the service does after answering is
 * awaited with WaitFor instead of being read at once.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using Xunit;

namespace PPCService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a cleaned folder.
        /// </summary>
        public ServiceTests()
        {
            Service.Clean();
        }

        [Fact]
        public void OrderLinesAreStoredUnderTheirOrderOnce()
        {
            using (Service service = new Service())
            {
                // rc=3 sets the order's expected line count. so and nt give the line its sortorder
                // and notes.
                Assert.Equal("welldone=g1", Service.SendLine("shop1", "g1", 3, "&so=2&nt=note"));
                Assert.Equal("welldone=g2", Service.SendLine("shop1", "g2", 3, ""));
                // A request without pc is answered "error;pc", and no line is stored for g3.
                Assert.Equal("error;pc", Service.Get("order_detail.to?orgid=shop1&hisid=a1&gid=g3"));
                // Sending g1 again is still answered "welldone=g1", but it adds no second line.
                Assert.Equal("welldone=g1", Service.SendLine("shop1", "g1", 3, "&so=2"));

                // Lines with the same orgid, hisid and dt form one order, which holds both lines
                // under its ix.
                MainDS.ordersRow order = service.Orders.Single();
                Assert.Equal(3, order.records_count);
                Assert.Equal(12.5m, order.total);
                MainDS.productsRow[] lines = service.Lines;
                Assert.Equal(new[] { "g1", "g2" }, lines.Select(l => l.mguid));
                Assert.All(lines, l => Assert.Equal(order.ix, l.ix));
                // The query sends dis=0,5 with a comma, and it is stored as 0.5.
                Assert.Equal(0.5m, lines[0].temp_discount);
                // A line sent without so gets sortorder 0.
                Assert.Equal(new[] { 2, 0 }, lines.Select(l => l.sortorder));
                Assert.Equal("note", lines[0].notes);
            }
        }

        [Fact]
        public void StoredDataIsLoadedAtStart()
        {
            using (Service service = new Service())
                Service.SendLine("shop1", "g1", 2, "");
            // The first run's stop saved the line. At start the second run loads it, and a new
            // line of the same order joins that order instead of adding another.
            using (Service service = new Service())
            {
                Assert.Equal("g1", service.Lines.Single().mguid);
                Service.SendLine("shop1", "g2", 2, "");
                Assert.Single(service.Orders);
            }
        }

        [Fact]
        public void OrderBecomesReadyWhenItsLinesReachRc()
        {
            using (Service service = new Service())
            {
                Service.SendLine("shop1", "g1", 2, "");
                MainDS.ordersRow order = service.Orders.Single();
                // records_now is updated after the answer, hence the wait. Status stays "" while 1
                // of 2 lines has arrived.
                Service.WaitFor(() => order.records_now == 1);
                Assert.Equal("", order.status);

                Service.SendLine("shop1", "g2", 2, "");
                // The second of two lines makes the order "r", and data.xml is later saved with
                // that status.
                Service.WaitFor(() => order.status == "r");
                Service.WaitFor(() => File.Exists(Service.PathOf("data.xml")) && File.ReadAllText(Service.PathOf("data.xml")).Contains("<status>r</status>"));
            }
        }

        [Fact]
        public void ReadyOrdersGoIntoOutFilesOnceAndAWaitingOutFileHoldsNoOtherSetting()
        {
            // shop2's out file already exists, which stands for a file that has not been taken
            // yet.
            string out1 = Service.AddSetting("shop1");
            string out2 = Service.AddSetting("shop2");
            string out3 = Service.AddSetting("shop3");
            File.WriteAllText(out2, "not taken yet");
            using (Service service = new Service())
            {
                // The settings in name order: the waiting out file of shop2 stands between the others.
                service.Body.SettingsList.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                Service.SendLine("shop1", "g1", 2, "&so=2");
                Service.SendLine("shop1", "g2", 2, "&so=1&nt=n2");
                Service.SendLine("shop2", "g3", 1, "");
                // The orgid is sent in upper case and still reaches the shop3 setting.
                Service.SendLine("SHOP3", "g4", 1, "");

                // shop1 and shop3 are written and become "d". shop2 stays "r" because its out file
                // is still waiting.
                Service.WaitFor(() => service.Orders.Count(o => o.status == "d") == 2);
                Assert.Equal("r", service.Orders.Single(o => o.orgid == "shop2").status);
                // The B lines follow sortorder: so=1 (g2) before so=2 (g1). The discount 0,5 is
                // written as 0.500, and a line without notes ends at the comma.
                Assert.Equal(new[] { "-,K,C1,0,a1,,10:00", "-,B,Pg2,2,0.500,,n2", "-,B,Pg1,2,0.500," }, File.ReadAllLines(out1));
                Assert.Equal("-,K,C1,0,a1,,10:00", File.ReadAllLines(out3)[0]);
                Assert.Equal("not taken yet", File.ReadAllText(out2));
                Assert.DoesNotContain("ERROR", Service.Log());

                // Once taken, an out file that was written is not written again.
                File.Delete(out1);
                // Six seconds without the file being written again shows that a delivered order is
                // not written twice.
                DateTime after = DateTime.Now.AddSeconds(6);
                Service.WaitFor(() => DateTime.Now > after);
                Assert.False(File.Exists(out1));
            }
        }

        [Fact]
        public void ASettingWithSpacesAroundItsEqualsSignTakesAnOrderWithALineWithoutNotes()
        {
            string outfile = Path.Combine(Service.OutDir, "shop1.out");
            Directory.CreateDirectory(Service.PathOf("settings/shop1"));
            // The key is lower case, with spaces around "=" and no [main] section.
            File.WriteAllText(Service.PathOf("settings/shop1/settings.ini"), "out file = " + outfile + Environment.NewLine);
            MainDS data = new MainDS();
            // Status "r" makes the order ready as soon as the service starts.
            AddOrder(data, "a1", DateTime.Now, "r");
            // Notes cleared in the dialog's grid are saved as no value.
            data.products.Rows[0]["notes"] = DBNull.Value;
            // IgnoreSchema writes the rows without an inline schema.
            data.WriteXml(Service.PathOf("data.xml"), XmlWriteMode.IgnoreSchema);

            using (Service service = new Service())
                Service.WaitFor(() => File.Exists(outfile));
            // The second line is the order's single product line, and its missing notes give
            // nothing after the last comma.
            Assert.Equal("-,B,P1,1,0,", File.ReadAllLines(outfile)[1]);
        }

        [Fact]
        public void BeepingOnAWaitingOutFileStopsNoOtherSetting()
        {
            File.WriteAllText(Service.PathOf("settings/dobeep.txt"), "1");
            string out1 = Service.AddSetting("shop1");
            File.WriteAllText(Service.AddSetting("shop2"), "not taken yet");
            using (Service service = new Service())
            {
                // The reverse name order puts shop2, whose out file is waiting, before shop1.
                service.Body.SettingsList.Sort((a, b) => string.CompareOrdinal(b.Name, a.Name));
                Service.SendLine("shop1", "g1", 1, "");
                MainDS.ordersRow order = service.Orders.Single();
                Service.WaitFor(() => order.status == "d");
                Assert.True(File.Exists(out1));
                Assert.DoesNotContain("ERROR", Service.Log());
            }
        }

        [Fact]
        public void BackupIsWrittenAndTheNewestHundredKept()
        {
            // Names 00.00 to 00.104 give 105 old backups. Adding the new one makes 106, and
            // keeping 100 leaves 00.06 as the first name in sorted order.
            for (int i = 0; i < 105; i++)
                File.WriteAllText(Service.PathOf("backups/backup_2000-01-01 00." + i.ToString("00") + ".xml"), "<data />");
            using (Service service = new Service())
            {
                // The new backup's name starts with the current date and hour.
                string name = "backup_" + DateTime.Now.ToString("yyyy-MM-dd HH") + ".";
                Service.WaitFor(() => Directory.GetFiles(Service.PathOf("backups")).Any(f => f.Contains(name)));
            }
            string[] files = Directory.GetFiles(Service.PathOf("backups")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(100, files.Length);
            Assert.Equal("backup_2000-01-01 00.06.xml", files[0]);
        }

        [Fact]
        public void StopPurgesOldDeliveredOrdersThenBacksUpAndSaves()
        {
            MainDS data = new MainDS();
            // Delivered and 15 days old is purged. Delivered and 13 days old is kept, and so is a
            // ready order 30 days old.
            AddOrder(data, "old", DateTime.Now.AddDays(-15), "d");
            AddOrder(data, "new", DateTime.Now.AddDays(-13), "d");
            AddOrder(data, "open", DateTime.Now.AddDays(-30), "r");
            data.WriteXml(Service.PathOf("data.xml"), XmlWriteMode.IgnoreSchema);

            // A start and a stop with no requests in between are enough for the purge, the backup
            // and the save.
            new Service().Dispose();

            string saved = File.ReadAllText(Service.PathOf("data.xml"));
            // The old order's line "old-line" is gone as well, so lines go with their order.
            Assert.DoesNotContain("old", saved);
            Assert.Contains("<uid>new</uid>", saved);
            Assert.Contains("<mguid>new-line</mguid>", saved);
            Assert.Contains("<uid>open</uid>", saved);
            string backup = Directory.GetFiles(Service.PathOf("backups")).Single();
            // The backup equals the saved file, so it is written after the purge.
            Assert.Equal(saved, File.ReadAllText(backup));
        }

        private static void AddOrder(MainDS data, string uid, DateTime dt, string status)
        {
            // Every column is set, so the typed getters never meet DBNull, and the line is tied to
            // the order through ix.
            MainDS.ordersRow order = data.orders.NewordersRow();
            order.ix = Guid.NewGuid();
            order.orgid = "shop1";
            order.uid = uid;
            order.datestamp = dt.ToString("dd.MM.yyyy_HH.mm.ss");
            order.total = 1;
            order.records_count = 1;
            order.records_now = 1;
            order.client_code = "C1";
            order.client_discount = 0;
            order.status = status;
            data.orders.Rows.Add(order);
            MainDS.productsRow line = data.products.NewproductsRow();
            line.mguid = uid + "-line";
            line.ix = order.ix;
            line.pix = Guid.NewGuid();
            line.product_code = "P1";
            line.product_quantity = 1;
            line.temp_discount = 0;
            line.product_discount = 0;
            line.sortorder = 0;
            line.notes = "";
            data.products.Rows.Add(line);
        }

        [Fact]
        public void AgentWorkingFileComesFromPsrconfAndIsDeleted()
        {
            using (Service service = new Service())
            {
                // The service runs psrconf with hisid as the agent and answers with the file's
                // text. The file must then be gone from tmp.
                string file = Service.Get("agent_getworkingfile.to?hisid=agent7&orgid=shop1");
                Assert.Contains("agent=agent7", file);
                Assert.Contains("orgid=shop1", file);
                Assert.Empty(Directory.GetFiles(Service.PathOf("tmp")));
            }
        }

        [Fact]
        public void ADeviceThatHasNotSentItsRequestYetHoldsUpNoOther()
        {
            // This connection is opened first but sends nothing until a line on another connection
            // has been answered.
            using (Service service = new Service())
            using (TcpClient slow = new TcpClient("127.0.0.1", Service.Port))
            {
                Assert.Equal("welldone=g1", Service.SendLine("shop1", "g1", 2, ""));
                // A raw HTTP/1.0 request is used. ReadToEnd returns because the listener closes
                // the connection after answering, and EndsWith skips the headers.
                byte[] request = Encoding.ASCII.GetBytes("GET /" + Service.LineQuery("shop1", "g2", 2, "") + " HTTP/1.0\r\n\r\n");
                slow.GetStream().Write(request, 0, request.Length);
                Assert.EndsWith("welldone=g2", new StreamReader(slow.GetStream()).ReadToEnd());
            }
        }

        [Fact]
        public void RenewedListenerStillTakesOrderLines()
        {
            using (Service service = new Service())
            {
                // listener_renewal is a System.Timers.Timer. A 300 ms interval forces a renewal,
                // which shows up as a new Listener object.
                Timer renewal = (Timer)service.Field("listener_renewal");
                Assert.True(renewal.Enabled);
                object listener = service.Field("Listener");
                renewal.Interval = 300;
                Service.WaitFor(() => service.Field("Listener") != listener);
                // A long interval keeps another renewal from happening during the request that
                // follows.
                renewal.Interval = 1000000;
                Assert.Equal("welldone=g1", Service.SendLine("shop1", "g1", 2, ""));
                Assert.DoesNotContain("ERROR", Service.Log());
            }
        }

        [Fact]
        public void InstallutilFindsProjectInstaller()
        {
            // installutil runs under mono in the program folder. It must exit with 0 and mention
            // OnAfterInstall in its output.
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe PPCService.exe");
            start.WorkingDirectory = Service.Dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (System.Diagnostics.Process installutil = System.Diagnostics.Process.Start(start))
            {
                string output = installutil.StandardOutput.ReadToEnd();
                installutil.WaitForExit();
                Assert.Equal(0, installutil.ExitCode);
                Assert.Contains("OnAfterInstall", output);
            }
        }
    }
}
