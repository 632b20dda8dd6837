/*
 * Drives the MainReadOn form in-process on data written by two real runs of the service. The
 * constructor leaves data.xml with the orders of shop1 and shop2, plus an old backup holding
 * shop1's order alone. The helpers open the form, find controls anywhere in it by name and read a
 * grid column as strings. Each test then clicks buttons and checks the grids or the files.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PPCService.Tests
{
    /// <summary>
    /// The dialog (PPCService.exe with an argument) under a display, with stubs/ first on PATH
    /// for its `net` commands, which act on the service in the tests' program folder.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// A fixed name ending in "00.00.xml" lets SelectOldBackup pick this file out of the backup
        /// list.
        /// </summary>
        private readonly string oldBackup = Service.PathOf("backups/backup_2000-01-01 00.00.xml");

        /// <summary>data.xml with the orders of shop1 and shop2; an older backup with shop1's alone.</summary>
        public DialogTests()
        {
            // The stubs folder lies five levels above the program folder.
            string stubs = Path.GetFullPath(Path.Combine(Service.Dir, "../../../../../stubs"));
            // The constructor runs for every test in one process, so the folder is put on PATH
            // only if it is not already first. ":" is the Unix PATH separator.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("PPCSERVICE_DIR", Service.Dir);

            // The first run writes shop1's line. Its stop writes exactly one backup, which Single
            // requires, and the file is then renamed. The second run starts from shop1's saved
            // data and adds shop2, so its backup and data.xml hold both orders.
            Service.Clean();
            using (new Service())
                Service.SendLine("shop1", "g1", 1, "");
            File.Move(Directory.GetFiles(Service.PathOf("backups")).Single(), oldBackup);
            using (new Service())
                Service.SendLine("shop2", "g2", 1, "");
        }

        private static MainReadOn Open()
        {
            // Show followed by DoEvents lets the form's load and binding work finish before a test
            // reads any grid.
            MainReadOn form = new MainReadOn();
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // With searchAllChildren set, Find also reaches controls inside tab pages. Single
            // fails unless exactly one control has the name.
            return (T)form.Controls.Find(name, true).Single();
        }

        private static string[] Column(Form form, string grid, string column)
        {
            // Convert.ToString turns both null and DBNull into "", so empty cells compare as empty
            // strings.
            return Find<DataGridView>(form, grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray();
        }

        private static ListBox ShowBackups(Form form)
        {
            // Tab 1 holds the backup list. DoEvents lets the tab change take effect before the
            // list is read.
            Find<TabControl>(form, "tabControl1").SelectedIndex = 1;
            Application.DoEvents();
            return Find<ListBox>(form, "listBox1");
        }

        private static void SelectOldBackup(Form form)
        {
            ListBox list = ShowBackups(form);
            list.SelectedItem = list.Items.Cast<object>().Single(i => i.ToString().EndsWith("00.00.xml"));
        }

        [Fact]
        public void DataTabShowsOrdersAndTheLinesOfTheSelectedOne()
        {
            using (MainReadOn form = Open())
            {
                DataGridView orders = Find<DataGridView>(form, "gridOrders");
                // The first order is current when the form opens, so the lines grid shows only its
                // line, g1.
                Assert.Equal(new[] { "shop1", "shop2" }, Column(form, "gridOrders", "orgid"));
                Assert.Equal(new[] { "g1" }, Column(form, "gridProducts", "mguid"));
                // Moving the current cell to the second order must switch the lines grid to g2.
                orders.CurrentCell = orders.Rows[1].Cells["orgid"];
                Application.DoEvents();
                Assert.Equal(new[] { "g2" }, Column(form, "gridProducts", "mguid"));
                Assert.True(orders.Columns["ix"].ReadOnly);
                Assert.False(orders.Columns["client_code"].ReadOnly);
            }
        }

        [Fact]
        public void OpenBackupShowsTheSelectedBackup()
        {
            using (MainReadOn form = Open())
            {
                // btget loads the chosen backup into the grids, and that backup holds shop1's
                // order alone.
                SelectOldBackup(form);
                Find<Button>(form, "btget").PerformClick();
                Assert.Equal(new[] { "shop1" }, Column(form, "gridOrders", "orgid"));
            }
        }

        [Fact]
        public void OpenAndRestoreWithNoBackupSelectedChangeNothing()
        {
            // data.xml is read before the form opens so it can be compared after the form is
            // disposed.
            string data = File.ReadAllText(Service.PathOf("data.xml"));
            using (MainReadOn form = Open())
            {
                // SelectedIndex -1 clears the selection, so both buttons act with no backup
                // chosen.
                ShowBackups(form).SelectedIndex = -1;
                Find<Button>(form, "btget").PerformClick();
                Find<Button>(form, "btrestore").PerformClick();
                Assert.Equal(new[] { "shop1", "shop2" }, Column(form, "gridOrders", "orgid"));
            }
            Assert.Equal(data, File.ReadAllText(Service.PathOf("data.xml")));
        }

        [Fact]
        public void RestoreBackupCopiesItOverTheData()
        {
            using (MainReadOn form = Open())
            {
                SelectOldBackup(form);
                Find<Button>(form, "btrestore").PerformClick();
                // The restore copies the backup's text exactly and reloads the grid from it.
                Assert.Equal(File.ReadAllText(oldBackup), File.ReadAllText(Service.PathOf("data.xml")));
                Assert.Equal(new[] { "shop1" }, Column(form, "gridOrders", "orgid"));
            }
        }

        [Fact]
        public void SaveChangesWritesTheEditedData()
        {
            using (MainReadOn form = Open())
            {
                DataGridView orders = Find<DataGridView>(form, "gridOrders");
                orders.Rows[0].Cells["client_code"].Value = "C9";
                // Moving the current cell off the edited row commits the edit to the bound data
                // before the save.
                orders.CurrentCell = orders.Rows[1].Cells["orgid"];
                Find<Button>(form, "btSave").PerformClick();
            }
            // A new service loads the saved data.xml. The second order keeps C1, the cc value of
            // LineQuery.
            using (Service service = new Service())
                Assert.Equal(new[] { "C9", "C1" }, service.Orders.Select(o => o.client_code));
        }

        [Fact]
        public void StartAndStopServiceRunTheServiceOfTheFolder()
        {
            using (MainReadOn form = Open())
            {
                // btStart starts the service through the net commands found on PATH. The start is
                // not immediate, so the request is retried, and a WebException while nothing
                // listens counts as not yet.
                Find<Button>(form, "btStart").PerformClick();
                try
                {
                    Service.WaitFor(() => { try { return Service.SendLine("shop3", "g3", 1, "") == "welldone=g3"; } catch (System.Net.WebException) { return false; } });
                }
                finally
                {
                    // The stop sits in finally so the service does not keep running when the wait
                    // times out.
                    Find<Button>(form, "btStop").PerformClick();
                }
                // After the stop, the line sent while the service ran is in data.xml, and no one
                // answers on the port any more.
                Assert.Contains("<mguid>g3</mguid>", File.ReadAllText(Service.PathOf("data.xml")));
                Assert.Throws<System.Net.WebException>(() => Service.SendLine("shop3", "g4", 1, ""));
            }
        }
    }
}
