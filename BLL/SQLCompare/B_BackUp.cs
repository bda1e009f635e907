/*
 * Business-layer facade over database backup and comparison: each public method forwards its
 * arguments to a single D_BackUp instance and returns its result. Every call sits in a try/catch
 * whose bare throw rethrows unchanged, so exceptions reach the caller with their original stack
 * traces. Callers can list databases, tables, procedures, views and columns, back table data up to
 * XML, read that XML back, and compare it with a database. They can also generate update SQL and
 * execute it, with ExecuteSqlScript running view and procedure scripts before table scripts.
 */
using System.Data;
using System.Collections;
using ModuleReuse.DAL.SQLCompare;

namespace ModuleReuse.BLL.SQLCompare
{
    public class B_BackUp
    {
        /// <summary>
        /// Created with the object and reused by every method below, so all calls on one B_BackUp
        /// go through the same data-layer instance.
        /// </summary>
        D_BackUp db = new D_BackUp();

        /// <summary>
        /// 获取数据库名称
        /// </summary>
        public DataTable GetUserDB()
        {
            try
            {
                return db.GetUserDB();
            }
            catch
            {
                // The catch adds no handling; the bare throw keeps the original exception and
                // stack trace.
                throw;
            }
        }

        /// <summary>
        /// 获取用户特定数据库所有表
        /// </summary>
        public DataTable GetUserTable(string DBName)
        {
            try
            {
                return db.GetUserTable(DBName);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取用户特定数据库所有存储过程
        /// </summary>
        public DataTable GetUserProcedure(string DBName)
        {
            try
            {
                return db.GetUserProcedure(DBName);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Takes the database name like the table and procedure lookups and returns the data
        /// layer's view list unchanged.
        /// </summary>
        public DataTable GetUserView(string DBName)
        {
            try
            {
                return db.GetUserView(DBName);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取指定数据库的表的所有列
        /// </summary>
        public DataTable GetTableColumns(string DBName, string TableName)
        {
            try
            {
                return db.GetTableColumns(DBName, TableName);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获得指定数据库中的指定表的列（拥有关系）
        /// </summary>
        public DataTable GetTableColumnsAllFeatures(string DBName, string TableName)
        {
            try
            {
                return db.GetTableColumnsAllFeatures(DBName, TableName);
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 将特定数据库的数据备份到Xml文件
        /// </summary>
        public bool BackUpDBToXml(string DBName, string xmlPath)
        {
            try
            {
                return db.BackUpDBToXml(DBName, xmlPath);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 将多个数据库的表数据备份到xml文件中
        /// </summary>
        public void BackUpDBToXml(ArrayList arrDBName, string xmlPath)
        {
            try
            {
                // Unlike the single-database overload, this calls BackUpDBToXml2 and reports no
                // success flag, so failures surface only as exceptions.
                db.BackUpDBToXml2(arrDBName, xmlPath);
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 获取XML和数据库的数据的差异结果集，用于完全同步
        /// </summary>
        public DataTable GetDifference(string DBName)
        {
            try
            {
                // A fresh empty table is passed by ref, but only the method's return value reaches
                // the caller, so anything the data layer leaves in dt is dropped here.
                DataTable dt = new DataTable();
                return db.GetDifference(DBName, ref dt);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 生成数据库所有表的数据更新sql
        /// </summary>
        public DataTable GenSqlScript(string DBName)
        {
            try
            {
                return db.GenSqlScript(DBName);
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 删除特定表的Primary Key约束
        /// </summary>
        public void DeletePrimaryKey(string DBName, string table_name)
        {
            try
            {
                // Returns nothing, so the only sign of failure is an exception from the data
                // layer.
                db.DeletePrimaryKey(DBName, table_name);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 读取备份xml中的数据至DataTable
        /// </summary>
        public DataTable ReadBackUpXmlToDataTableDB(string xmlPath)
        {
            try
            {
                return db.ReadBackUpXmlToDataTableDB(xmlPath);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 执行特定数据库表的Sql更新（根据生成的Sql脚本更新数据库）
        /// </summary>
        public bool ExecuteSqlScript(ArrayList arrDBName, ref DataTable dtCompareResult)
        {
            try
            {
                // Both steps are stored in locals before they are combined, so the table step runs
                // even when the view and procedure step returns false.
                bool flag = db.ExecuteSqlScriptViewProcedure(arrDBName);
                // dtCompareResult is passed by ref, so the caller sees any changes the table step
                // makes to it.
                bool flagTables = db.ExecuteSqlScript2(arrDBName, ref dtCompareResult);
                return flag && flagTables;
            }
            catch
            {
                throw;
            }
        }
    }
}
