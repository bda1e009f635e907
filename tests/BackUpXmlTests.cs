using System.IO;
using ModuleReuse.BLL.SQLCompare;
using Xunit;

namespace ModuleReuse.Tests
{
    public class BackUpXmlTests
    {
        [Fact]
        public void ReadBackUpXmlToDataTableDB_lists_every_DB_element()
        {
            string xmlPath = Path.Combine(Path.GetTempPath(), "SQLStructure_read.xml");
            File.WriteAllText(xmlPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Root>"
                + "<DB Name=\"Shop\" NeedCompare=\"Y\" Description=\"\"><Object Type=\"U\" Name=\"Goods\" Description=\"\" /></DB>"
                + "<DB Name=\"Stock\" NeedCompare=\"N\" Description=\"\" /></Root>");

            var dt = new B_BackUp().ReadBackUpXmlToDataTableDB(xmlPath);

            Assert.Equal(new[] { "Shop", "Stock" }, new[] { dt.Rows[0]["DBName"], dt.Rows[1]["DBName"] });
        }
    }
}
