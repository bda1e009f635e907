/*
 * Each test builds a scratch database with TestDb, saves its structure as XML to
 * Mtd.XmlPathSQLStructure through B_BackUp, then changes the live database so that it no longer
 * matches the saved XML. The tests then check what B_BackUp and D_BackUp make of the gap: the
 * difference rows, the SQL they generate and what running that SQL restores. The saved XML is the
 * reference and the live database is what gets changed, so the backup must be taken before the
 * changes run.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using ModuleReuse.BLL.SQLCompare;
using ModuleReuse.Common;
using ModuleReuse.DAL.SQLCompare;
using Xunit;

namespace ModuleReuse.Tests
{
    public class SynchroniseTests
    {
        readonly B_BackUp bll = new B_BackUp();

        /// <summary>Backs a new database up to Mtd.XmlPathSQLStructure, then runs the changes in it.</summary>
        string BackedUp(string changes, params string[] batches)
        {
            string name = TestDb.Create("sync", batches);
            bll.BackUpDBToXml(new ArrayList { name }, Mtd.XmlPathSQLStructure);
            TestDb.Run(name, changes);
            return name;
        }

        /// <summary>A table dropped, a column dropped, one added, one widened, one of another type, the view dropped.</summary>
        string Altered()
        {
            // Six changes are made on purpose so that the comparison has at least one row of each
            // difference kind from 1 to 6.
            return BackedUp("drop table [orders] alter table [goods] drop column [remark] alter table [goods] add [extra] int null"
                + " alter table [goods] alter column [code] varchar(50) null alter table [goods] alter column [price] float null drop view [v_goods]",
                TestDb.Goods, TestDb.Orders, TestDb.View, TestDb.Procedure);
        }

        string[] Differences(string name)
        {
            // The labels are trimmed and sorted ordinally, so the asserts do not depend on row
            // order; each label starts with its kind number, so kinds sort from 1 upwards.
            return bll.GetDifference(name).Rows.Cast<DataRow>().Select(r => r["difference_type"].ToString().Trim()).OrderBy(d => d, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void GetDifference_reports_each_kind_of_difference()
        {
            string name = Altered();

            Assert.Equal(new[] { "1: 缺少表 :orders", "2: 多出表 :test_temp", "3: 缺少字段 : [goods] : remark", "4: 多出字段 : [goods] : extra", "5 : 字段类型不同", "6 : 最大长度不同" },
                Differences(name));
        }

        [Fact]
        public void GenSqlScript_writes_the_sql_for_each_difference_that_it_handles()
        {
            string name = Altered();

            string[] sql = bll.GenSqlScript(name).Rows.Cast<DataRow>().Select(r => r["sql"].ToString()).ToArray();
            DataTable compare = null;
            // The data-layer overload fills the compare table through the ref argument, and the
            // assert at the end of this test reads that table.
            new D_BackUp().GenSqlScript(new ArrayList { name }, ref compare);

            // Five rows are one leading use statement and one statement each for the missing
            // table, the missing column and the two changed columns; the extra table and extra
            // column produce no SQL.
            Assert.Equal(5, sql.Length);
            Assert.Equal(" use " + name, sql[0].TrimEnd());
            Assert.Contains(sql, s => s.StartsWith("create table [orders] (") && s.Contains(" [id] int not null  primary key  identity(1,1)  , "));
            Assert.Contains(sql, s => s.StartsWith(" ALTER TABLE [goods] ADD [remark] nvarchar (200) "));
            Assert.Contains(sql, s => s.Contains(" alter table [goods] alter column [code] varchar (20)  null "));
            Assert.Contains(sql, s => s.Contains(" alter table [goods] alter column [price] decimal (10,2)  null "));
            Assert.Equal(new[] { "1: 缺少表 :orders", "3: 缺少字段 : [goods] : remark", "5 : 字段类型不同", "6 : 最大长度不同" },
                compare.Rows.Cast<DataRow>().Where(r => r["sql"].ToString().Length > 0).Select(r => r["difference_type"].ToString().Trim()).OrderBy(d => d, StringComparer.Ordinal));
        }

        [Fact]
        public void ExecuteSqlScript_brings_the_database_back_in_line()
        {
            string name = Altered();
            DataTable compare = null;

            // After the run only the extras (kinds 2 and 4) remain, because the script re-adds
            // missing tables and columns and restores column types but never drops anything.
            Assert.True(bll.ExecuteSqlScript(new ArrayList { name }, ref compare));

            Assert.Equal(new[] { "2: 多出表 :test_temp", "4: 多出字段 : [goods] : extra" }, Differences(name));
            Assert.Equal(new[] { "v_goods" }, TestDb.Rows(bll.GetUserView(name)));
            Assert.Equal(new[] { "p_count" }, TestDb.Rows(bll.GetUserProcedure(name)));
        }

        [Fact]
        public void ExecuteSqlScript_of_the_data_layer_runs_each_row_in_a_transaction()
        {
            string name = BackedUp("drop table [orders] alter table [goods] drop column [remark]", TestDb.Goods, TestDb.Orders);
            DataTable compare = null;

            Assert.True(new D_BackUp().ExecuteSqlScript(new ArrayList { name }, ref compare));

            Assert.Empty(Differences(name));
        }

        [Fact]
        public void A_failing_sync_statement_is_logged_and_the_result_is_false()
        {
            // Once the column is dropped, the inserted row makes it impossible to add the NOT NULL
            // column back without a default, so the sync statement fails.
            string name = BackedUp("alter table [t] drop column [must] insert into [t] ([id]) values (1)", "create table [t] ([id] int not null, [must] int not null)");
            // The log file is named after today's date under Log in the base directory; it is
            // deleted first so that the text read later can only come from this run.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            File.Delete(log);
            DataTable compare = null;

            Assert.False(bll.ExecuteSqlScript(new ArrayList { name }, ref compare));

            Assert.Contains("ALTER TABLE [t] ADD [must] int", File.ReadAllText(log));
        }

        [Fact]
        public void ExecuteSqlScript_recreates_a_two_column_key_a_date_and_a_quoted_description()
        {
            // Covers a composite primary key, a date column and a description whose text holds a
            // quote doubled for SQL, all of which must survive being recreated from the XML.
            string name = BackedUp("drop table [lines]", "create table [lines] ([order_id] int not null, [line] int not null, [day] date null, primary key ([order_id], [line]))"
                + " exec sp_addextendedproperty N'MS_Description', N'the order''s line', N'user', N'dbo', N'table', N'lines', N'column', N'line'");
            DataTable compare = null;

            Assert.True(bll.ExecuteSqlScript(new ArrayList { name }, ref compare));

            Assert.Empty(Differences(name));
        }

        [Fact]
        public void ExecuteSqlScript_adds_a_description_that_the_changed_column_lacks()
        {
            // The table comes back with a wider column and no description, so the sync must both
            // restore the length and add the missing description.
            string name = BackedUp("drop table [t] create table [t] ([c] varchar(20) null)", "create table [t] ([c] varchar(10) null)"
                + " exec sp_addextendedproperty N'MS_Description', N'it''s c', N'user', N'dbo', N'table', N't', N'column', N'c'");
            DataTable compare = null;

            Assert.True(bll.ExecuteSqlScript(new ArrayList { name }, ref compare));

            Assert.Empty(Differences(name));
        }

        [Fact]
        public void GetDifference_still_works_after_one_that_failed()
        {
            string name = BackedUp("alter table [goods] drop column [remark]", TestDb.Goods);

            // A database name that does not exist makes GetDifference throw; the next call checks
            // that the failure did not leave state that corrupts a later comparison.
            Assert.ThrowsAny<Exception>(() => bll.GetDifference("missing_" + name));

            Assert.Equal(new[] { "3: 缺少字段 : [goods] : remark" }, Differences(name));
        }

        [Fact]
        public void DeletePrimaryKey_drops_the_table_s_primary_key()
        {
            string name = TestDb.Create("pk", TestDb.Goods);

            bll.DeletePrimaryKey(name, "goods");

            // Reads the flag from the first column row of goods, which should no longer be marked
            // as part of a primary key.
            Assert.Equal("0", bll.GetTableColumnsAllFeatures(name, "goods").Rows[0]["is_primary_key"].ToString());
        }

        [Fact]
        public void ExecuteSqlScriptDB_creates_the_databases_that_the_server_lacks()
        {
            // The random suffix makes it very unlikely that the server already has a database with
            // this name.
            string name = "missing_" + Guid.NewGuid().ToString("N").Substring(0, 8);

            Assert.True(new D_BackUp().ExecuteSqlScriptDB(new ArrayList { name }));

            Assert.Contains(name, bll.GetUserDB().Rows.Cast<DataRow>().Select(r => r["DBName"].ToString()));
        }
    }
}
