/*
 * Defines a typed DataSet of two tables, orders and products, with a typed row class for each. The
 * constructor creates both tables and adds them to Tables. Each table overrides NewRowFromBuilder
 * and GetRowType, so NewRow and the New…Row helpers hand out ordersRow or productsRow objects. The
 * row properties read and write columns by name. No DataRelation or key is declared: a product
 * line belongs to an order only because their ix values are equal.
 */
using System;
using System.Data;

namespace PPCService
{
    /// <summary>
    /// The service's data: the orders, and the product lines of each order
    /// (a line's ix is the ix of its order).
    /// </summary>
    public class MainDS : DataSet
    {
        private ordersDataTable tableorders;
        private productsDataTable tableproducts;

        /// <summary>
        /// Both tables exist as soon as the DataSet is built, so the orders and products properties
        /// never return null.
        /// </summary>
        public MainDS()
        {
            // WriteXml uses this name as the root element of the written XML.
            this.DataSetName = "MainDS";
            this.tableorders = new ordersDataTable();
            this.tableproducts = new productsDataTable();
            // The order of the Add calls fixes the indexes: orders is Tables[0] and products is
            // Tables[1].
            this.Tables.Add(this.tableorders);
            this.Tables.Add(this.tableproducts);
        }

        public ordersDataTable orders
        {
            get { return this.tableorders; }
        }

        public productsDataTable products
        {
            get { return this.tableproducts; }
        }

        public class ordersDataTable : DataTable
        {
            public ordersDataTable() : base("orders")
            {
                // No column is given a default or made non-null, so every column of a new row
                // holds DBNull until it is set.
                this.Columns.Add("ix", typeof(Guid));
                this.Columns.Add("orgid", typeof(string));
                this.Columns.Add("uid", typeof(string));
                // The date is kept as text; the tests write it in the form dd.MM.yyyy_HH.mm.ss.
                this.Columns.Add("datestamp", typeof(string));
                this.Columns.Add("extra", typeof(string));
                this.Columns.Add("total", typeof(decimal));
                this.Columns.Add("records_count", typeof(int));
                this.Columns.Add("records_now", typeof(int));
                this.Columns.Add("client_code", typeof(string));
                this.Columns.Add("client_discount", typeof(decimal));
                // The tests set or expect the values "", "r" and "d" here.
                this.Columns.Add("status", typeof(string));
            }

            public ordersRow NewordersRow()
            {
                // The row is detached, so it is not in Rows until it is passed to Rows.Add.
                return (ordersRow)this.NewRow();
            }

            /// <summary>
            /// NewRow builds its row through this override. Without it NewRow returns a plain
            /// DataRow, and the cast in NewordersRow throws.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ordersRow(builder);
            }

            /// <summary>
            /// Tells the table which row type its rows have, so arrays of rows that the table
            /// builds are typed as ordersRow.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(ordersRow);
            }
        }

        public class productsDataTable : DataTable
        {
            public productsDataTable() : base("products")
            {
                this.Columns.Add("mguid", typeof(string));
                // ix holds the ix of the order this line belongs to, and pix holds a Guid of the
                // line itself.
                this.Columns.Add("ix", typeof(Guid));
                this.Columns.Add("pix", typeof(Guid));
                this.Columns.Add("product_code", typeof(string));
                this.Columns.Add("product_quantity", typeof(decimal));
                this.Columns.Add("temp_discount", typeof(decimal));
                this.Columns.Add("product_discount", typeof(decimal));
                this.Columns.Add("sortorder", typeof(int));
                this.Columns.Add("notes", typeof(string));
            }

            public productsRow NewproductsRow()
            {
                // Works like NewordersRow: the row comes from the override below and stays
                // detached until Rows.Add.
                return (productsRow)this.NewRow();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new productsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(productsRow);
            }
        }

        /// <summary>
        /// An order. A string column that holds no value reads as null.
        /// </summary>
        public class ordersRow : DataRow
        {
            /// <summary>
            /// Only a DataRowBuilder can create the row, so code outside the assembly has to go
            /// through NewordersRow.
            /// </summary>
            internal ordersRow(DataRowBuilder rb) : base(rb) { }

            /// <summary>
            /// Guid, decimal and int getters unbox the stored object, so reading a column that
            /// still holds DBNull throws InvalidCastException.
            /// </summary>
            public Guid ix { get { return (Guid)this["ix"]; } set { this["ix"] = value; } }
            /// <summary>
            /// "as string" turns a DBNull into null instead of throwing.
            /// </summary>
            public string orgid { get { return this["orgid"] as string; } set { this["orgid"] = value; } }
            public string uid { get { return this["uid"] as string; } set { this["uid"] = value; } }
            public string datestamp { get { return this["datestamp"] as string; } set { this["datestamp"] = value; } }
            public string extra { get { return this["extra"] as string; } set { this["extra"] = value; } }
            public decimal total { get { return (decimal)this["total"]; } set { this["total"] = value; } }
            public int records_count { get { return (int)this["records_count"]; } set { this["records_count"] = value; } }
            public int records_now { get { return (int)this["records_now"]; } set { this["records_now"] = value; } }
            public string client_code { get { return this["client_code"] as string; } set { this["client_code"] = value; } }
            public decimal client_discount { get { return (decimal)this["client_discount"]; } set { this["client_discount"] = value; } }
            public string status { get { return this["status"] as string; } set { this["status"] = value; } }
        }

        /// <summary>
        /// A product line of an order. A string column that holds no value reads as null.
        /// </summary>
        public class productsRow : DataRow
        {
            internal productsRow(DataRowBuilder rb) : base(rb) { }

            public string mguid { get { return this["mguid"] as string; } set { this["mguid"] = value; } }
            /// <summary>
            /// Like the order's ix, these Guid getters throw while their column holds DBNull.
            /// </summary>
            public Guid ix { get { return (Guid)this["ix"]; } set { this["ix"] = value; } }
            public Guid pix { get { return (Guid)this["pix"]; } set { this["pix"] = value; } }
            public string product_code { get { return this["product_code"] as string; } set { this["product_code"] = value; } }
            public decimal product_quantity { get { return (decimal)this["product_quantity"]; } set { this["product_quantity"] = value; } }
            public decimal temp_discount { get { return (decimal)this["temp_discount"]; } set { this["temp_discount"] = value; } }
            public decimal product_discount { get { return (decimal)this["product_discount"]; } set { this["product_discount"] = value; } }
            public int sortorder { get { return (int)this["sortorder"]; } set { this["sortorder"] = value; } }
            public string notes { get { return this["notes"] as string; } set { this["notes"] = value; } }
        }
    }
}
