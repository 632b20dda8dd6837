/*
 * A Windows Forms utility that loads the service's XML data file into a typed dataset, shows
 * orders above and the products of the selected order below, and lets a user edit them and write
 * them back. On load it reads data.xml from PpcSrvNET.MyLocation() and lists the files in the
 * backups folder. ReadData is the single path that empties the dataset, reloads it, rebinds both
 * grids and locks key columns. Selecting an order row calls RowChanged, which filters the products
 * to rows sharing that order's ix. Save and restore first stop the Windows service with the net
 * command and do not start it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using System.IO;

namespace PPCService
{
    /// <summary>
    /// Form for viewing incoming orders, and rewriting the data file
    /// </summary>
    public class MainReadOn : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btget;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.Button btrestore;
        private System.Windows.Forms.DataGridView gridOrders;
        private System.Windows.Forms.DataGridView gridProducts;
        private System.Windows.Forms.Button btStop;
        private System.Windows.Forms.Button btStart;
        private System.Windows.Forms.Button btSave;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.SplitContainer splitContainer1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btget = new System.Windows.Forms.Button();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.btrestore = new System.Windows.Forms.Button();
            this.gridOrders = new System.Windows.Forms.DataGridView();
            this.gridProducts = new System.Windows.Forms.DataGridView();
            this.btStop = new System.Windows.Forms.Button();
            this.btStart = new System.Windows.Forms.Button();
            this.btSave = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            ((System.ComponentModel.ISupportInitialize)(this.gridOrders)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridProducts)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btget
            // 
            this.btget.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btget.Location = new System.Drawing.Point(373, 275);
            this.btget.Name = "btget";
            this.btget.Size = new System.Drawing.Size(153, 24);
            this.btget.TabIndex = 13;
            this.btget.Text = "Open backup";
            this.btget.UseVisualStyleBackColor = true;
            this.btget.Click += new System.EventHandler(this.btget_Click);
            // 
            // listBox1
            // 
            this.listBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.listBox1.FormattingEnabled = true;
            this.listBox1.Location = new System.Drawing.Point(6, 6);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(693, 251);
            this.listBox1.TabIndex = 12;
            // 
            // btrestore
            // 
            this.btrestore.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btrestore.Location = new System.Drawing.Point(532, 275);
            this.btrestore.Name = "btrestore";
            this.btrestore.Size = new System.Drawing.Size(152, 25);
            this.btrestore.TabIndex = 11;
            this.btrestore.Text = "Restore backup";
            this.btrestore.UseVisualStyleBackColor = true;
            this.btrestore.Click += new System.EventHandler(this.btrestore_Click);
            // 
            // gridOrders
            // 
            this.gridOrders.AllowUserToAddRows = false;
            this.gridOrders.AllowUserToDeleteRows = false;
            this.gridOrders.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridOrders.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridOrders.Location = new System.Drawing.Point(0, 13);
            this.gridOrders.Name = "gridOrders";
            this.gridOrders.RowTemplate.Height = 18;
            this.gridOrders.Size = new System.Drawing.Size(693, 98);
            this.gridOrders.TabIndex = 10;
            this.gridOrders.RowEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridOrders_RowEnter);
            // 
            // gridProducts
            // 
            this.gridProducts.AllowUserToAddRows = false;
            this.gridProducts.AllowUserToDeleteRows = false;
            this.gridProducts.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridProducts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridProducts.Location = new System.Drawing.Point(0, 13);
            this.gridProducts.Name = "gridProducts";
            this.gridProducts.RowTemplate.Height = 18;
            this.gridProducts.Size = new System.Drawing.Size(693, 254);
            this.gridProducts.TabIndex = 9;
            // 
            // btStop
            // 
            this.btStop.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btStop.Location = new System.Drawing.Point(431, 394);
            this.btStop.Name = "btStop";
            this.btStop.Size = new System.Drawing.Size(139, 25);
            this.btStop.TabIndex = 8;
            this.btStop.Text = "Stop Service";
            this.btStop.UseVisualStyleBackColor = true;
            this.btStop.Click += new System.EventHandler(this.btStop_Click);
            // 
            // btStart
            // 
            this.btStart.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btStart.Location = new System.Drawing.Point(286, 394);
            this.btStart.Name = "btStart";
            this.btStart.Size = new System.Drawing.Size(139, 25);
            this.btStart.TabIndex = 7;
            this.btStart.Text = "Start Service";
            this.btStart.UseVisualStyleBackColor = true;
            this.btStart.Click += new System.EventHandler(this.btStart_Click);
            // 
            // btSave
            // 
            this.btSave.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btSave.Location = new System.Drawing.Point(23, 394);
            this.btSave.Name = "btSave";
            this.btSave.Size = new System.Drawing.Size(139, 25);
            this.btSave.TabIndex = 14;
            this.btSave.Text = "Save Changes";
            this.btSave.UseVisualStyleBackColor = true;
            this.btSave.Click += new System.EventHandler(this.btSave_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(38, 13);
            this.label1.TabIndex = 15;
            this.label1.Text = "Orders";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Dock = System.Windows.Forms.DockStyle.Top;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.label2.Location = new System.Drawing.Point(0, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(49, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "Products";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(715, 451);
            this.tabControl1.TabIndex = 18;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.splitContainer1);
            this.tabPage1.Controls.Add(this.btStop);
            this.tabPage1.Controls.Add(this.btSave);
            this.tabPage1.Controls.Add(this.btStart);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(707, 425);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Data";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.listBox1);
            this.tabPage2.Controls.Add(this.btget);
            this.tabPage2.Controls.Add(this.btrestore);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(707, 425);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Backups";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.splitContainer1.Location = new System.Drawing.Point(6, 6);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer1.Panel1.Controls.Add(this.gridOrders);
            this.splitContainer1.Panel1.Controls.Add(this.label1);
            this.splitContainer1.Panel2.Controls.Add(this.gridProducts);
            this.splitContainer1.Panel2.Controls.Add(this.label2);
            this.splitContainer1.Size = new System.Drawing.Size(693, 382);
            this.splitContainer1.SplitterDistance = 111;
            this.splitContainer1.TabIndex = 17;
            // 
            // MainReadOn
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(715, 451);
            this.Controls.Add(this.tabControl1);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.Name = "MainReadOn";
            this.Text = "utility";
            this.Load += new System.EventHandler(this.MainReadOn_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridOrders)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridProducts)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The one MainDS instance behind both grids and behind Save; ReadData empties and refills
        /// it rather than creating a new one.
        /// </summary>
        private MainDS ds = new MainDS();

        public MainReadOn()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts this service
        /// </summary>
        private void DoStart()
        { 
            // Runs "net start" for the installed service and blocks the UI thread until the
            // command exits; the exit code is not read.
            Process p = new Process();
            p.StartInfo.FileName = "net";
            p.StartInfo.Arguments = "start \"Northwind PockPcNET II\" ";
            p.Start();
            p.WaitForExit();
            p.Dispose();
        }

        /// <summary>
        /// Stop this service
        /// </summary>
        private void DoStop()
        {
            // Same as DoStart but with "net stop"; the form stays unresponsive until the command
            // finishes.
            Process p = new Process();
            p.StartInfo.FileName = "net";
            p.StartInfo.Arguments = "stop \"Northwind PockPcNET II\" ";
            p.Start();
            p.WaitForExit();
            p.Dispose();
        }

        private void btStart_Click(object sender, EventArgs e)
        { DoStart(); }

        private void btStop_Click(object sender, EventArgs e)
        { DoStop(); }

        /// <summary>
        /// Get a backup and use it as working data
        /// </summary>        
        private void btrestore_Click(object sender, EventArgs e)
        {
            // With no backup selected the click does nothing.
            if (listBox1.SelectedItem == null)
                return;
            string s = listBox1.SelectedItem.ToString();
            // The service is stopped before data.xml is overwritten, so the replacement happens
            // while it is not running.
            btStop_Click(null, null);
            // Overwrite is true, so an existing data.xml is replaced; the backup file itself is
            // left in place.
            File.Copy(s, PpcSrvNET.MyLocation() + "data.xml", true);
            ReadData(PpcSrvNET.MyLocation() + "data.xml");
        }
        private void btSave_Click(object sender, EventArgs e)
        { 
            btStop_Click(null,null);
            // Writes whatever ds currently holds, so after "Open backup" this writes the loaded
            // backup over data.xml.
            ds.WriteXml(PpcSrvNET.MyLocation()+"data.xml");
        }
        private void MainReadOn_Load(object sender, EventArgs e)
        {
            string s = PpcSrvNET.MyLocation() + "data.xml";
            ReadData(s);
            // GetFiles returns full paths, so SelectedItem.ToString() later gives a path that
            // btget and btrestore pass straight to ReadData or File.Copy.
            listBox1.DataSource = Directory.GetFiles(PpcSrvNET.MyLocation() + "backups");
        }

        /// <summary>
        /// Read a dataset from a file
        /// </summary>
        /// <param name="filename">the data must be XML</param>
        private void ReadData(string filename)
        {
            // Both grids are detached first, so the clearing and reloading below happen while no
            // grid is bound to ds.
            gridOrders.DataSource = null;
            gridOrders.DataMember = "";
            BindingSource bs = new BindingSource();
            gridProducts.DataMember = "";
            gridProducts.DataSource = null;
            // Only rows are cleared and the typed schema stays, so ReadXml fills the existing
            // tables instead of adding to the previous rows.
            foreach (DataTable dt in ds.Tables)
            { 
                dt.Rows.Clear();
            }
            ds.ReadXml(filename);
            // Orders bind through the view manager, while products go through a BindingSource so
            // that RowChanged can set its Filter.
            gridOrders.DataSource = ds.DefaultViewManager;
            gridOrders.DataMember = "orders";
            bs.DataSource = ds;
            bs.DataMember = "products";
            // Columns are rebuilt from the freshly loaded products table on every load.
            gridProducts.Columns.Clear();
            gridProducts.AutoGenerateColumns = true;
            gridProducts.DataSource = bs;
            // Passing -1 uses the orders grid's current cell, so the products view starts filtered
            // to the selected order.
            RowChanged(-1);
            List<string> read_only_set;
            // Columns are matched by lowercased DataPropertyName, so "IX" and "ix" both become
            // read-only and gray.
            read_only_set = new List<string>(new string[] { "ix", "orgid", "uid", "datestamp", "total" });
            foreach(DataGridViewColumn dgv in gridOrders.Columns)
            {
                if (read_only_set.Contains(dgv.DataPropertyName.ToLower()))
                {
                    dgv.ReadOnly = true;
                    dgv.DefaultCellStyle.BackColor = System.Drawing.Color.LightGray;
                }
            }
            read_only_set = new List<string>(new string[] { "pix", "ix", "mguid" });
            foreach (DataGridViewColumn dgv in gridProducts.Columns)
            {
                if (read_only_set.Contains(dgv.DataPropertyName.ToLower()))
                {
                    dgv.ReadOnly = true;
                    dgv.DefaultCellStyle.BackColor = System.Drawing.Color.LightGray;
                }
            }

        }

        /// <summary>
        /// Observe the row change, which changes the grouping of the other
        /// grid that holds products.
        /// </summary>
        /// <param name="index">row of the orders grid, -1 for the current one</param>
        private void RowChanged(int index)
        {
            // The default filter compares ix to a new GUID, which matches no row, so products stay
            // empty unless an order row is resolved below.
            string filter_expr = "ix = '" + Guid.NewGuid().ToString() + "'";
            try
            { 
                DataRow maindr;
                maindr = null;
                if (index == -1)
                    index = gridOrders.CurrentCell.RowIndex;
                if (gridOrders.Rows[index].DataBoundItem != null &&
                    gridOrders.Rows[index].DataBoundItem is DataRowView)
                {
                    maindr = ((DataRowView)gridOrders.Rows[index].DataBoundItem).Row;
                }
                // If the bound item is not a DataRowView, maindr is still null and this throws,
                // keeping the default filter; an order with ix "a1" gives "ix = 'a1'".
                filter_expr = "ix = '" + maindr["ix"].ToString() + "'";
            }
            catch { /* probably trailing */ }
            try { 
                // The cast fails when the products grid is not bound to a BindingSource, and the
                // filter is then skipped.
                BindingSource bs = (BindingSource)gridProducts.DataSource;
                bs.Filter = filter_expr;
            }
            catch { /* probably no data in the other grid */}
        }

        private void btget_Click(object sender, EventArgs e)
        {
            if (listBox1.SelectedItem == null)
                return;
            string s = listBox1.SelectedItem.ToString();
            // Loads a backup for viewing only; data.xml changes only if Save is pressed
            // afterwards.
            ReadData(s);
        }

        /// <summary>
        /// Re-arrange based on new row selected
        /// </summary>
        private void gridOrders_RowEnter(object sender, DataGridViewCellEventArgs e)
        { RowChanged(e.RowIndex); }
    }

}
