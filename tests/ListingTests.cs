/*
 * These tests check, first, how B_BackUp and D_BackUp list user databases, tables, views and
 * procedures. Second, they check the DB helper's queries, commands, transactions and DataTable
 * saves against the configured server. Each test that needs data creates its own database through
 * TestDb.Create. The helper calls prefix "use [name]" or use a three-part name to reach that
 * database's tables, while NewExecuteScalar and NewExecuteDataTable are given the database, user
 * and password directly.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using ModuleReuse.BLL.SQLCompare;
using ModuleReuse.DAL.SQLCompare;
using ModuleReuse.dbHelper;
using Xunit;

namespace ModuleReuse.Tests
{
    public class ListingTests
    {
        [Fact]
        public void GetUserDB_lists_user_databases_and_leaves_out_the_system_ones()
        {
            string name = TestDb.Create("list");

            var names = new B_BackUp().GetUserDB().Rows.Cast<DataRow>().Select(r => r["DBName"].ToString()).ToList();

            Assert.Contains(name, names);
            // The four system database names must not appear, even though the new database does.
            Assert.Empty(names.Intersect(new[] { "master", "tempdb", "model", "msdb" }));
        }

        [Fact]
        public void Tables_views_and_procedures_of_a_database_are_listed()
        {
            string name = TestDb.Create("objects", TestDb.Goods, TestDb.Orders, TestDb.View, TestDb.Procedure);
            var bll = new B_BackUp();

            Assert.Equal(new[] { "goods", "orders" }, TestDb.Rows(bll.GetUserTable(name)));
            Assert.Equal(new[] { "v_goods" }, TestDb.Rows(bll.GetUserView(name)));
            Assert.Equal(new[] { "p_count" }, TestDb.Rows(bll.GetUserProcedure(name)));
            // The order is fixed: procedures before views, each row being database, name and type
            // letter.
            Assert.Equal(new[] { name + "|p_count|P", name + "|v_goods|V" }, TestDb.Rows(new D_BackUp().GetViewProcedure(name)));
        }
    }

    public class DbHelperTests
    {
        readonly DB db = new DB();

        [Fact]
        public void Queries_and_commands_reach_the_configured_server()
        {
            string name = TestDb.Create("helper", TestDb.Orders);
            string use = "use [" + name + "] ";

            Assert.Equal(1, db.ExecuteNonQuery(use + "insert into [orders] ([goods_id], [qty]) values (7, 2)"));
            Assert.Equal(7, db.ExecuteScalar(use + "select [goods_id] from [orders]"));
            Assert.Equal(new[] { "7|2" }, TestDb.Rows(db.ExecuteDataTable(use + "select [goods_id], [qty] from [orders]")));
            // Query returns a DataSet whose table is named "ds". The first field is the row's id,
            // and "new" in the fourth is not inserted by the test, so it comes from the orders
            // fixture.
            Assert.Equal(new[] { "1|7|2|new" }, TestDb.Rows(db.Query(use + "select * from [orders]").Tables["ds"]));
            using (SqlDataReader reader = db.ExecuteReader(use + "select [qty] from [orders]"))
            {
                Assert.True(reader.Read());
                Assert.Equal(2, reader.GetInt32(0));
            }
            Assert.Equal(7, db.NewExecuteScalar("select [goods_id] from [orders]", name, "sa", "sa"));
            Assert.Equal(new[] { "1|7|2|new" }, TestDb.Rows(db.NewExecuteDataTable("select * from [orders]", name, "sa", "sa")));

            // The table takes the database's name so it is unique, and it is made in the helper's
            // default database. The finally drops it, so a failed assert cannot leave it behind
            // for the next run.
            db.ExecuteNonQuery("create table [" + name + "] ([id] int)");
            try
            {
                Assert.Contains(db.GetTables().Rows.Cast<DataRow>(), r => r["TABLE_NAME"].ToString() == name && r["TABLE_TYPE"].ToString() == "BASE TABLE");
            }
            finally
            {
                db.ExecuteNonQuery("drop table [" + name + "]");
            }
        }

        [Fact]
        public void A_failing_statement_reaches_the_caller()
        {
            Assert.Throws<SqlException>(() => db.ExecuteNonQuery("select * from [no_such_table]"));
            // Assert.Throws needs the exact type, so Query reports failure as a plain Exception
            // rather than SqlException.
            Assert.Throws<System.Exception>(() => db.Query("select * from [no_such_table]"));
        }

        [Fact]
        public void InsertDataTableIntoDBTable_runs_again_after_an_insert_that_failed()
        {
            var dt = new DataTable();
            dt.Columns.Add("name");
            dt.Rows.Add("a");
            var failing = new SqlCommand("insert into ##t1 ([no_such_column]) values (@name)");
            failing.Parameters.Add("@name", SqlDbType.VarChar, 100, "name");
            var insert = new SqlCommand("insert into ##t1 ([name]) values (@name)");
            insert.Parameters.Add("@name", SqlDbType.VarChar, 100, "name");

            Assert.Throws<SqlException>(() => db.InsertDataTableIntoDBTable(dt, failing));
            // This must not throw: a failed insert must leave nothing behind that blocks the next
            // call with the same table.
            db.InsertDataTableIntoDBTable(dt, insert);
        }

        [Fact]
        public void ExecuteSqlTran_commits_all_statements_or_none()
        {
            string name = TestDb.Create("tran", TestDb.Orders);
            string insert = "use [" + name + "] insert into [orders] ([goods_id]) values ({0})";
            string failing = "use [" + name + "] insert into [no_such_table] values (1)";

            db.ExecuteSqlTran(new ArrayList { string.Format(insert, 1), string.Format(insert, 2) });
            db.ExecuteSqlTran(new List<string> { string.Format(insert, 3) });
            Assert.True(db.ExecuteSqlTran_1(new ArrayList { string.Format(insert, 4) }));
            Assert.Throws<SqlException>(() => db.ExecuteSqlTran(new ArrayList { string.Format(insert, 5), failing }));
            Assert.Throws<SqlException>(() => db.ExecuteSqlTran(new List<string> { string.Format(insert, 6), failing }));
            // Each failing list holds a good insert before the bad one, so 5, 6 and 7 must all be
            // rolled back; the final query checks only 1 to 4 remain.
            Assert.Throws<SqlException>(() => db.ExecuteSqlTran_1(new ArrayList { string.Format(insert, 7), failing }));

            Assert.Equal(new[] { "1", "2", "3", "4" }, TestDb.Rows(db.ExecuteDataTable("use [" + name + "] select [goods_id] from [orders] order by [goods_id]")));
        }

        [Fact]
        public void SaveDgvChg_writes_the_inserted_changed_and_deleted_rows()
        {
            string name = TestDb.Create("save", TestDb.Orders, "insert into [orders] ([goods_id], [qty]) values (1, 1) insert into [orders] ([goods_id], [qty]) values (2, 2)");
            string sql = "select * from [" + name + "].[dbo].[orders]";
            DataTable dt = db.ExecuteDataTable(sql + " order by [id]");

            dt.Rows[0]["qty"] = 10;
            dt.Rows[1].Delete();
            // The null id leaves the key to the table. Together with the change to row 0 and the
            // deletion of row 1, this gives one update, one delete and one insert.
            dt.Rows.Add(null, 3, 3);
            db.SaveDgvChg(sql, dt);
            // AcceptChanges marks the rows saved, so the second save, through the DataGridView
            // overload, sends only the qty change to 11.
            dt.AcceptChanges();
            dt.Rows[0]["qty"] = 11;
            db.SaveDgvChg(sql, dt, new DataGridView { DataSource = dt });

            Assert.Equal(new[] { "1|11", "3|3" }, TestDb.Rows(db.ExecuteDataTable("select [goods_id], [qty] from [" + name + "].[dbo].[orders] order by [goods_id]")));
        }
    }
}
