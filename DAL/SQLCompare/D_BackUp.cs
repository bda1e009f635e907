/*
 * Reads the schema of SQL Server databases from the system catalog and saves it to an XML file,
 * plus .sql files holding view and procedure definitions. Later it turns that saved schema back
 * into scripts that bring a live database into line with it. The backup methods walk tables and
 * then columns, writing one Object element per table and one Attribute element per column, whose
 * attributes are the column names of the catalog query. ReadBackUpXmlToDataTable turns those
 * attributes back into rows, GetDifference passes the rows with an insert command to
 * db.GetDifference, and GenerateSqlToSynchronise maps each returned difference row to generated
 * CREATE or ALTER text. The Execute methods run that text per database, and
 * ExecuteSqlScriptViewProcedure re-creates views and procedures from the saved .sql files.
 */
using ModuleReuse.dbHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Common;
using ModuleReuse.Common;

namespace ModuleReuse.DAL.SQLCompare
{
    /// <summary>
    /// Instance state is the db field, the sqlType list filled by the constructor, and two settings
    /// read when the object is created. Call order matters where the XML at Mtd.XmlPathSQLStructure
    /// must first be written by a backup method before the Read, GetDifference, GenSqlScript and
    /// Execute methods read it back.
    /// </summary>
    public class D_BackUp
    {
        /// <summary>
        /// Every query and generated script in this class is sent through this one instance.
        /// </summary>
        private DB db = new DB();

        /// <summary>
        /// Lower-case type names that take no length, precision or scale. GenSqlCreateTable,
        /// GenSqlAddField and GenSqlUpdateField look up the lower-cased column type here with
        /// IndexOf. They append a size such as (50) or (18,2) only when the type is absent, so
        /// adding a type here stops those generators from writing a size for it.
        /// </summary>
        List<string> sqlType = new List<string>();

        /// <summary>
        /// Read once per instance from appSettings, and a missing key leaves the field null. Both
        /// values are used only when ExecuteSqlScriptViewProcedure passes credentials to
        /// db.NewExecuteScalar.
        /// </summary>
        string UserID = ConfigurationManager.AppSettings["UserID"];
        string Password = ConfigurationManager.AppSettings["Password"];

