/*
 * Command-line driver that runs one B_BackUp operation chosen by the first argument and prints any
 * DataTable it returns as tab-separated text. The exit code is 0 on success, 1 after printing
 * usage for an unknown or missing command, and 2 when anything throws, a missing argument
 * included. The backup and backed-up commands share the structure XML path from Mtd.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ModuleReuse.BLL.SQLCompare;
using ModuleReuse.Common;
using ModuleReuse.dbHelper;

namespace Example
{
    /// <summary>
    /// 示例：以 B_BackUp 调用者的身份运行每一项功能
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            B_BackUp bll = new B_BackUp();
            string command = args.Length > 0 ? args[0] : "";
            // Every argument after the command, used as the database list for backup and sync;
            // empty when only the command is given.
            ArrayList arrDBName = new ArrayList(args.Skip(1).ToArray());

            try
            {
                switch (command)
                {
                    case "databases":
                        Print(bll.GetUserDB());
                        break;
                    case "objects":
                        Print(bll.GetUserTable(args[1]));
                        Print(bll.GetUserView(args[1]));
                        Print(bll.GetUserProcedure(args[1]));
                        break;
                    case "columns":
                        Print(bll.GetTableColumnsAllFeatures(args[1], args[2]));
                        break;
                    case "backup":
                        bll.BackUpDBToXml(arrDBName, Mtd.XmlPathSQLStructure);
                        Console.WriteLine(Mtd.XmlPathSQLStructure);
                        break;
                    case "backed-up":
                        Print(bll.ReadBackUpXmlToDataTableDB(Mtd.XmlPathSQLStructure));
                        break;
                    case "compare":
                        Print(bll.GetDifference(args[1]));
                        break;
                    case "script":
                        Print(bll.GenSqlScript(args[1]));
                        break;
                    case "sync":
                        // Passed by reference for ExecuteSqlScript to fill; it is not printed
                        // here.
                        DataTable dtCompareResult = null;
                        Console.WriteLine(bll.ExecuteSqlScript(arrDBName, ref dtCompareResult) ? "synchronised" : "failed, see Log");
                        break;
                    case "drop-pk":
                        bll.DeletePrimaryKey(args[1], args[2]);
                        break;
                    case "run":
                        // 以 GO 分隔的 .sql 文件，每批单独执行
                        foreach (string batch in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        {
                            // With Multiline the pattern matches any line holding only GO in any
                            // case, so text A, a line GO, then text B yields the batches A and B;
                            // whitespace-only pieces, such as what follows a final GO, are
                            // skipped, and each remaining batch runs on its own DB instance.
                            if (batch.Trim().Length > 0)
                                new DB().ExecuteNonQuery(batch);
                        }
                        break;
                    default:
                        Console.WriteLine("usage: Example.exe databases | objects DB | columns DB TABLE | backup DB... | backed-up | compare DB | script DB | sync DB... | drop-pk DB TABLE | run FILE.sql");
                        return 1;
                }
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is shown, without the stack trace.
                Console.Error.WriteLine(e.Message);
                return 2;
            }
        }

        static void Print(DataTable dt)
        {
            // Header row of column names; null and DBNull values in the rows below print as empty
            // fields.
            Console.WriteLine(string.Join("\t", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow dr in dt.Rows)
            {
                Console.WriteLine(string.Join("\t", dr.ItemArray));
            }
            // Blank line separating tables, as when objects prints three in a row.
            Console.WriteLine();
        }
    }
}
