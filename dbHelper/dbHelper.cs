/*
 * Wraps ADO.NET access to one SQL Server database whose connection string is rebuilt from
 * encrypted app settings on every call. It also has helpers that read Excel sheets and compare a
 * caller-supplied column schema with a live database. Most public methods are overload chains: the
 * short forms pass CommandType.Text and no parameters to a full form, which opens its own
 * connection, runs one command and closes it. ExecuteReader differs, since its connection stays
 * open until the caller closes the returned reader. The transaction methods run a list of
 * statements on one connection and commit them together, or roll back on a SqlException.
 */
namespace ModuleReuse.dbHelper
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.OleDb;
    using System.Data.SqlClient;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Holds no fields, only the computed connectionString property, so every call reads
    /// configuration afresh and any instance behaves like any other.
    /// </summary>
    public class DB
    {
        /// <summary>
        /// Delegates to the three-argument overload with no parameters; the bare catch/throw
        /// rethrows the original exception unchanged.
        /// </summary>
        public DataTable ExecuteDataTable(string sql, CommandType commandType)
        {
            try
            {
                return this.ExecuteDataTable(sql, commandType, null);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Shortest form for plain SQL text: CommandType.Text and no parameters, e.g.
        /// ExecuteDataTable("select * from T").
        /// </summary>
        public DataTable ExecuteDataTable(string sql)
        {
            try
            {
                return this.ExecuteDataTable(sql, CommandType.Text, null);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The connection is never opened here explicitly; SqlDataAdapter.Fill opens a closed
        /// connection itself and closes it again when done. The returned table is empty if the
        /// query yields no rows.
        /// </summary>
        public DataTable ExecuteDataTable(string sql, CommandType commandtype, SqlParameter[] parameters)
        {
            DataTable dataTable = new DataTable();
            using (SqlConnection connection = new SqlConnection(this.connectionString))
            {
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    try
                    {
                        command.CommandType = commandtype;
                        // A null parameters array means the command runs with no parameters.
                        if (parameters != null)
                        {
                            // Each SqlParameter instance is added to this command's collection,
                            // and ADO.NET lets a parameter belong to only one collection at a
                            // time, so the same array cannot be passed to a second call while this
                            // command still holds it.
                            foreach (SqlParameter parameter in parameters)
                            {
                                command.Parameters.Add(parameter);
                            }
                        }
                       // Fill adds columns to dataTable from the result schema and then appends
                       // one row per result row.
                       SqlDataAdapter adapter = new SqlDataAdapter(command);
                       adapter.Fill(dataTable);
                    }
                    catch (SqlException exception)
                    {
                        throw exception;
                    }
                    finally
                    {
                        connection.Close();
                        command.Connection.Close();
                    }
                    return dataTable;
                }
            }
        }

        /// <summary>
        /// Runs the SQL and returns a DataSet whose first result table is named "ds", so callers
        /// read it as dataSet.Tables["ds"].
        /// </summary>
        public DataSet Query(string SQLString)
        {
            using (SqlConnection connection = new SqlConnection(this.connectionString))
            {
                DataSet dataSet = new DataSet();
                try
                {
                    connection.Open();
                    SqlDataAdapter adapter = new SqlDataAdapter(SQLString, connection);
                    adapter.Fill(dataSet, "ds");
                }
                catch (SqlException exception)
                {
                    // Only the message survives; the SqlException's type, number and inner details
                    // are not carried into the new Exception.
                    throw new Exception(exception.Message);
                }
                return dataSet;
            }
        }

        public SqlDataReader ExecuteReader(string sql)
        {
            try
            {
                return this.ExecuteReader(sql, CommandType.Text, null);
            }
            catch
            {
                throw;
            }
        }

        public SqlDataReader ExecuteReader(string sql, CommandType commandType)
        {
            try
            {
                return this.ExecuteReader(sql, commandType, null);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The caller owns the returned reader and must close or dispose it, because the connection
        /// opened here is closed only through the reader.
        /// </summary>
        public SqlDataReader ExecuteReader(string sql, CommandType commandType, SqlParameter[] parameters)
        {
            SqlConnection connection = new SqlConnection(this.connectionString);
            SqlCommand command = new SqlCommand(sql, connection);
            command.CommandType = commandType;
            if (parameters != null)
            {
                foreach (SqlParameter parameter in parameters)
                {
                    command.Parameters.Add(parameter);
                }
            }
            try
            {
                connection.Open();
                // CommandBehavior.CloseConnection ties the connection's lifetime to the reader, so
                // closing the reader also closes the connection.
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SqlException exception)
            {
                throw exception;
            }
        }

        public object ExecuteScalar(string sql)
        {
            try
            {
                return this.ExecuteScalar(sql, CommandType.Text, null);
            }
            catch
            {
                throw;
            }
        }

        public object ExecuteScalar(string sql, CommandType commandType)
        {
            try
            {
                return this.ExecuteScalar(sql, commandType, null);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query returns no rows; a
        /// database NULL comes back as DBNull.Value, not null.
        /// </summary>
        public object ExecuteScalar(string sql, CommandType commandType, SqlParameter[] parameters)
        {
            object result = null;
            SqlConnection connection = new SqlConnection(this.connectionString);
            SqlCommand command = new SqlCommand(sql, connection);
            command.CommandType = commandType;
            if (parameters != null)
            {
                foreach (SqlParameter parameter in parameters)
                {
                    command.Parameters.Add(parameter);
                }
            }
            try
            {
                connection.Open();
                // The connection is opened explicitly because SqlCommand, unlike SqlDataAdapter,
                // does not open it by itself.
                result = command.ExecuteScalar();
            }
            catch (SqlException exception)
            {
                throw exception;
            }
            finally
            {
                // Runs on success and on failure, so the connection goes back to the pool either
                // way.
                connection.Close();
                command.Connection.Close();
            }
            return result;
        }

        public int ExecuteNonQuery(string sql)
        {
            try
            {
                return this.ExecuteNonQuery(sql, CommandType.Text, null);
            }
            catch
            {
                throw;
            }
        }

        public int ExecuteNonQuery(string sql, CommandType commandType)
        {
            try
            {
                return this.ExecuteNonQuery(sql, commandType, null);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the count of rows affected; for a statement that affects none the result is 0,
        /// and with SET NOCOUNT ON SQL Server reports -1.
        /// </summary>
        public int ExecuteNonQuery(string sql, CommandType commandType, SqlParameter[] parameters)
        {
            int result = 0;
            SqlConnection connection = new SqlConnection(this.connectionString);
            SqlCommand command = new SqlCommand(sql, connection);
            command.CommandType = commandType;
            if (parameters != null)
            {
                foreach (SqlParameter parameter in parameters)
                {
                    command.Parameters.Add(parameter);
                }
            }
            try
            {
                connection.Open();
                result = command.ExecuteNonQuery();
            }
            catch (SqlException exception)
            {
                throw exception;
            }
            finally
            {
                // The finally block closes the connection even when the command throws, so no
                // connection is left open by a failed statement.
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// GetSchema("Tables") returns one row per table or view, with TABLE_CATALOG, TABLE_SCHEMA,
        /// TABLE_NAME and TABLE_TYPE columns; TABLE_TYPE separates base tables from views.
        /// </summary>
        public DataTable GetTables()
        {
            DataTable schema = null;
            using (SqlConnection connection = new SqlConnection(this.connectionString))
            {
                connection.Open();
                schema = connection.GetSchema("Tables");
            }
            return schema;
        }

        /// <summary>
        /// Every element is turned into text with ToString, so the list may hold any objects whose
        /// string form is SQL; a null element throws before any commit.
        /// </summary>
        public void ExecuteSqlTran(ArrayList SqlList)
        {
            SqlConnection connection = new SqlConnection(this.connectionString);
            connection.Open();
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            // The command is enlisted in the transaction because SqlClient refuses to run a
            // command on a connection with a pending transaction unless command.Transaction is
            // set.
            SqlTransaction transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            try
            {
                for (int i = 0; i < SqlList.Count; i++)
                {
                    string commandText = SqlList[i].ToString();
                    // Entries whose trimmed text has at most one character are skipped: "", "   "
                    // and " ; " (which trims to ";") are not sent to the server.
                    if (commandText.Trim().Length > 1)
                    {
                        command.CommandText = commandText;
                        command.ExecuteNonQuery();
                    }
                }
                // Commit is reached only if every statement succeeded, so the whole list is
                // applied together.
                transaction.Commit();
            }
            catch (SqlException exception)
            {
                // Any SqlException undoes every statement already run in this call before the
                // exception is rethrown.
                transaction.Rollback();
                throw exception;
            }
            finally
            {
                connection.Close();
                command.Connection.Close();
            }
        }

        /// <summary>
        /// Same as ExecuteSqlTran(ArrayList) but returns true after the commit; failures throw, so
        /// the method never returns false.
        /// </summary>
        public bool ExecuteSqlTran_1(ArrayList SqlList)
        {
            SqlConnection connection = new SqlConnection(this.connectionString);
            connection.Open();
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            SqlTransaction transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            try
            {
                for (int i = 0; i < SqlList.Count; i++)
                {
                    string commandText = SqlList[i].ToString();
                    if (commandText.Trim().Length > 1)
                    {
                        command.CommandText = commandText;
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
                return true;
            }
            catch (SqlException exception)
            {
                transaction.Rollback();
                throw exception;
            }
            finally
            {
                connection.Close();
                command.Connection.Close();
            }
        }

        /// <summary>
        /// Strongly typed overload of the same all-or-nothing batch; rules on skipping short
        /// entries and on rollback are identical.
        /// </summary>
        public void ExecuteSqlTran(List<string> SqlList)
        {
            SqlConnection connection = new SqlConnection(this.connectionString);
            connection.Open();
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            SqlTransaction transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            try
            {
                for (int i = 0; i < SqlList.Count; i++)
                {
                    string commandText = SqlList[i].ToString();
                    if (commandText.Trim().Length > 1)
                    {
                        command.CommandText = commandText;
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
            catch (SqlException exception)
            {
                transaction.Rollback();
                throw exception;
            }
            finally
            {
                connection.Close();
                command.Connection.Close();
            }
        }

        /// <summary>
        /// Writes the pending changes in dt back to the database, then asks the grid to repaint.
        /// The sql must be the select that produced dt, because the command builder derives INSERT,
        /// UPDATE and DELETE statements from it.
        /// </summary>
        public void SaveDgvChg(string sql, DataTable dt, DataGridView dgv)
        {
            SqlConnection connection = new SqlConnection(this.connectionString);
            try
            {
                SqlDataAdapter adapter = new SqlDataAdapter(sql, connection);
                // The builder is not referenced again, but its constructor attaches it to the
                // adapter, which then gets its generated commands from it during Update. Generated
                // UPDATE and DELETE need the select to return a primary key or unique column.
                SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
                // Update sends one statement per Added, Modified or Deleted row of dt and accepts
                // the changes on the rows it writes; unchanged rows cause no traffic.
                adapter.Update(dt);
                // Control.Update only repaints invalidated areas of the grid; it does not rebind
                // or reload data.
                dgv.Update();
            }
            catch (SqlException exception)
            {
                throw exception;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Same save path as the grid overload, for callers that hold only the DataTable.
        /// </summary>
        public void SaveDgvChg(string sql, DataTable dt)
        {
            SqlConnection connection = new SqlConnection(this.connectionString);
            try
            {
                SqlDataAdapter adapter = new SqlDataAdapter(sql, connection);
                SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
                adapter.Update(dt);
            }
            catch (SqlException exception)
            {
                throw exception;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// strSQL names a sheet in OLE DB's Excel syntax, e.g. "select * from [Sheet1$]".
        /// </summary>
        public DataTable GetExcelSheetData(string ExcelPath, string strSQL)
        {
           string Str_ConnectionString="";
           string type= Path.GetExtension(ExcelPath);
            double versionNumber = 11;
                
                if(versionNumber<=11){
                 
                // HDR=Yes makes the first sheet row supply the column names, and IMEX=1 makes the
                // provider read columns of mixed type as text.
                Str_ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0; Data Source =" + ExcelPath + ";Extended Properties='Excel 8.0;HDR=Yes;IMEX=1'";
                }else{
                   Str_ConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0; Data Source =" + ExcelPath + ";Extended Properties='Excel 12.0;HDR=Yes;IMEX=1'";
                
                }
            OleDbConnection oleDBConn = new OleDbConnection(Str_ConnectionString);            
            DataTable data = new DataTable();
            try
            {
                oleDBConn.Open();               

                OleDbCommand myCommand = new OleDbCommand(strSQL, oleDBConn);

                OleDbDataAdapter odda = new OleDbDataAdapter(myCommand);
                // Fill opens nothing extra here; the connection was opened above and is closed in
                // finally whether Fill succeeds or throws.
                odda.Fill(data);                
            }
            catch
            {
                throw;
            }
            finally
            {
                oleDBConn.Close();
            }
            return data;
        }


        #region 拼接

        /// <summary>
        /// Loads dt into the global temporary table ##t1 using the caller's sqlCmdInsert, which
        /// must insert into ##t1 with parameters mapped to dt's columns. If ##t1 already exists,
        /// for instance because another connection created it, the create fails and the exception
        /// propagates.
        /// </summary>
        public void InsertDataTableIntoDBTable(DataTable dt, SqlCommand sqlCmdInsert)
        {
            SqlConnection conn = new SqlConnection(this.connectionString);
            try
            {
                conn.Open();
                string sql = @"create table ##t1 (table_name varchar(100),
                column_id int,
                name varchar(100),
                [type] varchar(100),
                max_length int,
                scale int,
                is_nullable int,
                is_primary_key int,
                is_unique int,
                is_identity int,
                [Default] varchar(100),
                [description] nvarchar(200) )";

                SqlCommand cmdCreate = new SqlCommand(sql, conn);
                cmdCreate.ExecuteNonQuery();
                sqlCmdInsert.Connection = conn;
                SqlDataAdapter da = new SqlDataAdapter();
                da.InsertCommand = sqlCmdInsert;
                // With only an InsertCommand set, the rows of dt must be in the Added state;
                // Update throws when it meets a Modified or Deleted row with no matching command.
                da.Update(dt);

                conn.Close();


            }
            catch
            {
                throw ;
            }
            finally
            {
                conn.Close();
            }
        }


        /// <summary>
        /// Compares an expected schema with the live schema of DBName. dt is inserted into ##t1,
        /// the database's column metadata is selected into ##t2, and the two are full-joined by
        /// table and column name. The result holds one row per difference, with a coded
        /// difference_type text and both sides' values. All steps share one connection so the
        /// temporary tables stay reachable.
        /// </summary>
        public DataTable GetDifference(DataTable dt, SqlCommand sqlCmdInsert,string DBName)
        {
            SqlConnection conn = new SqlConnection(this.connectionString);
            try
            {
                conn.Open();
                string sql = @"create table ##t1 (table_name varchar(100),
                column_id int,
                name varchar(100),
                [type] varchar(100),
                max_length int,
                scale int,
                is_nullable int,
                is_primary_key int,
                is_unique int,
                is_identity int,
                [Default] varchar(100),
                [description] nvarchar(200) )";
                SqlCommand cmdCreate = new SqlCommand(sql, conn);
                cmdCreate.ExecuteNonQuery();
                sqlCmdInsert.Connection = conn;
                SqlDataAdapter da = new SqlDataAdapter();
                da.InsertCommand = sqlCmdInsert;
                da.Update(dt);

                // The database name is bracket-quoted with any ] doubled, so "a]b" becomes use
                // [a]]b]; a null name becomes use [].
                sql = string.Format(" use [{0}] ", (DBName ?? string.Empty).Replace("]", "]]"));
                // Builds one row per user-table column with the same columns as ##t1. max_length
                // holds precision when it is nonzero, so numeric types compare by precision.
                // is_primary_key and is_unique are 1 when exactly one matching key column is
                // found. is_identity counts identity entries, and Default falls back to an empty
                // string. sysname is filtered out because it shares nvarchar's system_type_id and
                // would otherwise duplicate nvarchar columns.
                sql += @"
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
	,[Default]=ISNULL(D.definition,N'')
	,( select value from sys.extended_properties where sys.extended_properties.major_id = t1.object_id
and sys.extended_properties.minor_id = t1.column_id
) as description
    into ##t2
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
";

                cmdCreate = new SqlCommand(sql, conn);
                // SELECT ... INTO creates ##t2 in tempdb, so it stays visible after the USE
                // switches databases. It also fails if ##t2 already exists.
                cmdCreate.ExecuteNonQuery();

                DataTable dtResult = new DataTable();
                // The first matching CASE branch wins. Codes 1 and 2 are a missing or extra table,
                // reported once through column_id 1; codes 3 and 4 are a missing or extra column;
                // codes 5 to 13 are differences in type, length, scale, key, unique, identity,
                // nullability, default or description. Example: table T has three columns in ##t1
                // and none in ##t2. The row for column_id 1 yields "1: 缺少表 :T". Rows for columns 2
                // and 3 match no branch and become '', which the outer filter removes.
                sql = @"
select newid() guid,* from (
select difference_type = case when a.table_name is null and b.column_id=1 then '2: 多出表 :' + b.table_name
when b.table_name is null and a.column_id=1 then '1: 缺少表 :' + a.table_name
when a.name is null and exists(select 1 from ##t1 where table_name=b.table_name) then '4: 多出字段 : ['+b.table_name+'] : '+b.name
when b.name is null and exists(select 1 from ##t2 where table_name=a.table_name) then '3: 缺少字段 : ['+a.table_name+'] : '+a.name
when a.type <> b.type then '5 : 字段类型不同 '
when a.max_length <> b.max_length then '6 : 最大长度不同 '
when a.scale <> b.scale then '7 : 小数位数不同 '
when a.is_primary_key <> b.is_primary_key then '8 : 是否主键不同 '
when a.is_unique <> b.is_unique then '9 : 是否unique约束不同 '
when a.is_identity <> b.is_identity then '10 : 是否自增不同 '
when a.is_nullable <> b.is_nullable then '11 : 是否可以为空不同'
when a.[Default] <> b.[Default] then '12 : 默认值不同 '
when a.[description] <> b.[description] then '13 : 字段说明不同 '
else '' end, 
a.table_name table_name1,a.column_id column_id1,a.name name1,a.[type] type1,a.max_length max_length1,a.scale scale1,a.is_nullable is_nullable1,a.is_primary_key is_primary_key1,a.is_unique is_unique1,a.is_identity is_identity1,a.[Default] Default1,a.[description] description1
,b.table_name table_name2,b.column_id column_id2,b.name name2,b.[type] type2,b.max_length max_length2,b.scale scale2,b.is_nullable is_nullable2,b.is_primary_key is_primary_key2,b.is_unique is_unique2,b.is_identity is_identity2,b.[Default] Default2,b.[description] description2
from ##t1 a 
full join ##t2 b on a.table_name = b.table_name and a.name = b.name 
where a.table_name is null or a.name is null or b.table_name is null or b.name is null
or a.type <> b.type or a.max_length <> b.max_length or a.scale <> b.scale or a.is_primary_key <> b.is_primary_key
or a.is_unique <> b.is_unique or a.is_identity <> b.is_identity or a.is_nullable <> b.is_nullable
or a.[Default] <> b.[Default] or a.[description] <> b.[description]
--order by isnull(a.table_name,b.table_name),isnull(a.column_id,b.column_id)
) t where t.difference_type <> ''
order by isnull(table_name1,table_name1),isnull(column_id1,column_id1)
";
                cmdCreate = new SqlCommand(sql, conn);
                cmdCreate.CommandType = CommandType.Text;
                da = new SqlDataAdapter(cmdCreate);
                // newid() gives each result row a fresh guid column, so rows stay distinguishable
                // even when the other values repeat.
                da.Fill(dtResult);

                conn.Close();                

                return dtResult;
                
            }
            catch
            {
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        #endregion


        /// <summary>
        /// Connects with explicit server, database and SQL login instead of the configured string.
        /// DataSource "." means the local default instance, and Timeout is the connection timeout
        /// in seconds. Returns the first column of the first row, or null when there are no rows.
        /// </summary>
        public object NewExecuteScalar(string sql,string DBName,string UserID,string Password,string DataSource=".",string Timeout="15",CommandType commandType=CommandType.Text,SqlParameter[] parameters=null)
        {
            object result = null;

            string connectionString=string.Format(@"Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3};Connection Timeout={4}",DataSource,DBName,UserID,Password,Timeout);
            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand(sql, connection);
            command.CommandType = commandType;
            if (parameters != null)
            {
                foreach (SqlParameter parameter in parameters)
                {
                    command.Parameters.Add(parameter);
                }
            }
            try
            {
                connection.Open();
                result = command.ExecuteScalar();
            }
            catch (SqlException exception)
            {
                throw exception;
            }
            finally
            {
                connection.Close();
                command.Connection.Close();
            }
            return result;
        
        }



        /// <summary>
        /// Same explicit-connection scheme as NewExecuteScalar, but fills and returns a DataTable.
        /// The adapter opens and closes the connection itself.
        /// </summary>
        public DataTable NewExecuteDataTable(string sql, string DBName, string UserID, string Password, string DataSource = ".", string Timeout = "15", CommandType commandType = CommandType.Text, SqlParameter[] parameters = null)
        {
            DataTable dataTable = new DataTable();
            string connectionString = string.Format(@"Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3};Connection Timeout={4}", DataSource, DBName, UserID, Password, Timeout);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    try
                    {
                        command.CommandType = commandType;
                        if (parameters != null)
                        {
                            foreach (SqlParameter parameter in parameters)
                            {
                                command.Parameters.Add(parameter);
                            }
                        }
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        adapter.Fill(dataTable);
                    }
                    catch (SqlException exception)
                    {
                        throw exception;
                    }
                    finally
                    {
                        connection.Close();
                        command.Connection.Close();
                    }
                    return dataTable;
                }
            }
        }



        /// <summary>
        /// Rebuilt on every access. The decrypted "connstring" app setting is used as a composite
        /// format string, with {0} filled by the "DBIP" setting and {1} by 15. A missing app
        /// setting makes ToString throw a NullReferenceException.
        /// </summary>
        private string connectionString
        {
            get
            {
                return string.Format(ModuleReuse.Common.Mtd.Decrypt("<ENCRYPTION_KEY>", ConfigurationManager.AppSettings["connstring"].ToString()), ConfigurationManager.AppSettings["DBIP"].ToString(),15);
            }
        }
    }
}