        public D_BackUp()
        {
            // Entries must stay lower case because callers lower-case the type before the lookup.
            // For example, a stored type DateTime becomes datetime, matches here and gets no
            // suffix, while varchar is absent and gets its length appended.
            sqlType.Add("datetime");
            sqlType.Add("smalldatetime");
            sqlType.Add("real");
            sqlType.Add("int");
            sqlType.Add("smallint");
            sqlType.Add("tinyint");
            sqlType.Add("money");
            sqlType.Add("smallmoney");
            sqlType.Add("bit");
            sqlType.Add("cursor");
            sqlType.Add("sysname");
            sqlType.Add("timestamp");
            sqlType.Add("uniqueidentifier");
            sqlType.Add("text");
            sqlType.Add("image");
            sqlType.Add("ntext");
            sqlType.Add("bigint");
            sqlType.Add("date");
            sqlType.Add("time");
            sqlType.Add("datetime2");
            sqlType.Add("datetimeoffset");
            sqlType.Add("xml");
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' literal in generated
        /// text, so it's becomes it''s. A null input comes back null. It is applied only where a
        /// value goes inside a quoted literal; names placed inside [ ] or after use are not passed
        /// through it.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
                       
        /// <summary>
        /// 获得所有用户数据库
        /// </summary>
        public DataTable GetUserDB()
        {
            // Lists databases from master.dbo.sysdatabases with their file paths, leaving out the
            // system and report server databases named in the filter. The DBName alias is the
            // column ExecuteSqlScriptDB reads from each row. The catch only rethrows, so errors
            // reach the caller unchanged, here and in the other methods with the same pattern.
            try
            {
                StringBuilder strSql = new StringBuilder();
                strSql.AppendLine(" select name DBName,filename  From master.dbo.sysdatabases ");
                strSql.AppendLine(" where name not in ('master','tempdb','model','msdb','ReportServer','ReportServerTempDB')  ");
                strSql.AppendLine(" order by name ");

                return db.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

         /// <summary>
        /// 获得数据库用户表
        /// </summary>
        public DataTable GetUserTable(string DBName)
        {
            // The use statement heads the same batch, so sysobjects is read in the requested
            // database rather than the connection's default one. Type 'U' selects user tables.
            // Each row carries a single name column, which the backup methods read as
            // drTable["name"].
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(" use {0} ", DBName);
                strSql.AppendLine(" select [name] from [sysobjects] where [type] = 'U' ");
                strSql.AppendLine(" order by name ");

                return db.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获得数据库所有存储过程
        /// </summary>
        public DataTable GetUserProcedure(string DBName)
        {
            // Same shape as GetUserTable with type 'P', giving procedure names. BackUpDBToXml2
            // writes one .sql file for each row.
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(" use {0} ", DBName);
                strSql.AppendLine(" select [name] from [sysobjects] where [type] = 'P' ");
                strSql.AppendLine(" order by name ");

                return db.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获得数据库用户视图
        /// </summary>
        public DataTable GetUserView(string DBName)
        {
            // Same shape as GetUserTable with type 'V', giving view names. BackUpDBToXml2 writes
            // one .sql file for each row.
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(" use {0} ", DBName);
                strSql.AppendLine(" select [name] from [sysobjects] where [type] = 'V' ");
                strSql.AppendLine(" order by name ");

                return db.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获得表或视图的列信息
        /// </summary>
        /// <param name="TableName">表名称</param>
        public DataTable GetTableColumns(string DBName ,string TableName)
        {
            // Joins syscolumns to systypes on xusertype so each column comes back with its type
            // name, and length is the syscolumns byte length. The table is resolved with object_id
            // from a quoted literal, hence the escaping. An unknown name makes object_id return
            // NULL, the equality never holds, and the result is empty.
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(" use {0} ", DBName);
                strSql.AppendLine(" SELECT syscolumns.name,systypes.name type,syscolumns.isnullable is_nullable,syscolumns.length ");
                strSql.AppendLine(" FROM syscolumns, systypes ");
                strSql.AppendLine(" WHERE syscolumns.xusertype = systypes.xusertype ");
                strSql.AppendFormat(" AND syscolumns.id = object_id('{0}') ", EscapeSqlLiteral(TableName));

                return db.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获得表或视图的列信息（所有可能的信息）
        /// </summary>
        /// <param name="TableName">表名称</param>
        public DataTable GetTableColumnsAllFeatures(string DBName ,string TableName)
        {
            // Returns one row per column of a single user table in column_id order, with the
            // columns the backup XML stores: column_id, name, type, max_length, scale,
            // is_nullable, is_primary_key, is_unique, is_identity, default and description.
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(" use {0} ", DBName);
                strSql.AppendLine(" declare @table_name as varchar(max) ");
                // The table name is escaped once into @table_name, and the primary key, unique and
                // t3 filters all compare against that variable instead of repeating the literal.
                strSql.AppendFormat(" set @table_name ='{0}' ", EscapeSqlLiteral(TableName));
                strSql.AppendLine(" select t1.column_id, t1.name,t2.name type");
                    strSql.AppendLine("    --, t1.max_length");
                strSql.AppendLine("\t--,t1.precision max_length");
                // max_length holds the precision when the type has one and the byte length
                // otherwise. decimal(18,2) gives 18 with scale 2, varchar(20) gives 20,
                // nvarchar(20) gives 40, and any (max) type gives -1. The script generators rely
                // on this: they halve the value for nchar and nvarchar and write MAX for -1.
                strSql.AppendLine("    ,case t1.precision when 0 then t1.max_length else t1.precision end max_length");
                strSql.AppendLine(",t1.scale,cast (t1.is_nullable as int) is_nullable ");
                // is_primary_key counts the rows where this column is a key of an index whose name
                // matches a PK constraint on the same table. Only a count of exactly 1 maps to 1;
                // every other count, including 0, maps to 0.
                strSql.AppendLine(" ,case (  ");
                strSql.AppendLine(" \tselect count(*) from  ");
                strSql.AppendLine(" \t( ");
                strSql.AppendLine(" \tselect o.name table_name,c.name column_name  ");
                strSql.AppendLine(" from sysindexes i  ");
                strSql.AppendLine(" join sysindexkeys k on i.id = k.id and i.indid = k.indid  ");
                strSql.AppendLine(" join sysobjects o on i.id = o.id  ");
                strSql.AppendLine(" join syscolumns c on i.id=c.id and k.colid = c.colid  ");
                strSql.AppendLine(" where o.xtype='U' and o.name=@table_name ");
                strSql.AppendLine(" and exists(select 1 from sysobjects where xtype = 'PK' and parent_obj=i.id and name = i.name)  ");
                strSql.AppendLine(" and c.name=  t1.name ");
                strSql.AppendLine(" ) table_temporary ) when 1 then 1 else 0 end ");
                strSql.AppendLine(" as is_primary_key ");
                // is_unique repeats the same count for indexes backing UQ constraints. A column in
                // one UQ constraint yields 1, while a column that appears in two UQ constraints
                // counts 2 and is reported as 0.
                strSql.AppendLine(" ,case (  ");
                strSql.AppendLine(" select count(*) from  ");
                strSql.AppendLine(" ( ");
                strSql.AppendLine(" select o.name table_name,c.name column_name  ");
                strSql.AppendLine(" from sysindexes i  ");
                strSql.AppendLine(" join sysindexkeys k on i.id = k.id and i.indid = k.indid  ");
                strSql.AppendLine(" join sysobjects o on i.id = o.id  ");
                strSql.AppendLine(" join syscolumns c on i.id=c.id and k.colid = c.colid  ");
                strSql.AppendLine(" where o.xtype='U' and o.name=@table_name ");
                strSql.AppendLine(" and exists(select 1 from sysobjects where xtype = 'UQ' and parent_obj=i.id and name = i.name)  ");
                strSql.AppendLine(" and c.name=  t1.name ");
                strSql.AppendLine(" ) table_temp ) when 1 then 1 else 0 end  ");
                strSql.AppendLine(" as is_unique ");
                // sys.identity_columns holds at most one row per table column, so this count is 0
                // or 1.
                strSql.AppendLine(" ,( select count(*) from sys.identity_columns  ");
                strSql.AppendLine(" where sys.identity_columns.object_id = t1.object_id ");
                strSql.AppendLine(" and t1.column_id = sys.identity_columns.column_id ");
                strSql.AppendLine(" ) as is_identity  ");
                // The stored default definition text is kept as the catalog holds it, so the
                // generators can paste it after DEFAULT. A column without a default gets an empty
                // string rather than NULL.
                strSql.AppendLine(" ,[default]=ISNULL(D.definition,N'') ");
                // top(1) keeps this scalar subquery to a single value when a column has several
                // extended properties.
                strSql.AppendLine(" ,( select top(1) value from sys.extended_properties where sys.extended_properties.major_id = t1.object_id ");
                strSql.AppendLine(" and sys.extended_properties.minor_id = t1.column_id ");
                strSql.AppendLine(" ) as description ");
                strSql.AppendLine(" from sys.columns t1   ");
                // sysname shares its system type with nvarchar, so its sys.types rows are removed
                // before the join to keep each nvarchar column from appearing twice. The where
                // clause repeats the sysname test, which makes the left join act as an inner join.
                strSql.AppendLine(" left join ( select * from sys.types where sys.types.name != 'sysname') t2 on t1.system_type_id=t2.system_type_id  ");
                // t3 holds only the table with the requested name, and the where clause on t3.name
                // drops every column that belongs to another object.
                strSql.AppendLine(" left join ( select * from sys.tables where sys.tables.name=@table_name ) t3 on t1.object_id = t3.object_id ");
                strSql.AppendLine(" left join sys.default_constraints D on t1.[object_id] =D.parent_object_id AND t1.column_id=D.parent_column_id AND t1.default_object_id=D.[object_id] ");
                strSql.AppendLine(" where t3.name=@table_name and  t2.name != 'sysname' ");
                strSql.AppendLine(" order by t1.column_id ");

                return db.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获得所有表的列信息（所有可能的信息）
        /// </summary>
        /// <param name="DBName">数据库名称</param>
        public DataTable GetDBColumnsAllFeatures(string DBName)
        {
            // Same column set as GetTableColumnsAllFeatures, but for every user table of the
            // database at once. A leading table_name column is added and rows are ordered by table
            // and then column_id. The key subqueries compare against t3.name instead of a
            // variable.
            try
            {
                StringBuilder strSql = new StringBuilder();

                // No space or newline follows the database name here. The verbatim literal passed
                // next begins with a newline, which keeps use and select apart.
                strSql.AppendFormat(" use {0}", DBName);
                strSql.AppendLine(@"
select t3.name table_name,t1.column_id, t1.name,t2.name type
    --, t1.max_length
	--,t1.precision max_length
    ,case t1.precision when 0 then t1.max_length else t1.precision end max_length
    ,t1.scale,cast(t1.is_nullable as int) is_nullable
	,case ( 
	select count(*) from 
	(
		select o.name table_name,c.name column_name 
			from sysindexes i 
			join sysindexkeys k on i.id = k.id and i.indid = k.indid 
			join sysobjects o on i.id = o.id 
			join syscolumns c on i.id=c.id and k.colid = c.colid 
			where o.xtype='U' 
			--and o.name=@table_name
			and o.name=t3.name
			and exists(select 1 from sysobjects where xtype = 'PK' and parent_obj=i.id and name = i.name) 
			and c.name=  t1.name
	) table_temp ) when 1 then 1 else 0 end 
as is_primary_key
,case ( 
	select count(*) from 
	(
		select o.name table_name,c.name column_name 
			from sysindexes i 
			join sysindexkeys k on i.id = k.id and i.indid = k.indid 
			join sysobjects o on i.id = o.id 
			join syscolumns c on i.id=c.id and k.colid = c.colid 
			where o.xtype='U'
			 --and o.name=@table_name
			 and o.name=t3.name
			and exists(select 1 from sysobjects where xtype = 'UQ' and parent_obj=i.id and name = i.name) 
			and c.name=  t1.name
	) table_temporary ) when 1 then 1 else 0 end 
as is_unique
	,( select count(*) from sys.identity_columns 
where sys.identity_columns.object_id = t1.object_id
and t1.column_id = sys.identity_columns.column_id
) as is_identity 
	,[default]=ISNULL(D.definition,N'')
	,( select value from sys.extended_properties where sys.extended_properties.major_id = t1.object_id
and sys.extended_properties.minor_id = t1.column_id
) as description
	from sys.columns t1 
	left join ( select * from sys.types where sys.types.name != 'sysname') t2 on t1.system_type_id=t2.system_type_id 
	left join ( select * from sys.tables 
	--where sys.tables.name=@table_name 
	) t3 on t1.object_id = t3.object_id
	left join sys.default_constraints D on t1.[object_id] =D.parent_object_id AND t1.column_id=D.parent_column_id AND t1.default_object_id=D.[object_id]
where 
 -- t3.name=@table_name and 
  t2.name != 'sysname'
  and t3.name in ( select name from sysobjects where xtype='U')
order by t3.name, t1.column_id
");

                return db.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 备份数据库到xml
        /// </summary>
        /// <param name="DBName">数据库名称</param>
        /// <param name="xmlPath">xml路径</param>
        public bool BackUpDBToXml(String DBName, string xmlPath)
        {
            // Writes one database's table and column structure to xmlPath. The table list is read
            // before anything on disk changes. When the query gives no user tables, the method
            // returns false and any existing file at xmlPath is left in place; otherwise the old
            // file is deleted and rebuilt.
            try
            {
                DataTable dtUserTable = GetUserTable(DBName);
                if (dtUserTable == null || dtUserTable.Rows.Count < 1)
                {
                    return false;
                }

                if (File.Exists(xmlPath))
                {
                    File.Delete(xmlPath);
                }
                    
                // Creates the folder of xmlPath when it is missing. The check that follows writes
                // the document only when that folder now exists.
                string strTemp = Path.GetDirectoryName(xmlPath);
                if (!Directory.Exists(strTemp))
                    Directory.CreateDirectory(strTemp);

                if (Directory.Exists(strTemp))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    XmlNode nodeXmlDeclaration;//xml声明

                    nodeXmlDeclaration = xmldoc.CreateXmlDeclaration("1.0", "utf-8", "");
                    xmldoc.AppendChild(nodeXmlDeclaration);

                    // The layout written is Root > DB > Object > Attribute.
                    // ReadBackUpXmlToDataTable and the other readers depend on these element names
                    // and on the Type and mType values set below.
                    XmlNode nodeXmlDeclarationRoot = xmldoc.CreateElement("Root");
                    xmldoc.AppendChild(nodeXmlDeclarationRoot);

                    // NeedCompare is always written as Y. ReadBackUpXmlToDataTable returns columns
                    // only from DB elements carrying Y, so editing the file to another value
                    // leaves that database out of comparison.
                    XmlNode nodeDB = xmldoc.CreateNode(XmlNodeType.Element, "DB", null);
                    (nodeDB as XmlElement).SetAttribute("Name", DBName);
                    (nodeDB as XmlElement).SetAttribute("NeedCompare", "Y");
                    (nodeDB as XmlElement).SetAttribute("Description", "");

                    foreach (DataRow drTable in dtUserTable.Rows)
                    {
                        XmlNode nodeTable = xmldoc.CreateNode(XmlNodeType.Element, "Object", null);
                        (nodeTable as XmlElement).SetAttribute("Type", "U");
                        (nodeTable as XmlElement).SetAttribute("Name", drTable["name"].ToString());
                        (nodeTable as XmlElement).SetAttribute("Description", "");


                        // This runs one extra query per table. Because the rows come from
                        // GetTableColumnsAllFeatures, the stored attribute names are exactly that
                        // query's column names.
                        DataTable dtTableAttr = GetTableColumnsAllFeatures(DBName,drTable["name"].ToString());
                        if (dtTableAttr != null && dtTableAttr.Rows.Count > 0)
                        {
                            foreach (DataRow drAttr in dtTableAttr.Rows)
                            {
                                XmlNode nodeAttr = xmldoc.CreateNode(XmlNodeType.Element, "Attribute", null);
                                (nodeAttr as XmlElement).SetAttribute("mType", "Field");
                                (nodeAttr as XmlElement).SetAttribute("mDescription", "字段：");

                                // Each result column becomes an attribute of the same name, for
                                // example column_id="1" name="Id" type="int" max_length="10".
                                // DBNull values become empty strings through ToString, so a
                                // missing description is stored as an empty attribute.
                                foreach (DataColumn col in dtTableAttr.Columns)
                                {
                                    (nodeAttr as XmlElement).SetAttribute(col.ColumnName, drAttr[col.ColumnName].ToString());
                                }

                                nodeTable.AppendChild(nodeAttr);
                            }
                        }

                        nodeDB.AppendChild(nodeTable);
                    }

                    nodeXmlDeclarationRoot.AppendChild(nodeDB);

                    xmldoc.Save(xmlPath);
                }

                return true;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 备份数据库到xml
        /// </summary>
        /// <param name="arrDBName">数据库名称</param>
        /// <param name="xmlPath">xml路径</param>
        public void BackUpDBToXml(ArrayList arrDBName, string xmlPath)
        {
            // The multi-database form writes one DB element per name into a single file. Unlike
            // the single-database overload, the existing file is deleted before any table list is
            // read. A database without user tables is skipped with no DB element, so a list of
            // empty databases still produces a file holding only an empty Root.
            try
            {
                if(File.Exists(xmlPath))
                    File.Delete(xmlPath);
                string strTemp = Path.GetDirectoryName(xmlPath);
                if (!Directory.Exists(strTemp))
                    Directory.CreateDirectory(strTemp);

                if (Directory.Exists(strTemp))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    XmlNode nodeXmlDeclaration;//xml声明

                    nodeXmlDeclaration = xmldoc.CreateXmlDeclaration("1.0", "utf-8", "");
                    xmldoc.AppendChild(nodeXmlDeclaration);

                    XmlNode nodeXmlDeclarationRoot = xmldoc.CreateElement("Root");
                    xmldoc.AppendChild(nodeXmlDeclarationRoot);

                    // foreach casts each ArrayList item to string, so a non-string entry throws
                    // InvalidCastException.
                    foreach (string strDBName in arrDBName)
                    {
                        DataTable dtUserTable = GetUserTable(strDBName);
                        if (dtUserTable == null || dtUserTable.Rows.Count < 1)
                        {
                            continue;
                        }
                        
                        XmlNode nodeDB = xmldoc.CreateNode(XmlNodeType.Element, "DB", null);
                        (nodeDB as XmlElement).SetAttribute("Name", strDBName);
                        (nodeDB as XmlElement).SetAttribute("NeedCompare", "Y");
                        (nodeDB as XmlElement).SetAttribute("Description", "");

                        foreach (DataRow drTable in dtUserTable.Rows)
                        {
                            XmlNode nodeTable = xmldoc.CreateNode(XmlNodeType.Element, "Object", null);
                            (nodeTable as XmlElement).SetAttribute("Type", "U");
                            (nodeTable as XmlElement).SetAttribute("Name", drTable["name"].ToString());
                            (nodeTable as XmlElement).SetAttribute("Description", "");


                            DataTable dtTableAttr = GetTableColumnsAllFeatures(strDBName,drTable["name"].ToString());
                            if (dtTableAttr != null && dtTableAttr.Rows.Count > 0)
                            {
                                foreach (DataRow drAttr in dtTableAttr.Rows)
                                {
                                    XmlNode nodeAttr = xmldoc.CreateNode(XmlNodeType.Element, "Attribute", null);
                                    (nodeAttr as XmlElement).SetAttribute("mType", "Field");
                                    (nodeAttr as XmlElement).SetAttribute("mDescription", "字段：");

                                    foreach (DataColumn col in dtTableAttr.Columns)
                                    {
                                        (nodeAttr as XmlElement).SetAttribute(col.ColumnName, drAttr[col.ColumnName].ToString());
                                    }

                                    nodeTable.AppendChild(nodeAttr);
                                }
                            }

                            nodeDB.AppendChild(nodeTable);
                        }

                        nodeXmlDeclarationRoot.AppendChild(nodeDB);
                    }

                    xmldoc.Save(xmlPath);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 备份数据库到xml ,目录结构为 SQLCompareXML/DBName/procedure|view
        /// </summary>
        /// <param name="arrDBName">数据库名称</param>
        /// <param name="xmlPath">xml路径</param>
        public void BackUpDBToXml2(ArrayList arrDBName, string xmlPath)
        {
            // Extends the multi-database backup with views and procedures. Every listed database
            // gets a DB element even when it has no tables, and table columns are stored as in
            // BackUpDBToXml. Each view or procedure becomes an Object element whose Description
            // holds a path, relative to the application base directory, to a .sql file with its
            // definition. ReadBackUpXmlToDataTableViewProcedure and ExecuteSqlScriptViewProcedure
            // read that path back and prepend the same base directory.
            try
            {
                // One builder is reused for every view and procedure query and is cleared before
                // each one.
                StringBuilder sbSql = new StringBuilder();

                if (File.Exists(xmlPath))
                    File.Delete(xmlPath);
                // strTemp is later reassigned to the per-database view and procedure folders; only
                // this first value refers to the folder of xmlPath.
                string strTemp = Path.GetDirectoryName(xmlPath);
                if (!Directory.Exists(strTemp))
                    Directory.CreateDirectory(strTemp);

                if (Directory.Exists(strTemp))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    XmlNode nodeXmlDeclaration;//xml声明

                    nodeXmlDeclaration = xmldoc.CreateXmlDeclaration("1.0", "utf-8", "");
                    xmldoc.AppendChild(nodeXmlDeclaration);

                    XmlNode nodeXmlDeclarationRoot = xmldoc.CreateElement("Root");
                    xmldoc.AppendChild(nodeXmlDeclarationRoot);

                    foreach (string strDBName in arrDBName)
                    {
                        XmlNode nodeDB = xmldoc.CreateNode(XmlNodeType.Element, "DB", null);
                        (nodeDB as XmlElement).SetAttribute("Name", strDBName);
                        (nodeDB as XmlElement).SetAttribute("NeedCompare", "Y");
                        (nodeDB as XmlElement).SetAttribute("Description", "");

                        DataTable dtUserTable = GetUserTable(strDBName);
                        if (dtUserTable != null && dtUserTable.Rows.Count > 0)
                        {
                            foreach (DataRow drTable in dtUserTable.Rows)
                            {
                                XmlNode nodeTable = xmldoc.CreateNode(XmlNodeType.Element, "Object", null);
                                (nodeTable as XmlElement).SetAttribute("Type", "U");
                                (nodeTable as XmlElement).SetAttribute("Name", drTable["name"].ToString());
                                (nodeTable as XmlElement).SetAttribute("Description", "");


                                DataTable dtTableAttr = GetTableColumnsAllFeatures(strDBName,drTable["name"].ToString());
                                if (dtTableAttr != null && dtTableAttr.Rows.Count > 0)
                                {
                                    foreach (DataRow drAttr in dtTableAttr.Rows)
                                    {
                                        XmlNode nodeAttr = xmldoc.CreateNode(XmlNodeType.Element, "Attribute", null);
                                        (nodeAttr as XmlElement).SetAttribute("mType", "Field");
                                        (nodeAttr as XmlElement).SetAttribute("mDescription", "字段：");

                                        foreach (DataColumn col in dtTableAttr.Columns)
                                        {
                                            (nodeAttr as XmlElement).SetAttribute(col.ColumnName, drAttr[col.ColumnName].ToString());
                                        }

                                        nodeTable.AppendChild(nodeAttr);
                                    }
                                }

                                nodeDB.AppendChild(nodeTable);
                            }
                        }

                        DataTable dtView = GetUserView(strDBName);
                        if (dtView != null && dtView.Rows.Count > 0)
                        {
                            foreach (DataRow drView in dtView.Rows)
                            {
                                XmlNode nodeView = xmldoc.CreateNode(XmlNodeType.Element, "Object", null);
                                (nodeView as XmlElement).SetAttribute("Type", "V");
                                (nodeView as XmlElement).SetAttribute("Name", drView["name"].ToString());
                                // The relative form is what gets stored; for view vOrders in
                                // database Sales it is SQLCompareXML\Sales\view\vOrders.sql. The
                                // absolute path built next is used only to write the file.
                                string strDescription = string.Format(@"SQLCompareXML\{0}\view\{1}.sql", strDBName, drView["name"].ToString());
                                (nodeView as XmlElement).SetAttribute("Description", strDescription);

                                strDescription = AppDomain.CurrentDomain.BaseDirectory + strDescription;

                                // A folder per database and object kind, created on demand just
                                // before the file is written.
                                strTemp = AppDomain.CurrentDomain.BaseDirectory + string.Format(@"SQLCompareXML\{0}\view", strDBName);

                                sbSql.Clear();
                                
                                sbSql.AppendLine(string.Format(" USE {0} ", strDBName));
                                sbSql.AppendLine(" BEGIN TRY DROP TABLE test_temp END TRY BEGIN CATCH END CATCH; ");
                                sbSql.AppendLine(" create table test_temp ( sql_text text) ");
                                sbSql.AppendLine(string.Format(" insert into test_temp (sql_text) select [text] from sys.syscomments where id= (select top(1) id from sysobjects where xtype='V' and name='{0}') ", EscapeSqlLiteral(drView["name"].ToString())));
                                // A long definition is split over several sys.syscomments rows.
                                // Ordering by colid and concatenating the text values in that
                                // order rebuilds the full CREATE statement.
                                sbSql.AppendLine(string.Format(" select [text] from sys.syscomments where id= (select top(1) id from sysobjects where xtype='V' and name='{0}') order by colid ", EscapeSqlLiteral(drView["name"].ToString())));

                                if (!Directory.Exists(strTemp))
                                    Directory.CreateDirectory(strTemp);

                                // The file is written with Encoding.Default, and
                                // ExecuteSqlScriptViewProcedure reads it back with
                                // Encoding.Default too. Both sides must change together, or
                                // non-ASCII text in definitions is read back differently. An
                                // existing file with the same name is overwritten.
                                File.WriteAllText(strDescription, string.Concat(db.ExecuteDataTable(sbSql.ToString()).Rows.Cast<DataRow>().Select(dr => dr["text"].ToString())), Encoding.Default);
                                
                                nodeDB.AppendChild(nodeView);
                            }
                        }

                        DataTable dtProcedure = GetUserProcedure(strDBName);
                        if (dtProcedure != null && dtProcedure.Rows.Count > 0)
                        {
                            foreach (DataRow drProce in dtProcedure.Rows)
                            {
                                XmlNode nodeProcedure = xmldoc.CreateNode(XmlNodeType.Element, "Object", null);
                                (nodeProcedure as XmlElement).SetAttribute("Type", "P");
                                (nodeProcedure as XmlElement).SetAttribute("Name", drProce["name"].ToString());
                                // Procedures follow the same steps as views, under a procedure
                                // folder instead of view.
                                string strDescription = string.Format(@"SQLCompareXML\{0}\procedure\{1}.sql", strDBName, drProce["name"].ToString());
                                (nodeProcedure as XmlElement).SetAttribute("Description", strDescription);

                                strDescription = AppDomain.CurrentDomain.BaseDirectory + strDescription;

                                strTemp = AppDomain.CurrentDomain.BaseDirectory + string.Format(@"SQLCompareXML\{0}\procedure", strDBName);

                                sbSql.Clear();

                                sbSql.AppendLine(string.Format(" USE {0} ", strDBName));
                                sbSql.AppendLine(" BEGIN TRY DROP TABLE test_temp END TRY BEGIN CATCH END CATCH; ");
                                sbSql.AppendLine(" create table test_temp ( sql_text text )");
                                sbSql.AppendLine(string.Format(" insert into test_temp (sql_text) select [text] from sys.syscomments where id= (select top(1) id from sysobjects where xtype='P' and name='{0}') ", EscapeSqlLiteral(drProce["name"].ToString())));
                                sbSql.AppendLine(string.Format(" select [text] from sys.syscomments where id= (select top(1) id from sysobjects where xtype='P' and name='{0}') order by colid ", EscapeSqlLiteral(drProce["name"].ToString())));

                                if (!Directory.Exists(strTemp))
                                    Directory.CreateDirectory(strTemp);

                                File.WriteAllText(strDescription, string.Concat(db.ExecuteDataTable(sbSql.ToString()).Rows.Cast<DataRow>().Select(dr => dr["text"].ToString())), Encoding.Default);
                                
                                nodeDB.AppendChild(nodeProcedure);
                            }
                        }

                        // The DB element is attached after all its children are built, so within
                        // each database the file lists tables first, then views, then procedures,
                        // each in the name order of its query.
                        nodeXmlDeclarationRoot.AppendChild(nodeDB);
                    }

                    xmldoc.Save(xmlPath);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 读取备份数据库的xml，转换为表结构
        /// </summary>
        public DataTable ReadBackUpXmlToDataTable(string DBName,string xmlPath)
        {
            // Flattens the column entries of one database in the backup XML into rows named like
            // the catalog query's columns, plus table_name. All twelve columns are untyped, so
            // every value is the string read from the attribute. An absent attribute yields an
            // empty string from GetAttribute.
            try
            {
                DataTable dtRetval = new DataTable();
                dtRetval.Columns.Add("table_name");
                dtRetval.Columns.Add("column_id");
                dtRetval.Columns.Add("name");
                dtRetval.Columns.Add("type");
                dtRetval.Columns.Add("max_length");
                dtRetval.Columns.Add("scale");
                dtRetval.Columns.Add("is_nullable");
                dtRetval.Columns.Add("is_primary_key");
                dtRetval.Columns.Add("is_unique");
                dtRetval.Columns.Add("is_identity");
                dtRetval.Columns.Add("default");
                dtRetval.Columns.Add("description");

                // A missing file is not an error; the empty table with its columns is returned.
                if (File.Exists(xmlPath))
                {
                    XmlDocument xml = new XmlDocument();
                    // With XmlResolver cleared, loading does not fetch external resources such as
                    // a DTD named by the document.
                    xml.XmlResolver = null;
                    xml.Load(xmlPath);

                    if (xml != null)
                    {
                        string tableName = "";

                        // GetElementsByTagName finds DB elements at any depth under the root, not
                        // only its direct children.
                        XmlNodeList listNode = xml.DocumentElement.GetElementsByTagName("DB");
                        foreach (XmlNode node in listNode)
                        {
                            XmlElement xeNodeDB = node as XmlElement;
                            if (xeNodeDB != null)
                            {
                                // The match trims the stored Name but not DBName, and it is
                                // case-sensitive. DB elements without a Name, or whose NeedCompare
                                // is anything other than exactly Y, are skipped.
                                if (xeNodeDB.HasAttribute("Name") && xeNodeDB.GetAttribute("Name").Trim() == DBName && xeNodeDB.GetAttribute("NeedCompare") == "Y")
                                {
                                    foreach (XmlNode nodeTable in xeNodeDB.ChildNodes)
                                    {
                                        XmlElement xeNodeTable = nodeTable as XmlElement;
                                        if (xeNodeTable != null && xeNodeTable.GetAttribute("Type") == "U")
                                        {
                                            // Only Object elements of Type U contribute rows. View
                                            // and procedure entries written by BackUpDBToXml2 have
                                            // no Field children and are passed over.
                                            tableName = xeNodeTable.GetAttribute("Name");

                                            foreach (XmlNode nodeAttr in xeNodeTable.ChildNodes)
                                            {
                                                XmlElement xeNodeAttr = nodeAttr as XmlElement;
                                                if (xeNodeAttr != null && xeNodeAttr.GetAttribute("mType") == "Field")
                                                {
                                                    DataRow drNew = dtRetval.NewRow();
                                                    drNew["table_name"] = tableName;
                                                    drNew["column_id"] = xeNodeAttr.GetAttribute("column_id");
                                                    drNew["name"] = xeNodeAttr.GetAttribute("name");
                                                    drNew["type"] = xeNodeAttr.GetAttribute("type");
                                                    drNew["max_length"] = xeNodeAttr.GetAttribute("max_length");
                                                    drNew["scale"] = xeNodeAttr.GetAttribute("scale");
                                                    drNew["is_nullable"] = xeNodeAttr.GetAttribute("is_nullable");
                                                    drNew["is_primary_key"] = xeNodeAttr.GetAttribute("is_primary_key");
                                                    drNew["is_unique"] = xeNodeAttr.GetAttribute("is_unique");
                                                    drNew["is_identity"] = xeNodeAttr.GetAttribute("is_identity");
                                                    drNew["default"] = xeNodeAttr.GetAttribute("default");
                                                    drNew["description"] = xeNodeAttr.GetAttribute("description");

                                                    dtRetval.Rows.Add(drNew);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return dtRetval;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 读取备份数据库的xml,整个xml中的DB
        /// </summary>
        public DataTable ReadBackUpXmlToDataTableDB(string xmlPath)
        {
            // Returns one DBName row per DB element that has a Name attribute, in document order.
            // It does not check NeedCompare and does not remove repeated names. A missing file
            // gives an empty table.
            try
            {
                DataTable dtRetval = new DataTable();
                dtRetval.Columns.Add("DBName");

                if (File.Exists(xmlPath))
                {
                    XmlDocument xml = new XmlDocument();
                    xml.XmlResolver = null;
                    xml.Load(xmlPath);

                    if (xml != null)
                    {
                        XmlNodeList listNode = xml.DocumentElement.GetElementsByTagName("DB");
                        foreach (XmlNode node in listNode)
                        {
                            XmlElement xeNodeDB = node as XmlElement;
                            if (xeNodeDB != null)
                            {
                                if (xeNodeDB.HasAttribute("Name"))
                                {
                                    dtRetval.Rows.Add(new object[] { xeNodeDB.GetAttribute("Name") });
                                }
                            }
                        }
                    }
                }

                return dtRetval;
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 读取备份数据库的xml，转换为表结构
        /// </summary>
        public DataTable ReadBackUpXmlToDataTableViewProcedure(string xmlPath)
        {
            // Lists every view and procedure entry under all DB elements of the file, regardless
            // of NeedCompare, with the relative .sql path taken from the Description attribute.
            // Table entries of Type U are not included.
            try
            {
                DataTable dtRetval = new DataTable();
                dtRetval.Columns.Add("DBName");
                dtRetval.Columns.Add("ObjectName");
                dtRetval.Columns.Add("ObjectType");
                dtRetval.Columns.Add("SqlFilePath");

                if (File.Exists(xmlPath))
                {
                    XmlDocument xml = new XmlDocument();
                    xml.XmlResolver = null;
                    xml.Load(xmlPath);

                    if (xml != null)
                    {
                        string DBName = "";
                        string sObjName = "";
                        string sObjType = "";
                        string sSqlFilePath = "";

                        XmlNodeList listNode = xml.DocumentElement.GetElementsByTagName("DB");
                        foreach (XmlNode node in listNode)
                        {
                            XmlElement xeNodeDB = node as XmlElement;
                            if (xeNodeDB != null && xeNodeDB.HasAttribute("Name"))
                            {
                                // The name of the enclosing DB element is copied onto each object
                                // row beneath it.
                                DBName = xeNodeDB.GetAttribute("Name");
                               
                                foreach (XmlNode nodeTable in xeNodeDB.ChildNodes)
                                {
                                    XmlElement xeNodeTable = nodeTable as XmlElement;
                                    if (xeNodeTable != null && (xeNodeTable.GetAttribute("Type") == "V" 
                                        || xeNodeTable.GetAttribute("Type") == "P"))
                                    {
                                        sObjName = xeNodeTable.GetAttribute("Name");
                                        sObjType = xeNodeTable.GetAttribute("Type");
                                        sSqlFilePath = xeNodeTable.GetAttribute("Description");

                                        dtRetval.Rows.Add(new object[] { DBName, sObjName, sObjType, sSqlFilePath });
                                    }
                                }
                            }
                        }
                    }
                }

                return dtRetval;
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 获取数据库和备份数据库中的差异
        /// </summary>
        public DataTable GetDifference(string DBName, ref DataTable pDtSource)
        {
            // Reads the backup rows for DBName, hands them with an insert command to
            // db.GetDifference and returns the table that call produces. The ref parameter is
            // overwritten with the backup rows, because GenerateSqlToSynchronise needs them to
            // build CREATE TABLE scripts.
            try
            {
                DataTable dtRetVal = new DataTable();

                StringBuilder strSql = new StringBuilder();

                // The command inserts into the global temporary table ##t1. It does not create
                // that table itself and is given no connection here.
                strSql.AppendLine(@" insert into ##t1 ( table_name ,
column_id ,
name,
[type],
max_length,
scale ,
is_nullable ,
is_primary_key,
is_unique,
is_identity,
[default],
[description] ) values (
@table_name ,
@column_id ,
@name,
@type,
@max_length,
@scale ,
@is_nullable ,
@is_primary_key,
@is_unique,
@is_identity,
@default,
@description
) ");

                SqlCommand cmd = new SqlCommand(strSql.ToString());
                
                // The fourth argument is the SourceColumn, which ties each parameter to the
                // DataTable column of that name. These names match the columns
                // ReadBackUpXmlToDataTable creates, so renaming a column there requires the same
                // change here.
                cmd.Parameters.Add("@table_name", SqlDbType.VarChar, 100, "table_name");    
                cmd.Parameters.Add("@column_id", SqlDbType.Int, 4, "column_id");    
                cmd.Parameters.Add("@name", SqlDbType.VarChar, 100, "name");    
                cmd.Parameters.Add("@type", SqlDbType.VarChar, 100, "type");    
                cmd.Parameters.Add("@max_length", SqlDbType.Int, 4, "max_length");    
                cmd.Parameters.Add("@scale", SqlDbType.Int, 4, "scale");    
                cmd.Parameters.Add("@is_nullable", SqlDbType.VarChar, 4, "is_nullable");    
                cmd.Parameters.Add("@is_primary_key", SqlDbType.Int, 4, "is_primary_key");
                cmd.Parameters.Add("@is_unique", SqlDbType.Int, 4, "is_unique");    
                cmd.Parameters.Add("@is_identity", SqlDbType.Int, 4, "is_identity");    
                cmd.Parameters.Add("@default", SqlDbType.VarChar, 100, "default");    
                cmd.Parameters.Add("@description", SqlDbType.NVarChar, 200, "description");

                // The backup file path comes from Mtd.XmlPathSQLStructure, not from a parameter.
                pDtSource = ReadBackUpXmlToDataTable(DBName, Mtd.XmlPathSQLStructure);

                dtRetVal = db.GetDifference(pDtSource, cmd,DBName);

                return dtRetVal;
            }
            catch
            {
                throw;
            }
        }  

        /// <summary>
        /// 生成创建表脚本
        /// </summary>
        private string GenSqlCreateTable(string table_name,DataTable dtSource)
        {
            // Builds a CREATE TABLE script for one table from the backup rows in dtSource. Each
            // column is written as [name] type, followed by a size and constraint keywords. Column
            // descriptions are collected into sp_addextendedproperty calls that come after the
            // closing parenthesis.
            StringBuilder sbTableExtPro = new StringBuilder();
            StringBuilder strValue = new StringBuilder();
            strValue.AppendLine(string.Format("create table [{0}] (", table_name));
            
            DataView dv = new DataView(dtSource);
            // dtSource holds every table of the database, so the filter narrows it to this table
            // before anything is written.
            dv.RowFilter = string.Format("table_name = '{0}'",table_name);
            dv.Sort = "column_id";
            DataTable dtTemp = dv.ToTable();
            // The key rows decide the form of the primary key. With one key column the keyword is
            // written inline on that column; with several, the inline keyword is suppressed and a
            // composite constraint is added after the last column.
            DataRow[] drKeys = dtTemp.Select("is_primary_key = '1'");
            string type = "";
            // bFirst is false only before the first column, so the separating comma goes before
            // every column except the first.
            bool bFirst = false;

            foreach(DataRow drColumn in dtTemp.Rows)
            {
                if (bFirst)
                {
                    strValue.Append(" , ");
                }
                else
                {
                    bFirst = true;
                }
                // The type is written with its stored case, while the size decision below uses the
                // lower-cased copy.
                strValue.AppendFormat(" [{0}] {1}", drColumn["name"].ToString(),drColumn["type"].ToString());

                type = drColumn["type"].ToString().ToLower();

                if (sqlType.IndexOf(type) < 0)
                {
                    // decimal and numeric take (precision,scale), and max_length already holds the
                    // precision, so max_length 18 with scale 2 gives decimal(18,2).
                    if (type == "decimal" || type == "numeric")
                    {
                        if (drColumn["max_length"].ToString().Trim() == "-1")
                        {
                            strValue.AppendFormat("({0},{1}) ", "MAX", drColumn["scale"].ToString());
                        }
                        else
                        {
                            strValue.AppendFormat("({0},{1}) ", drColumn["max_length"].ToString(), drColumn["scale"].ToString());
                        }
                    }
                    else if (type == "nchar" || type == "nvarchar" || type == "ntext")
                    {
                        // nchar and nvarchar lengths are stored in bytes at two per character, so
                        // a stored 100 is written as (50), and -1 is written as (MAX).
                        if (drColumn["max_length"].ToString().Trim() == "-1")
                        {
                            strValue.AppendFormat("({0}) ", "MAX");
                        }
                        else
                        {
                            strValue.AppendFormat("({0}) ", int.Parse(drColumn["max_length"].ToString()) / 2);
                        }
                    }
                    else
                    {
                        // Other sized types, such as varchar, char, varbinary or float, use the
                        // stored value unchanged. varchar with max_length 20 gives (20), and -1
                        // gives (MAX).
                        if (drColumn["max_length"].ToString().Trim() == "-1")
                        {
                            strValue.AppendFormat("({0}) ", "MAX");
                        }
                        else
                        {
                            strValue.AppendFormat("({0}) ", drColumn["max_length"].ToString());
                        }
                    }
                }

                // is_nullable is compared as text: only "0" adds not null, and any other value
                // adds nothing.
                if (drColumn["is_nullable"].ToString() == "0")
                {
                    strValue.Append(" not null ");
                }
                if (drColumn["is_primary_key"].ToString() == "1" && drKeys.Length == 1)
                {
                    strValue.Append(" primary key ");
                }
                // Identity is written as identity(1,1) in every case, because the XML stores no
                // seed or increment.
                if (drColumn["is_identity"].ToString() == "1")
                {
                    strValue.Append(" identity(1,1) ");
                }
                if (drColumn["is_unique"].ToString() == "1")
                {
                    strValue.Append(" unique ");
                }

                // The default text is appended unquoted as stored, since the catalog definition
                // already carries its own parentheses and quotes.
                if (!string.IsNullOrWhiteSpace(drColumn["default"].ToString()))
                {
                    strValue.AppendFormat(@" default {0} ", drColumn["default"].ToString());
                }

                if (!string.IsNullOrWhiteSpace(drColumn["description"].ToString()))
                {
                    // Only the description is quote-escaped for its literal. The schema argument
                    // is fixed to dbo.
                    sbTableExtPro.AppendLine(string.Format(" exec sp_addextendedproperty N'MS_Description', N'{0}', N'user', N'dbo', N'table', N'{1}', N'column', N'{2}' ", EscapeSqlLiteral(drColumn["description"].ToString()), table_name, drColumn["name"].ToString()));
                }
            }

            if (drKeys.Length > 1)
            {
                // Example: key rows Id and Code add " , primary key ([Id],[Code]) " after the last
                // column.
                strValue.AppendFormat(" , primary key ({0}) ", string.Join(",", drKeys.Select(dr => "[" + dr["name"].ToString() + "]")));
            }

            strValue.AppendLine(" ) ");
            // The extended property calls follow the closing parenthesis because a column must
            // exist before a description can be attached to it.
            strValue.AppendLine(sbTableExtPro.ToString());

            return strValue.ToString();
        }

        /// <summary>
        /// 删除主键
        /// </summary>
        public void DeletePrimaryKey(string DBName, string table_name)
        {
            // Drops the primary key of table_name in DBName at once. The constraint name is looked
            // up in sysobjects when the batch runs, and the drop is built as a string for exec
            // because ALTER TABLE needs the name as an identifier, not a variable. A table with no
            // primary key leaves @Pk null, and nothing is dropped.
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(@" use [{0}] ", DBName);
                strSql.AppendFormat(@" 
Declare @Pk varChar(100);
Select @Pk=Name from sysobjects where Parent_Obj=OBJECT_ID('{0}') and xtype='PK';
if @Pk is not null
begin
    exec('Alter table [{0}] Drop ['+ @Pk + ']')
end 
 ", table_name);

                db.ExecuteScalar(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 生成 删除主键 脚本
        /// </summary>
        private string GenSqlDeletePrimaryKey(string table_name)
        {
            // Returns the same drop batch as DeletePrimaryKey, without the use prefix and without
            // running it. Callers embed it in a larger script that runs in the target database.
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(@" 
Declare @Pk varChar(100);
Select @Pk=Name from sysobjects where Parent_Obj=OBJECT_ID('{0}') and xtype='PK';
if @Pk is not null
begin
    exec('Alter table [{0}] Drop ['+ @Pk + ']')
end
", table_name);

                return strSql.ToString();
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// 生成 删除唯一索引 脚本
        /// </summary>
        private string GenSqlDeleteUnique(string table_name,string column_name)
        {
            // Returns a batch that finds the first UQ constraint whose backing index includes
            // column_name and drops it by name through exec. When the column has no such
            // constraint, @uq stays null and the batch does nothing. A multi-column unique
            // constraint that includes the column is dropped as a whole.
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(@" 
declare @uq varchar(100)
select top(1) @uq = i.name
	from sysindexes i 
	join sysindexkeys k on i.id = k.id and i.indid = k.indid 
	join sysobjects o on i.id = o.id 
	join syscolumns c on i.id=c.id and k.colid = c.colid 
	where o.xtype='U' and o.name='{0}'
	and exists(select 1 from sysobjects where xtype = 'UQ' and parent_obj=i.id and name = i.name) 
	and c.name = '{1}'

if @uq is not null
begin
    exec('alter table [{0}] drop constraint ['+ @uq + ']')
end
", table_name, column_name);

                return strSql.ToString();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 生成 删除默认值 脚本
        /// </summary>
        private string GenSqlDeleteDefault(string table_name, string column_name)
        {
            // Returns a batch that links the table's sysconstraints rows to the named column by
            // colid, takes the first linked constraint object and drops it through exec. The name
            // is known only when the batch runs. When nothing is linked to the column, the batch
            // does nothing, so it can be emitted without first checking for a default.
            try
            {
                StringBuilder strSql = new StringBuilder();

                strSql.AppendFormat(@" 
Declare @default varChar(100);
select top(1) @default=c.name from 
( select * from sysconstraints where id=object_id('{0}') 
 ) a 
inner join
( select * from syscolumns where name='{1}' and id=object_id('{0}') 
 ) b on a.colid=b.colid
inner join
( select * from sysobjects where parent_obj=object_id('{0}') 
) c on a.constid=c.id 
where a.id=object_id('{0}') 
and b.name='{1}'

if @default is not null
begin
    exec('Alter table [{0}] Drop constraint ['+ @default + ']')
end
", table_name, column_name);

                return strSql.ToString();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 生成 删除自增长约束 脚本
        /// </summary>
        public string GenSqlDeleteIdentity(string table_name)
        {
            // Returns a batch that removes the identity property from the table's identity column
            // by adding id_new int, copying the values, dropping the original column and renaming
            // id_new to the original name. The column comes back as int at the end of the column
            // order. A table without an identity column makes the batch do nothing.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(string.Format(@"
declare @column_name varchar(100)

select @column_name=t1.name from sys.identity_columns t2
left join sys.columns t1 
on t2.object_id = t1.object_id and t2.column_id=t1.column_id
 join sys.tables t3 on t1.object_id=t3.object_id 
where t3.name = '{0}'

if @column_name is not null
begin
	alter table [{0}] add id_new int
	exec('update [{0}] set id_new=[' + @column_name + ']')
	exec('alter table [{0}] drop column [' + @column_name + ']')
	exec sp_rename '{0}.id_new', @column_name, 'Column'
end
", table_name));

            return strSql.ToString();
        }


        /// <summary>
        /// 生成 添加自增长约束 脚本
        /// </summary>
        public string GenSqlAddIdentity(string DBName,string table_name, string column_name,bool is_primary_key)
        {
            // Returns a batch that rebuilds column_name as an identity column: it adds c6_new int
            // identity, drops the old column and renames c6_new to the old name. SQL Server fills
            // the new column with fresh identity values, so the old column's values are not
            // carried over. The leading try/catch drops a leftover c6_new, so a repeated run does
            // not fail on it.
            try
            {
                StringBuilder strSql = new StringBuilder();

                string sSqlDeletePrimaryKey = "";
                string sSqlAddPrimaryKey = "";
                // A primary key on the column must be dropped before the column itself. Its name
                // is read now, at generation time, from DBName and embedded as a fixed name. The
                // key is then re-created afterwards as pk_<table> on the renamed column. If no key
                // is found, both parts stay empty.
                if (is_primary_key)
                {
                    strSql.AppendLine(string.Format("use {0}; Select Name from sysobjects where Parent_Obj=OBJECT_ID('{1}') and xtype='PK' ", DBName,table_name));
                    object obj = db.ExecuteScalar(strSql.ToString());
                    if (obj != null)
                    {
                        sSqlDeletePrimaryKey = string.Format("Alter table [{0}] Drop [{1}]", table_name, obj.ToString());
                        sSqlAddPrimaryKey = string.Format("ALTER Table [{0}] ADD CONSTRAINT [pk_{0}] PRIMARY KEY ( [{1}] )", table_name, column_name);
                    }
                }

                // The lookup query is cleared so that the returned text holds only the script.
                strSql.Clear();
                strSql.AppendLine(string.Format(@"
begin try alter table [{0}] drop column c6_new end try begin catch end catch
alter table [{0}] add c6_new int identity
-- 如果是主键，先删除主键，然后在 rename之后再加上主键
 {1}
alter table [{0}] drop column [{2}]
exec sp_rename '{0}.c6_new', '{2}', 'Column'
 {3}
", table_name,sSqlDeletePrimaryKey, column_name, sSqlAddPrimaryKey));

                return strSql.ToString();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 生成 添加字段 脚本
        /// </summary>
        private string GenSqlAddField(DataRow drDifference)
        {
            try
            {
                // Builds the ALTER TABLE ADD script for a column whose wanted definition is held
                // in the columns ending in 1. When the new column is to be the primary key or
                // identity, the table's current primary key or identity column is removed first,
                // since a table can hold only one of each.
                StringBuilder sbSql = new StringBuilder();
                StringBuilder sbExtPro = new StringBuilder();
                DataRow dr = drDifference;

                if (dr["is_primary_key1"].ToString() == "1")
                {
                    sbSql.AppendLine(GenSqlDeletePrimaryKey(dr["table_name1"].ToString()));
                }
                if (dr["is_identity1"].ToString() == "1")
                {
                    sbSql.AppendLine(GenSqlDeleteIdentity(dr["table_name1"].ToString()));
                }

                string table_name = drDifference["table_name1"].ToString();
                string type = drDifference["type1"].ToString().ToLower();

                // The type is written lower-cased here, unlike GenSqlCreateTable, but the size
                // rules that follow are the same.
                sbSql.AppendFormat(" ALTER TABLE [{0}] ADD [{1}] {2} ", drDifference["table_name1"].ToString(), drDifference["name1"].ToString(), type);

                if (sqlType.IndexOf(type) < 0)
                {
                    if (type == "decimal" || type == "numeric")
                    {
                        if (dr["max_length1"].ToString().Trim() == "-1")
                        {
                            sbSql.AppendFormat("({0},{1}) ", "MAX", dr["scale1"].ToString());
                        }
                        else
                        {
                            sbSql.AppendFormat("({0},{1}) ", dr["max_length1"].ToString(), dr["scale1"].ToString());
                        }
                    }
                    else if (type == "nchar" || type == "nvarchar" || type == "ntext")
                    {
                        if (dr["max_length1"].ToString().Trim() == "-1")
                        {
                            sbSql.AppendFormat("({0}) ", "MAX");
                        }
                        else
                        {
                            sbSql.AppendFormat("({0}) ", int.Parse(dr["max_length1"].ToString()) / 2);
                        }
                    }
                    else
                    {
                        if (dr["max_length1"].ToString().Trim() == "-1")
                        {
                            sbSql.AppendFormat("({0}) ", "MAX");
                        }
                        else
                        {
                            sbSql.AppendFormat("({0}) ", dr["max_length1"].ToString());
                        }
                    }
                }

                // Adding a not null column to a table that already holds rows succeeds only when a
                // default is also given, and any default is appended to this same statement below.
                if (dr["is_nullable1"].ToString() == "0")
                {
                    sbSql.Append(" not null ");
                }
                if (dr["is_primary_key1"].ToString() == "1")
                {
                    sbSql.Append(" primary key ");
                }
                if (dr["is_identity1"].ToString() == "1")
                {
                    sbSql.Append(" identity(1,1) ");
                }
                if (dr["is_unique1"].ToString() == "1")
                {
                    sbSql.Append(" unique ");
                }

                if (!string.IsNullOrWhiteSpace(dr["default1"].ToString()))
                {
                    sbSql.AppendFormat(@" default {0} ", dr["default1"].ToString());
                }

                // The description goes into a separate sp_addextendedproperty call after the ALTER
                // statement.
                if (!string.IsNullOrWhiteSpace(dr["description1"].ToString()))
                {
                    sbExtPro.AppendLine(string.Format(" exec sp_addextendedproperty N'MS_Description', N'{0}', N'user', N'dbo', N'table', N'{1}', N'column', N'{2}' ", EscapeSqlLiteral(dr["description1"].ToString()), table_name, dr["name1"].ToString()));
                }

                sbSql.AppendLine(sbExtPro.ToString());

                return sbSql.ToString();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 生成 更新字段 脚本
        /// </summary>
        private string GenSqlUpdateField(string DBName,DataRow drDifference)
        {
            // Builds the script for a column present on both sides whose attributes differ. The
            // columns ending in 1 are treated as the values to reach, and those ending in 2 as the
            // values now in place: the script drops what the 2 values describe and writes the 1
            // values. Each attribute is checked on its own, so one difference row can add
            // statements for several attributes.
            try
            {
                DataRow dr = drDifference;          
                StringBuilder sbSql = new StringBuilder();
                string type = drDifference["type1"].ToString().ToLower();
                string table_name = dr["table_name1"].ToString();
                
                // 无法直接修改类型、约束、长度、默认值 ；      
                if (drDifference["type1"].ToString() != drDifference["type2"].ToString()
                    || drDifference["max_length1"].ToString() != drDifference["max_length2"].ToString()
                    || drDifference["scale1"].ToString() != drDifference["scale2"].ToString()
                    || drDifference["is_nullable1"].ToString() != drDifference["is_nullable2"].ToString())
                {
                    // ALTER COLUMN fails on a column bound by a default, primary key or unique
                    // constraint. Whichever of these the current column has is therefore dropped
                    // first, and these flags record it so it can be re-created after the alter.
                    bool is_default2 = false;
                    bool is_pri_key2 = false;
                    bool is_unique2 = false;

                    if (!string.IsNullOrWhiteSpace(dr["default2"].ToString()))
                    {
                        sbSql.AppendLine(GenSqlDeleteDefault(table_name, dr["name1"].ToString()));
                        sbSql.AppendLine("");
                        is_default2 = true;
                    }

                    if (dr["is_primary_key2"].ToString().Trim() == "1")
                    {
                        sbSql.AppendLine(GenSqlDeletePrimaryKey(table_name));
                        sbSql.AppendLine("");
                        is_pri_key2 = true;
                    }

                    if (dr["is_unique2"].ToString().Trim() == "1")
                    {
                        sbSql.AppendLine(GenSqlDeleteUnique(table_name, dr["name1"].ToString()));
                        sbSql.AppendLine("");
                        is_unique2 = true;
                    }

                    // For example, type1 nvarchar with max_length1 100 and is_nullable1 0 produces
                    // alter column [x] nvarchar(50) not null.
                    sbSql.Append(string.Format(" alter table [{0}] alter column [{1}] {2} ",
                        drDifference["table_name1"].ToString(),
                        drDifference["name1"].ToString(),
                        drDifference["type1"].ToString()));

                    if (sqlType.IndexOf(type) < 0)
                    {
                        if (type == "decimal" || type == "numeric")
                        {
                            if (dr["max_length1"].ToString().Trim() == "-1")
                            {
                                sbSql.AppendFormat("({0},{1}) ", "MAX", dr["scale1"].ToString());
                            }
                            else
                            {
                                sbSql.AppendFormat("({0},{1}) ", dr["max_length1"].ToString(), dr["scale1"].ToString());
                            }
                        }
                        else if (type == "nchar" || type == "nvarchar" || type == "ntext")
                        {
                            if (dr["max_length1"].ToString().Trim() == "-1")
                            {
                                sbSql.AppendFormat("({0}) ", "MAX");
                            }
                            else
                            {
                                sbSql.AppendFormat("({0}) ", int.Parse(dr["max_length1"].ToString()) / 2);
                            }
                        }
                        else
                        {
                            if (dr["max_length1"].ToString().Trim() == "-1")
                            {
                                sbSql.AppendFormat("({0}) ", "MAX");
                            }
                            else
                            {
                                sbSql.AppendFormat("({0}) ", dr["max_length1"].ToString());
                            }
                        }
                    }

                    // Nullability is stated in every case here: "1" writes null, and any other
                    // value, including empty, writes not null.
                    if (dr["is_nullable1"].ToString() == "1")
                    {
                        sbSql.Append(" null ");
                    }
                    else
                    {
                        sbSql.Append(" not null ");
                    }

                    sbSql.AppendLine("");

                    // The key is re-created under the name pk_<table> with this column alone.
                    if (is_pri_key2 == true)
                    {
                        sbSql.AppendLine(string.Format("ALTER Table [{0}] ADD CONSTRAINT [pk_{0}] PRIMARY KEY ( [{1}] )", table_name,dr["name1"].ToString()));
                    }

                    if (is_unique2 == true)
                    {
                        sbSql.AppendLine(string.Format(" alter table [{0}] add constraint [uq_{1}] unique ([{1}]) ", table_name, dr["name1"].ToString()));
                    }

                    if (is_default2 == true)
                    {
                        // The old default (default2) is restored here. When default1 differs, the
                        // default block below drops it again and adds default1, so the final state
                        // follows the 1 values.
                        sbSql.AppendLine(string.Format(" ALTER TABLE [{0}] add DEFAULT {1} for [{2}] WITH VALUES  ", table_name, dr["default2"].ToString(), dr["name1"].ToString()));
                    }
                }


                // 默认值为 不相同
                if (drDifference["default1"].ToString() != drDifference["default2"].ToString())
                {
                    // The drop is emitted even when the current column has no default, in which
                    // case it does nothing. An empty default1 leaves the column without a default.
                    sbSql.AppendLine(GenSqlDeleteDefault(table_name, dr["name1"].ToString()));
                    sbSql.AppendLine("");

                    if (!string.IsNullOrWhiteSpace(dr["default1"].ToString()))
                    {
                        sbSql.AppendLine(string.Format(" ALTER TABLE [{0}] add DEFAULT {1} for [{2}] WITH VALUES  ", table_name, dr["default1"].ToString(), dr["name1"].ToString()));
                    }
                }

                // 主键为 不相同
                if (drDifference["is_primary_key1"].ToString() != drDifference["is_primary_key2"].ToString())
                {
                    // The table's primary key is dropped whichever side had it, and it is re-added
                    // on this column only when is_primary_key1 is "1".
                    sbSql.AppendLine(GenSqlDeletePrimaryKey(table_name));
                    sbSql.AppendLine("");

                    if (dr["is_primary_key1"].ToString() == "1")
                    {
                        sbSql.AppendLine(string.Format("ALTER Table [{0}] ADD CONSTRAINT [pk_{0}] PRIMARY KEY ( [{1}] )", table_name, dr["name1"].ToString()));
                    }
                }

                // 唯一性为 不相同
                if (drDifference["is_unique1"].ToString() != drDifference["is_unique2"].ToString())
                {
                    if (dr["is_unique1"].ToString() == "1")
                    {
                        sbSql.AppendLine(string.Format(" alter table [{0}] add constraint [uq_{1}] unique ([{1}]) ", table_name, dr["name1"].ToString()));
                    }
                    else
                    {
                        sbSql.AppendLine(GenSqlDeleteUnique(table_name, dr["name1"].ToString()));
                        sbSql.AppendLine("");
                    }
                }

                // 自增长为 不相同
                if (drDifference["is_identity1"].ToString() != drDifference["is_identity2"].ToString())
                {
                    // Identity is first removed from whatever column has it. When is_identity1 is
                    // "1", GenSqlAddIdentity then rebuilds this column as identity, also handling
                    // the primary key when this column is flagged as one.
                    sbSql.AppendLine(GenSqlDeleteIdentity(table_name));
                    sbSql.AppendLine("");

                    if (dr["is_identity1"].ToString() == "1")
                    {
                        bool bPrimaryKey = dr["is_primary_key1"].ToString() == "1";
                        sbSql.AppendLine(GenSqlAddIdentity(DBName, table_name, dr["name1"].ToString(), bPrimaryKey));
                        sbSql.AppendLine("");
                    }
                }

                // 描述为 不相同
                if (drDifference["description1"].ToString() != drDifference["description2"].ToString())
                {
                    // sp_addextendedproperty is used when the current description is DBNull, and
                    // sp_updateextendedproperty otherwise. Only the new text is quote-escaped; the
                    // column name is passed unquoted as the last argument.
                    sbSql.AppendLine(string.Format(" EXEC {3} 'MS_Description','{0}','user',dbo,'table','{1}','column',{2} ", EscapeSqlLiteral(dr["description1"].ToString()), table_name, dr["name1"].ToString(),
                        dr["description2"] == DBNull.Value ? "sp_addextendedproperty" : "sp_updateextendedproperty"));
                    sbSql.AppendLine("");
                }


                sbSql.AppendLine("");

                return sbSql.ToString();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 生成要执行的sql
        /// </summary>
        public DataTable GenerateSqlToSynchronise(string DBName,DataTable dtDifference, DataTable dtSource)
        {
            try
            {
                // Turns each difference row into one script row that carries the difference's guid
                // and DBName, and returns all of them after a leading row.
                DataTable dtRetval = new DataTable();
                dtRetval.Columns.Add("guid");
                dtRetval.Columns.Add("sql");
                dtRetval.Columns.Add("DBName");

                StringBuilder sbSql = new StringBuilder();
                sbSql.AppendLine(string.Format(" use {0} ", DBName));

                // The leading row, with guid "1", holds only a use statement. The rows that follow
                // carry no use of their own, and the Execute methods add a use prefix to every
                // row.
                dtRetval.Rows.Add(new object[] { "1", sbSql.ToString(),DBName });

                if (dtDifference != null && dtDifference.Rows.Count > 0)
                {
                    foreach (DataRow r in dtDifference.Rows)
                    {
                        DataRow dr = dtRetval.NewRow();
                        
                        dr["guid"] = r["guid"].ToString();
                        dr["DBName"] = DBName;
                        // Only the text before the first colon selects the case, so a value
                        // starting with 5: picks case 5.
                        string[] sArrDifferenceType = r["difference_type"].ToString().Trim().Split(':');
                        switch (sArrDifferenceType[0].Trim())
                        {
                            case "1":       // 左侧没有该表结构(右侧多出表结构)
                                // 获得创建表的脚本
                                dr["sql"] = GenSqlCreateTable(r["table_name1"].ToString(),dtSource); 
                                dtRetval.Rows.Add(dr);
                                break;
                            // Cases 2 and 4 produce no row, so those differences never get a
                            // script and, through GenSqlScript, never appear in the returned
                            // compare result.
                            case "2":       // 右侧没有该表结构(左侧多处表结构)
                                break;
                            case "3":       // 左侧没有该字段(右侧多出字段)
                                dr["sql"] = GenSqlAddField(r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "4":       // 右侧没有该字段(左侧多出字段)
                                // 忽略
                                break;
                            // Cases 5 to 13 all call GenSqlUpdateField, which compares every
                            // attribute pair itself; the code here only decides that a row is
                            // produced.
                            case "5":       // ★该字段 类型 有差异
                                dr["sql"] = GenSqlUpdateField(DBName,r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "6":       // ★该字段 长度 有差异
                                dr["sql"] = GenSqlUpdateField(DBName, r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "7":       // ★该字段 精度 有差异
                                dr["sql"] = GenSqlUpdateField(DBName, r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "8":       // ★该字段 主键 有差异
                                dr["sql"] = GenSqlUpdateField(DBName, r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "9":       // ★该字段 唯一性 有差异
                                dr["sql"] = GenSqlUpdateField(DBName, r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "10":       // ★该字段 自增长 有差异
                                dr["sql"] = GenSqlUpdateField(DBName, r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "11":       // ★该字段 必填性 有差异
                                dr["sql"] = GenSqlUpdateField(DBName, r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "12":       // ★该字段 默认值 有差异
                                dr["sql"] = GenSqlUpdateField(DBName, r);
                                dtRetval.Rows.Add(dr);
                                break;
                            case "13":       // ★该字段 描述 有差异
                                dr["sql"] = GenSqlUpdateField(DBName, r);
                                dtRetval.Rows.Add(dr);
                                break;
                        }
                    }
                }

                return dtRetval;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 得到没一个数据库的同步脚本
        /// </summary>
        public DataTable GenSqlScript(string DBName)
        {
            try
            {
                // GetDifference replaces dtSource with the backup rows that
                // GenerateSqlToSynchronise needs for CREATE TABLE scripts, so the empty table
                // created here is never read.
                DataTable dtSource =  new DataTable();

                DataTable dtDifferences = GetDifference(DBName,ref dtSource);
                
                DataTable dtSql = null;
                dtSql = GenerateSqlToSynchronise(DBName, dtDifferences, dtSource);

                return dtSql;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 得到需要同步的sql语句
        /// </summary>
        public DataTable GenSqlScript(ArrayList arrDBName,ref DataTable dtCompareResult)
        {
            // Compares each listed database in turn. All script rows are gathered into one table
            // and all difference rows into dtCompareResult, and the first database's tables become
            // the accumulators that later ones are merged into. At the end, dtCompareResult is
            // replaced with a string-only table that pairs each difference with its script.
            DataTable dtRetval = null;

            dtCompareResult = null;

            foreach (string DBName in arrDBName)
            {
                DataTable dtSource = new DataTable();

                DataTable dtCompareTemp = GetDifference(DBName, ref dtSource);

                DataTable dtSql = GenerateSqlToSynchronise(DBName, dtCompareTemp, dtSource);

                if (dtSql != null)
                {
                    if (dtRetval == null)
                    {
                        dtRetval = dtSql;
                    }
                    else
                    {
                        dtRetval.Merge(dtSql);
                    }
                }

                if (dtCompareTemp != null)
                {
                    if (dtCompareResult == null)
                    {
                        dtCompareResult = dtCompareTemp;
                    }
                    else
                    {
                        dtCompareResult.Merge(dtCompareTemp);
                    }
                }
            }

            // The columns of dtTemp are the difference columns followed by sql and DBName from the
            // script table; guid appears once because both tables have it.
            DataTable dtTemp = new DataTable();
            foreach (DataColumn col in dtCompareResult.Columns)
            {
                dtTemp.Columns.Add(col.ColumnName);
            }
            
            foreach (DataColumn col in dtRetval.Columns)
            {
                if (!dtTemp.Columns.Contains(col.ColumnName))
                {
                    dtTemp.Columns.Add(col.ColumnName);
                }
            }

            // The join matches the Guid-typed guid of a difference with the string guid of a
            // script row. The use rows with guid "1" never match, and differences that produced no
            // script drop out.
            var tableBind  = from tableSource in dtCompareResult.AsEnumerable()
                             join tableTarget in dtRetval.AsEnumerable()
                             on tableSource.Field<Guid>("guid").ToString() equals tableTarget.Field<string>("guid")
                             select new { c = tableSource, r = tableTarget };
            
            DataTable dtCompare = dtCompareResult.Copy();

            tableBind.ToList().ForEach(q =>
                {
                    DataRow drNew = dtTemp.NewRow();
                    foreach (DataColumn col in dtCompare.Columns)
                    {
                        // Every value is stored as text, and DBNull becomes an empty string
                        // because Field<object> returns null for it.
                        if (col.ColumnName == "guid")
                            drNew[col.ColumnName] = q.c.Field<Guid>(col.ColumnName).ToString();
                        else
                            drNew[col.ColumnName] = q.c.Field<object>(col.ColumnName) == null ? "" : q.c.Field<object>(col.ColumnName).ToString();
                    }
                    foreach (DataColumn col in dtRetval.Columns)
                    {
                        if (col.ColumnName != "guid")
                            drNew[col.ColumnName] = q.r.Field<string>(col.ColumnName);
                    }
                    dtTemp.Rows.Add(drNew);
                }
            );

            // The caller's reference now points at the joined table, and the merged difference
            // table is dropped.
            dtCompareResult = dtTemp;

            return dtRetval;
        }

        /// <summary>
        /// 执行同步脚本到数据库（每条脚本一个事务）
        /// </summary>
        public bool ExecuteSqlScript(ArrayList arrDBName,ref DataTable dtCompareResult)
        {
            // Generates scripts for all listed databases and runs each script row as its own call
            // to db.ExecuteSqlTran_1, the use rows included. A failing row sets the result to
            // false, but later rows still run.
            try
            {
                ArrayList arrSql = new ArrayList();

                bool bResult = true;

                DataTable dtSql = GenSqlScript(arrDBName,ref dtCompareResult);
                foreach (DataRow drSql in dtSql.Rows)
                {
                    arrSql.Clear();
                    // Doubling any ] keeps the name a single bracketed identifier, and the script
                    // text follows the use statement in the same string.
                    arrSql.Add(string.Format(" use [{0}] ", drSql["DBName"].ToString().Replace("]", "]]")) + drSql["sql"].ToString());
                    
                    if (!db.ExecuteSqlTran_1(arrSql))
                    {
                        bResult = false;
                    }
                }

                return bResult;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 执行脚本到数据库
        /// </summary>
        public bool ExecuteSqlScript2(ArrayList arrDBName, ref DataTable dtCompareResult)
        {
            // Runs the same scripts one row at a time through db.ExecuteScalar. Each exception is
            // caught so that later rows still run; it is logged twice, once with the script text
            // under DataChange and once as the exception itself under UI, and it makes the method
            // return false. Errors while generating the scripts are not caught here.
            bool bResult = true;

            DataTable dtSql = GenSqlScript(arrDBName, ref dtCompareResult);

            foreach (DataRow dr in dtSql.Rows)
            {
                try
                {
                    db.ExecuteScalar(string.Format(" use [{0}] ", dr["DBName"].ToString().Replace("]", "]]")) + dr["sql"].ToString());
                }
                catch (Exception e)
                {
                    bResult = false;
                    StringBuilder sbMsg = new StringBuilder();
                    sbMsg.AppendLine("----------------------------------------------------");
                    sbMsg.AppendLine("同步数据表：" + dr["sql"].ToString());
                    sbMsg.AppendLine("----------------------------------------------------");
                    global::Common.Log.GetIns().WriteErrorLog(new Exception(sbMsg.ToString()), global::Common.Log.LogType.DataChange);
                    global::Common.Log.GetIns().WriteErrorLog(e, global::Common.Log.LogType.UI);
                }
            }

            return bResult;
        }


        /// <summary>
        /// 获得数据库用户视图和存储过程
        /// </summary>
        public DataTable GetViewProcedure(string DBName)
        {
            try
            {
                // Returns the views and procedures of one database, with the database name
                // repeated as a literal DBName column. Rows are ordered by type and then name, so
                // procedures (P) come before views (V).
                StringBuilder strSql = new StringBuilder();

                strSql.AppendLine(string.Format(" use {0} ", DBName));
                strSql.AppendLine(string.Format("select '{0}' DBName,name ObjectName,xtype ObjectType from sysobjects where xtype in ('P','V') order by xtype,name", EscapeSqlLiteral(DBName)));

                return db.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获得数据库用户视图和存储过程
        /// </summary>
        public DataTable GetViewProcedure(ArrayList arrDBName)
        {
            try
            {
                // Results are concatenated across databases, and null is returned when the list is
                // empty.
                DataTable dtRetVal = null;
                DataTable dtTemp = null;

                foreach (string DBName in arrDBName)
                {
                    dtTemp = GetViewProcedure(DBName);

                    if (dtTemp != null)
                    {
                        if (dtRetVal == null)
                        {
                            dtRetVal = dtTemp;
                        }
                        else
                        {
                            dtRetVal.Merge(dtTemp);
                        }
                    }
                }

                return dtRetVal;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 更新 视图和存储过程
        /// </summary>
        public bool ExecuteSqlScriptViewProcedure(ArrayList arrDBName)
        {
            // Re-creates each backed-up view and procedure of the listed databases from its saved
            // .sql file. The entry list comes from the XML at Mtd.XmlPathSQLStructure, and each
            // object is dropped, with errors ignored, before the file's text is run. Every entry
            // is handled in its own try, so one failure is logged, sets the result to false and
            // does not stop the others.
            StringBuilder sbSql = new StringBuilder();
            bool bResult = true;

            string sFile = "";
            StreamReader sr = null;
            string sContent = "";

            DataTable dtViewProcedure = ReadBackUpXmlToDataTableViewProcedure(Mtd.XmlPathSQLStructure);

            foreach (DataRow dr in dtViewProcedure.Rows)
            {
                sContent = "";

                // ArrayList.Contains compares with Equals, so the row's name matches a listed name
                // only when it is spelled with the same case.
                if (!arrDBName.Contains(dr["DBName"]))
                {
                    continue;
                }

                try
                {
                    sFile = AppDomain.CurrentDomain.BaseDirectory + dr["SqlFilePath"].ToString();
                    if (File.Exists(sFile))
                    {
                        try
                        {
                            // The file is read with Encoding.Default to match how BackUpDBToXml2
                            // wrote it.
                            sr = new StreamReader(sFile, Encoding.Default);
                            if (sr != null)
                            {
                                sContent = sr.ReadToEnd();
                            }
                        }
                        catch
                        {
                            throw;
                        }
                        finally
                        {
                            if (sr != null)
                            {
                                // The reader is closed in finally, so the file is released even
                                // when reading fails, and the rethrow then reaches the outer catch
                                // for this entry.
                                sr.Close();
                            }
                        }
                    }

                    // A missing or empty file is logged but does not make the result false, and
                    // the existing object in the database is left as it is.
                    if (!string.IsNullOrWhiteSpace(sContent))
                    {
                        if (dr["ObjectType"].ToString().Trim().ToUpper() == "P")
                        {
                            // The T-SQL try/catch around the drop lets a procedure that does not
                            // exist yet pass on to the create. The saved text is a full CREATE
                            // statement rebuilt from syscomments and runs as one batch.
                            db.NewExecuteScalar(string.Format("begin try drop procedure {0} end try begin catch end catch", dr["ObjectName"].ToString()), dr["DBName"].ToString(), UserID, Password, ".", "15", CommandType.Text, null);
                            db.NewExecuteScalar(sContent, dr["DBName"].ToString(), UserID, Password, ".", "15", CommandType.Text, null);
                        }
                        else if (dr["ObjectType"].ToString().Trim().ToUpper() == "V")
                        {
                            db.NewExecuteScalar(string.Format("begin try drop view {0} end try begin catch end catch", dr["ObjectName"].ToString()), dr["DBName"].ToString(), UserID, Password, ".", "15", CommandType.Text, null);
                            db.NewExecuteScalar(sContent, dr["DBName"].ToString(), UserID, Password, ".", "15", CommandType.Text, null);
                        }
                    }
                    else
                    {
                        sbSql.Clear();
                        sbSql.AppendLine("----------------------------------------------------");
                        sbSql.AppendLine(dr["DBName"].ToString() + ".dbo." + dr["ObjectName"].ToString());
                        sbSql.AppendLine("同步视图/存储过程：sql 语句为空，请检查sql文件是否存在：" + dr["SqlFilePath"].ToString());
                        sbSql.AppendLine("----------------------------------------------------");
                        global::Common.Log.GetIns().WriteErrorLog(new Exception(sbSql.ToString()), global::Common.Log.LogType.UI);
                    }
                }
                catch(Exception e)
                {
                    bResult = false;

                    sbSql.Clear();
                    sbSql.AppendLine("----------------------------------------------------");
                    sbSql.AppendLine("同步视图/存储过程 发生异常：" + dr["DBName"].ToString() + ".dbo." + dr["ObjectName"].ToString());
                    sbSql.AppendLine("----------------------------------------------------");
                    global::Common.Log.GetIns().WriteErrorLog(new Exception(sbSql.ToString()), global::Common.Log.LogType.UI);
                    global::Common.Log.GetIns().WriteErrorLog(e, global::Common.Log.LogType.UI);
                }
            }

            return bResult;
        }


        /// <summary>
        /// 判定数据库是否存在，不存在，则创建。
        /// </summary>
        public bool ExecuteSqlScriptDB(ArrayList arrDBName)
        {
            // Creates each listed database that is not among the names from GetUserDB, doubling
            // any ] in the name. The result is true whenever the method returns; a failing create
            // throws to the caller. Names are compared case-sensitively, and the system databases
            // that GetUserDB filters out count as absent.
            bool bResult = true;

            DataTable dtDB = GetUserDB();

            List<string> lstDB = new List<string>();

            if (dtDB != null)
            {
                foreach (DataRow drDB in dtDB.Rows)
                {
                    lstDB.Add(drDB["DBName"].ToString());
                }
            }

            foreach (string DBName in arrDBName)
            {
                if (!lstDB.Contains(DBName))
                {
                    StringBuilder sbSql = new StringBuilder();
                    sbSql.AppendLine(string.Format(" create database [{0}] ", DBName.Replace("]", "]]")));
                    db.ExecuteNonQuery(sbSql.ToString());
                    
                    DataTable dtAddDB = ReadBackUpXmlToDataTable(DBName, Mtd.XmlPathSQLStructure);
                }
            }

            return bResult;
        } 
    }
}
