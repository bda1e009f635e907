/*
 * These tests cover the schema backup to XML and reading it back. Each test builds its own
 * database with TestDb.Create from fixture statements, then runs B_BackUp or D_BackUp against it
 * and inspects the XML written to the temp folder and the .sql files under SQLCompareXML in the
 * base directory. Expected rows are written as fields joined by '|', the form TestDb.Rows gives
 * them in.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ModuleReuse.BLL.SQLCompare;
using ModuleReuse.DAL.SQLCompare;
using Xunit;

namespace ModuleReuse.Tests
{
    public class BackUpXmlTests
    {
        /// <summary>
        /// One entry per goods column, in column order. Field three is the type, and fields four
        /// and five are the max_length and scale that the backup also writes for price (10 and 2).
        /// Field ten is the default as SQL Server shows it, with its parentheses, and the last
        /// field is the description, empty except for name.
        /// </summary>
        static readonly string[] GoodsColumns =
        {
            "1|id|int|10|0|0|1|0|1||",
            "2|name|nvarchar|100|0|0|0|0|0||goods name",
            "3|price|decimal|10|2|1|0|0|0|((0))|",
            "4|code|varchar|20|0|1|0|1|0||",
            "5|remark|nvarchar|400|0|1|0|0|0|('none')|",
        };

        /// <summary>
        /// The same name always gives the same path, so a rerun overwrites the file left by the
        /// last run.
        /// </summary>
        static string TempXml(string name)
        {
            return Path.Combine(Path.GetTempPath(), name + ".xml");
        }

        [Fact]
        public void ReadBackUpXmlToDataTableDB_lists_every_DB_element()
        {
            string xmlPath = TempXml("SQLStructure_read");
            File.WriteAllText(xmlPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Root>"
                + "<DB Name=\"Shop\" NeedCompare=\"Y\" Description=\"\"><Object Type=\"U\" Name=\"Goods\" Description=\"\" /></DB>"
                + "<DB Name=\"Stock\" NeedCompare=\"N\" Description=\"\" /></Root>");

            var dt = new B_BackUp().ReadBackUpXmlToDataTableDB(xmlPath);

            // Both DB elements are expected, so NeedCompare="N" does not keep Stock out of the
            // list.
            Assert.Equal(new[] { "Shop", "Stock" }, TestDb.Rows(dt));
        }

        [Fact]
        public void Columns_are_described_as_SQL_Server_gives_them()
        {
            string name = TestDb.Create("columns", TestDb.Goods);
            var bll = new B_BackUp();

            Assert.Equal(GoodsColumns, TestDb.Rows(bll.GetTableColumnsAllFeatures(name, "goods")));
            Assert.Equal(GoodsColumns.Select(c => "goods|" + c), TestDb.Rows(new D_BackUp().GetDBColumnsAllFeatures(name)));
            // Rows are sorted first, because this call's row order is not fixed by the test. Note
            // that price shows 9 here, not the 10 of the full feature list.
            Assert.Equal(new[] { "code|varchar|1|20", "id|int|0|4", "name|nvarchar|0|100", "price|decimal|1|9", "remark|nvarchar|1|400" },
                TestDb.Rows(bll.GetTableColumns(name, "goods")).OrderBy(r => r));
        }

        [Fact]
        public void BackUpDBToXml_writes_a_database_s_tables_and_refuses_one_without_tables()
        {
            string name = TestDb.Create("backup", TestDb.Goods);
            string empty = TestDb.Create("empty");
            var bll = new B_BackUp();

            Assert.True(bll.BackUpDBToXml(name, TempXml(name)));
            // A database with no tables gives false, and its file is not checked afterwards.
            Assert.False(bll.BackUpDBToXml(empty, TempXml(empty)));

            XElement db = XDocument.Load(TempXml(name)).Root.Element("DB");
            Assert.Equal(name, (string)db.Attribute("Name"));
            XElement price = db.Elements("Object").Single(o => (string)o.Attribute("Name") == "goods").Elements("Attribute").Single(a => (string)a.Attribute("name") == "price");
            Assert.Equal(new[] { "decimal", "10", "2", "((0))" }, new[] { "type", "max_length", "scale", "default" }.Select(a => (string)price.Attribute(a)));
        }

        [Fact]
        public void BackUpDBToXml_of_several_databases_writes_views_and_procedures_as_sql_files()
        {
            string shop = TestDb.Create("shop", TestDb.Goods, TestDb.Orders, TestDb.View, TestDb.Procedure);
            string stock = TestDb.Create("stock", TestDb.Orders);
            string xmlPath = TempXml(shop);

            new B_BackUp().BackUpDBToXml(new ArrayList { shop, stock }, xmlPath);

            var dbs = XDocument.Load(xmlPath).Root.Elements("DB").ToList();
            Assert.Equal(new[] { shop, stock }, dbs.Select(d => (string)d.Attribute("Name")));
            // Tables come first and then views and procedures, each carrying its type letter.
            Assert.Equal(new[] { "U:goods", "U:orders", "V:v_goods", "P:p_count" }, dbs[0].Elements("Object").Select(o => o.Attribute("Type").Value + ":" + o.Attribute("Name").Value));
            string view = (string)dbs[0].Elements("Object").Single(o => (string)o.Attribute("Type") == "V").Attribute("Description");
            // Description holds a path relative to the application base directory, which is why
            // the next line prefixes BaseDirectory.
            Assert.Equal(string.Format(@"SQLCompareXML\{0}\view\v_goods.sql", shop), view);
            Assert.Equal("create view [v_goods] as select [id], [name] from [goods]", File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + view));

            // Unlike B_BackUp, this call leaves out the database without tables and writes no view
            // or procedure objects, as the next two asserts check.
            new D_BackUp().BackUpDBToXml(new ArrayList { shop, TestDb.Create("empty") }, xmlPath);

            Assert.Equal(new[] { shop }, XDocument.Load(xmlPath).Root.Elements("DB").Select(d => (string)d.Attribute("Name")));
            Assert.Empty(XDocument.Load(xmlPath).Root.Descendants("Object").Where(o => (string)o.Attribute("Type") != "U"));
        }

        [Fact]
        public void A_long_view_with_a_quote_in_its_name_is_saved_whole()
        {
            // The 600 aliased columns make the definition long. The doubled quote escapes one
            // quote inside the exec string literal, so the view is really named it's long.
            string body = "create view [it''s long] as select " + string.Join(", ", Enumerable.Range(0, 600).Select(i => "[id] [c" + i + "]")) + " from [goods]";
            string shop = TestDb.Create("long", TestDb.Goods, "exec('" + body + "')");

            new B_BackUp().BackUpDBToXml(new ArrayList { shop }, TempXml(shop));

            Assert.Equal(body.Replace("''", "'"), File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + string.Format(@"SQLCompareXML\{0}\view\it's long.sql", shop)));
        }

        [Fact]
        public void A_backup_reads_back_into_tables()
        {
            string shop = TestDb.Create("read", TestDb.Goods, TestDb.View, TestDb.Procedure);
            string xmlPath = TempXml(shop);
            new B_BackUp().BackUpDBToXml(new ArrayList { shop }, xmlPath);
            var dal = new D_BackUp();

            Assert.Equal(new[] { shop }, TestDb.Rows(new B_BackUp().ReadBackUpXmlToDataTableDB(xmlPath)));
            Assert.Equal(GoodsColumns.Select(c => "goods|" + c), TestDb.Rows(dal.ReadBackUpXmlToDataTable(shop, xmlPath)));
            // A database name that is not in the file gives an empty table, not an error.
            Assert.Empty(dal.ReadBackUpXmlToDataTable("other", xmlPath).Rows);
            Assert.Equal(new[] { string.Format(@"{0}|v_goods|V|SQLCompareXML\{0}\view\v_goods.sql", shop), string.Format(@"{0}|p_count|P|SQLCompareXML\{0}\procedure\p_count.sql", shop) },
                TestDb.Rows(dal.ReadBackUpXmlToDataTableViewProcedure(xmlPath)));
        }
    }
}
