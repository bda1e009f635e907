// SQL Server stand-in (stubs/sqlserver): one session's T-SQL, run on PostgreSQL. Control flow
// (declare, set, if, try/catch, exec), USE, the DDL whose catalog PostgreSQL keeps otherwise and the
// system procedures that the project's code calls are carried out here; other statements are
// translated token by token (Translator) and handed to PostgreSQL.
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;

namespace SqlServerStandIn;

/// <summary>
/// An RPC naming any procedure but sp_executesql gets error 2812 in this stub, where SQL Server
/// runs any stored procedure called by RPC.
/// </summary>
class Session : IDisposable
{
    static readonly bool Trace = Environment.GetEnvironmentVariable("STANDIN_TRACE") == "1";
    /// <summary>
    /// Every transaction gets this same descriptor here, unlike SQL Server, which gives each new
    /// transaction its own.
    /// </summary>
    static readonly byte[] TransactionId = { 1, 0, 0, 0, 0, 0, 0, 0 };
    readonly NpgsqlConnection pg;
    readonly string login;
    NpgsqlTransaction tx;
    bool fmtOnly, browse;
    int savepoints, doneToken;
    TokenWriter w = new TokenWriter();
    Dictionary<string, object> vars = Variables();

    public string Database { get; private set; }

    public Session(string database)
    {
        pg = new NpgsqlConnection(Program.PgConnectionString);
        pg.Open();
        login = database;
        try
        {
            Use(database, false);
        }
        catch
        {
            pg.Dispose();
            throw;
        }
    }

    public void Dispose() => pg.Dispose();

    static Dictionary<string, object> Variables() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>sp_reset_connection: back to the login database, temporary tables dropped, open transaction rolled back.</summary>
    public void Reset()
    {
        tx?.Rollback();
        tx = null;
        Command("discard temp");
        Use(login, false);
        fmtOnly = browse = false;
    }

    public byte[] TransactionRequest(int type)
    {
        w = new TokenWriter();
        try
        {
            // Only the begin (5), commit (7) and rollback (8) requests act here. Any other request
            // type changes nothing and is answered with a plain DONE, where SQL Server carries it
            // out.
            switch (type)
            {
                case 5:
                    tx = pg.BeginTransaction();
                    w.EnvChangeBytes(8, TransactionId, Array.Empty<byte>());
                    break;
                case 7:
                    tx?.Commit();
                    tx = null;
                    w.EnvChangeBytes(9, Array.Empty<byte>(), TransactionId);
                    break;
                case 8:
                    tx?.Rollback();
                    tx = null;
                    w.EnvChangeBytes(10, Array.Empty<byte>(), TransactionId);
                    break;
            }
            w.Done(0xFD, 0, 0);
        }
        catch (Exception e)
        {
            tx = null;
            // Every failure, in this method and in Batch, is reported as error 50000 at severity
            // 16 with PostgreSQL's message text. SQL Server instead gives each error its own
            // number, such as 208 for an unknown object.
            w.Error(50000, 16, Message(e));
            w.Done(0xFD, 0x02, 0);
        }
        return w.ToArray();
    }

    /// <summary>An RPC request: sp_executesql with its statement, its declarations and typed parameters.</summary>
    public byte[] Rpc(byte[] data, int offset)
    {
        var r = new ParamReader(data, offset);
        int nameLength = r.UShort();
        string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Unicode(nameLength);
        r.UShort();
        var args = new List<KeyValuePair<string, object>>();
        while (r.More)
        {
            string name = r.Unicode(r.Byte());
            r.Byte();
            args.Add(new KeyValuePair<string, object>(name, r.Value()));
        }
        if (proc.ToLowerInvariant() != "sp_executesql")
        {
            var e = new TokenWriter();
            e.Error(2812, 16, string.Format("Could not find stored procedure '{0}'.", proc));
            e.Done(0xFE, 0x02, 0);
            return e.ToArray();
        }
        Dictionary<string, object> parameters = Variables();
        foreach (var a in args.Skip(2))
            parameters[a.Key] = a.Value;
        return Batch((string)args[0].Value, parameters, true);
    }

    public byte[] Batch(string sql, Dictionary<string, object> parameters = null, bool rpc = false)
    {
        w = new TokenWriter();
        doneToken = rpc ? 0xFF : 0xFD;
        vars = parameters ?? Variables();
        try
        {
            RunScript(sql);
            if (rpc)
            {
                w.Byte(0x79);
                w.Int(0);
            }
            w.Done(rpc ? 0xFE : 0xFD, 0, 0);
        }
        catch (Exception e)
        {
            w.Error(50000, 16, Message(e));
            w.Done(rpc ? 0xFE : 0xFD, 0x02, 0);
        }
        return w.ToArray();
    }

    static string Message(Exception e) => e is PostgresException p ? p.MessageText : e.Message;

    static TSqlScript Parse(string sql)
    {
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
        if (errors.Count > 0)
            throw new TsqlException(string.Format("Incorrect syntax near line {0}: {1}", errors[0].Line, errors[0].Message));
        return script;
    }

    void RunScript(string sql)
    {
        foreach (TSqlBatch batch in Parse(sql).Batches)
        {
            foreach (TSqlStatement s in batch.Statements)
                Run(s, sql);
        }
    }

    void Run(TSqlStatement s, string sql)
    {
        switch (s)
        {
            case UseStatement u:
                Use(u.DatabaseName.Value, true);
                break;
            case DeclareVariableStatement d:
                foreach (DeclareVariableElement e in d.Declarations)
                    vars[e.VariableName.Value] = e.Value == null ? null : Eval(e.Value);
                break;
            case SetVariableStatement sv:
                vars[sv.Variable.Name] = Eval(sv.Expression);
                break;
            case PredicateSetStatement ps:
                // Only FMTONLY and NO_BROWSETABLE are kept. Every other SET option, NOCOUNT among
                // them, is accepted and ignored here, while SQL Server applies it.
                if (ps.Options.HasFlag(SetOptions.FmtOnly))
                    fmtOnly = ps.IsOn;
                if (ps.Options.HasFlag(SetOptions.NoBrowsetable))
                    browse = ps.IsOn;
                break;
            case IfStatement i:
                if (Equals(Scalar("select case when " + new Translator(i.Predicate, vars).Sql + " then 1 else 0 end"), 1))
                    Run(i.ThenStatement, sql);
                else if (i.ElseStatement != null)
                    Run(i.ElseStatement, sql);
                break;
            case BeginEndBlockStatement b:
                foreach (TSqlStatement x in b.StatementList.Statements)
                    Run(x, sql);
                break;
            case TryCatchStatement tc:
                TryCatch(tc, sql);
                break;
            case ExecuteStatement e:
                Exec(e.ExecuteSpecification.ExecutableEntity);
                break;
            case CreateDatabaseStatement cd:
                Command("create schema " + Translator.Quote(cd.DatabaseName.Value));
                break;
            case DropDatabaseStatement dd:
                foreach (Identifier db in dd.Databases)
                    Command("drop schema " + Translator.Quote(db.Value) + " cascade; delete from sys.modules where nsp = " + Translator.Literal(db.Value.ToLowerInvariant()));
                break;
            case CreateViewStatement cv:
                StoreModule(cv.SchemaObjectName.BaseIdentifier.Value, "V", sql.Substring(cv.StartOffset, cv.FragmentLength));
                break;
            case CreateProcedureStatement cp:
                StoreModule(cp.ProcedureReference.Name.BaseIdentifier.Value, "P", sql.Substring(cp.StartOffset, cp.FragmentLength));
                break;
            case DropViewStatement dv:
                DropModules(dv.Objects, "V", "view", dv.IsIfExists);
                break;
            case DropProcedureStatement dp:
                DropModules(dp.Objects, "P", "procedure", dp.IsIfExists);
                break;
            case CreateTableStatement ct:
                CreateTable(ct);
                break;
            case AlterTableAddTableElementStatement aa:
                AddElements(aa);
                break;
            case AlterTableAlterColumnStatement ac:
                AlterColumn(ac);
                break;
            case AlterTableDropTableElementStatement ad:
                DropElements(ad);
                break;
            case SelectStatement sel when sel.QueryExpression is QuerySpecification q && q.SelectElements.Any(e => e is SelectSetVariable):
                SelectVariables(q);
                break;
            default:
                var t = new Translator(s, vars);
                Execute(t.Sql, t.Names);
                break;
        }
    }

    void Use(string name, bool announce)
    {
        string db = name.ToLowerInvariant();
        if (Scalar("select 1 from pg_namespace where nspname = " + Translator.Literal(db)) == null)
            throw new TsqlException(string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
        Command("set search_path to " + Translator.Quote(db) + ", sys");
        if (announce)
            w.EnvChange(1, db, Database);
        Database = db;
    }

    object Scalar(string pgSql)
    {
        using var cmd = new NpgsqlCommand(pgSql, pg);
        object v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    int Command(string pgSql, params (string, object)[] parameters)
    {
        using var cmd = new NpgsqlCommand(pgSql, pg);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    object Eval(ScalarExpression e) => Scalar("select " + new Translator(e, vars).Sql);

    /// <summary>Runs a translated statement; a result set goes to the client as SQL Server types.</summary>
    void Execute(string pgSql, Dictionary<string, string> names)
    {
        if (Trace)
            Console.WriteLine(pgSql);
        using var cmd = new NpgsqlCommand(pgSql, pg);
        using var r = cmd.ExecuteReader(browse ? CommandBehavior.KeyInfo : CommandBehavior.Default);
        long count = r.RecordsAffected;
        if (r.FieldCount > 0)
        {
            int n = r.FieldCount;
            string[] columns = new string[n];
            Type[] types = new Type[n];
            for (int i = 0; i < n; i++)
            {
                string name = r.GetName(i);
                columns[i] = names.TryGetValue(name, out string written) ? written : name == "?column?" ? "" : name;
                types[i] = r.GetFieldType(i);
            }
            ResultKeys keys = browse ? Keys(r, columns) : null;
            var rows = new List<object[]>();
            while (r.Read())
            {
                object[] values = new object[n];
                r.GetValues(values);
                if (!fmtOnly)
                    rows.Add(values);
            }
            w.Result(columns, types, rows, keys);
            count = rows.Count;
        }
        w.Done(doneToken, count >= 0 ? 0x11 : 0x01, Math.Max(count, 0), r.FieldCount > 0 ? 0xC1 : 0);
    }

    static ResultKeys Keys(NpgsqlDataReader r, string[] columns)
    {
        var schema = r.GetColumnSchema();
        var keys = new ResultKeys { Flags = new int[columns.Length], TableNumbers = new byte[columns.Length], Status = new byte[columns.Length], BaseNames = new string[columns.Length] };
        for (int i = 0; i < columns.Length; i++)
        {
            var c = schema[i];
            bool isKey = c.IsKey == true, isBase = c.BaseColumnName != null;
            keys.Flags[i] = (c.AllowDBNull != false ? 0x01 : 0) | (c.IsAutoIncrement == true ? 0x10 : isBase ? 0x08 : 0) | (isKey ? 0x4000 : 0);
            string table = c.BaseSchemaName + "." + c.BaseTableName;
            if (c.BaseTableName != null && !keys.Tables.Contains(table))
                keys.Tables.Add(table);
            keys.TableNumbers[i] = (byte)(keys.Tables.IndexOf(table) + 1);
            keys.Status[i] = (byte)((isKey ? 0x08 : 0) | (isBase ? 0 : 0x04) | (isBase && c.BaseColumnName != columns[i] ? 0x20 : 0));
            keys.BaseNames[i] = c.BaseColumnName;
        }
        return keys;
    }

    void TryCatch(TryCatchStatement tc, string sql)
    {
        string savepoint = tx == null ? null : "try" + ++savepoints;
        if (savepoint != null)
            tx.Save(savepoint);
        try
        {
            foreach (TSqlStatement s in tc.TryStatements.Statements)
                Run(s, sql);
        }
        catch (Exception e) when (e is TsqlException || e is NpgsqlException)
        {
            if (savepoint != null)
                tx.Rollback(savepoint);
            foreach (TSqlStatement s in tc.CatchStatements.Statements)
                Run(s, sql);
        }
    }

    void SelectVariables(QuerySpecification q)
    {
        var t = new Translator(q, vars);
        var setters = q.SelectElements.Cast<SelectSetVariable>().ToList();
        foreach (SelectSetVariable s in setters)
            t.Delete(s.FirstTokenIndex, s.Expression.FirstTokenIndex - 1);
        using var cmd = new NpgsqlCommand(t.Sql, pg);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            for (int i = 0; i < setters.Count; i++)
                vars[setters[i].Variable.Name] = r.IsDBNull(i) ? null : r.GetValue(i);
        }
    }

    void Exec(ExecutableEntity entity)
    {
        if (entity is ExecutableStringList list)
        {
            string text = string.Concat(list.Strings.Select(v => v is StringLiteral l ? l.Value : Convert.ToString(vars.GetValueOrDefault(((VariableReference)v).Name), CultureInfo.InvariantCulture)));
            var outer = vars;
            vars = Variables();
            try
            {
                RunScript(text);
            }
            finally
            {
                vars = outer;
            }
            return;
        }
        var proc = (ExecutableProcedureReference)entity;
        string name = proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value.ToLowerInvariant();
        string[] args = proc.Parameters.Select(p => Convert.ToString(p.ParameterValue is NullLiteral ? null : p.ParameterValue is Literal l ? l.Value
            : p.ParameterValue is VariableReference v ? vars.GetValueOrDefault(v.Name) : Eval(p.ParameterValue), CultureInfo.InvariantCulture)).ToArray();
        // Only sp_rename and the two extended-property procedures run in this stub. Any other
        // name, including a procedure made with CREATE PROCEDURE, ends in "Could not find stored
        // procedure", where SQL Server would run the stored procedure.
        switch (name)
        {
            case "sp_rename":
                int dot = args[0].LastIndexOf('.');
                if (args.Length > 2 && args[2].Equals("column", StringComparison.OrdinalIgnoreCase))
                    Command(string.Format("alter table {0} rename column {1} to {2}", Translator.Quote(args[0].Substring(0, dot)), Translator.Quote(args[0].Substring(dot + 1)), Translator.Quote(args[1])));
                else
                    Command(string.Format("alter table {0} rename to {1}", Translator.Quote(args[0]), Translator.Quote(args[1])));
                break;
            case "sp_addextendedproperty":
            case "sp_updateextendedproperty":
                // The property name and the level-0 and level-1 type arguments are ignored, so
                // every call sets MS_Description on a column. In SQL Server, the property name and
                // the levels choose what is described.
                Describe(args[5], args[7], args[1], name == "sp_addextendedproperty");
                break;
            default:
                throw new TsqlException(string.Format("Could not find stored procedure '{0}'.", name));
        }
    }

    /// <summary>MS_Description of a column: sp_addextendedproperty adds it, sp_updateextendedproperty changes it.</summary>
    void Describe(string table, string column, string value, bool add)
    {
        string current;
        using (var cmd = new NpgsqlCommand("select coalesce(i.description, '') from pg_attribute a left join sys.colinfo i on i.relid = a.attrelid and i.attnum = a.attnum"
            + " where a.attrelid = @t::regclass and a.attname = @c and not a.attisdropped", pg))
        {
            cmd.Parameters.AddWithValue("t", Translator.Quote(table));
            cmd.Parameters.AddWithValue("c", column.ToLowerInvariant());
            current = (string)cmd.ExecuteScalar();
        }
        string target = string.Format("'dbo.{0}.{1}'", table, column);
        if (current == null)
            throw new TsqlException("Object is invalid. Extended properties are not permitted on " + target + ", or the object does not exist.");
        if (add && current.Length > 0)
            throw new TsqlException("Property cannot be added. Property 'MS_Description' already exists for " + target + ".");
        if (!add && current.Length == 0)
            throw new TsqlException("Property cannot be updated or deleted. Property 'MS_Description' does not exist for " + target + ".");
        ColInfo(table, column, "description", value);
    }

    /// <summary>Keeps what SQL Server says of a column and PostgreSQL does not: its declared type, default as written, description.</summary>
    void ColInfo(string table, string column, string field, string value)
    {
        Command(string.Format("insert into sys.colinfo (relid, attnum, {0}) select attrelid, attnum, @v from pg_attribute where attrelid = @t::regclass and attname = @c"
            + " on conflict (relid, attnum) do update set {0} = excluded.{0}", field),
            ("v", value), ("t", Translator.Quote(table)), ("c", column.ToLowerInvariant()));
    }

    void StoreModule(string name, string xtype, string text)
    {
        if (Scalar("select sys.object_id(" + Translator.Literal(name) + ")") != null)
            throw new TsqlException(string.Format("There is already an object named '{0}' in the database.", name));
        Command("insert into sys.modules (nsp, name, xtype, definition) values (current_schema(), @n, @x, @d)", ("n", name.ToLowerInvariant()), ("x", xtype), ("d", text));
    }

    void DropModules(IList<SchemaObjectName> objects, string xtype, string kind, bool ifExists)
    {
        foreach (SchemaObjectName o in objects)
        {
            if (Command("delete from sys.modules where nsp = current_schema() and xtype = @x and name = @n", ("x", xtype), ("n", o.BaseIdentifier.Value.ToLowerInvariant())) == 0 && !ifExists)
                throw new TsqlException(string.Format("Cannot drop the {0} '{1}', because it does not exist or you do not have permission.", kind, o.BaseIdentifier.Value));
        }
    }

    void DescribeColumns(string table, IList<ColumnDefinition> columns)
    {
        foreach (ColumnDefinition c in columns)
        {
            ColInfo(table, c.ColumnIdentifier.Value, "spec", Translator.Spec(c.DataType));
            if (c.DefaultConstraint != null)
                ColInfo(table, c.ColumnIdentifier.Value, "definition", Translator.Definition(c.DefaultConstraint.Expression));
        }
    }

    void CreateTable(CreateTableStatement ct)
    {
        var t = new Translator(ct, vars);
        string table = ct.SchemaObjectName.BaseIdentifier.Value;
        if (table.StartsWith("##") && Scalar("select 1 from pg_class where relpersistence = 't' and relname = " + Translator.Literal(table.ToLowerInvariant())) != null)
            throw new TsqlException(string.Format("There is already an object named '{0}' in the database.", table));
        if (table.StartsWith("#"))
            t.Append(ct.FirstTokenIndex, " temp");
        Execute(t.Sql, t.Names);
        if (!table.StartsWith("#"))
            DescribeColumns(table, ct.Definition.ColumnDefinitions);
    }

    void AddElements(AlterTableAddTableElementStatement aa)
    {
        string table = aa.SchemaObjectName.BaseIdentifier.Value;
        var defaults = aa.Definition.TableConstraints.OfType<DefaultConstraintDefinition>().ToList();
        if (defaults.Count == 0)
        {
            var t = new Translator(aa, vars);
            Execute(t.Sql, t.Names);
        }
        foreach (DefaultConstraintDefinition d in defaults)
        {
            Command(string.Format("alter table {0} alter column {1} set default {2}", Translator.Quote(table), Translator.Quote(d.Column.Value), new Translator(d.Expression, vars).Sql));
            ColInfo(table, d.Column.Value, "definition", Translator.Definition(d.Expression));
        }
        DescribeColumns(table, aa.Definition.ColumnDefinitions);
    }

    void AlterColumn(AlterTableAlterColumnStatement ac)
    {
        string table = ac.SchemaObjectName.BaseIdentifier.Value, column = Translator.Quote(ac.ColumnIdentifier.Value), type = Translator.PgType(ac.DataType);
        bool notNull = ac.AlterTableAlterColumnOption == AlterTableAlterColumnOption.NotNull;
        Command(string.Format("alter table {0} alter column {1} type {2} using {1}::{2}, alter column {1} {3} not null", Translator.Quote(table), column, type, notNull ? "set" : "drop"));
        ColInfo(table, ac.ColumnIdentifier.Value, "spec", Translator.Spec(ac.DataType));
    }

    void DropElements(AlterTableDropTableElementStatement ad)
    {
        var actions = new List<string>();
        foreach (AlterTableDropTableElement e in ad.AlterTableDropTableElements)
        {
            string name = e.Name.Value;
            if (e.TableElementType == TableElementType.Column)
            {
                actions.Add("drop column " + Translator.Quote(name));
                continue;
            }
            // a default is no constraint in PostgreSQL: drop the column's default instead
            object column = Scalar("select a.attname::text from sys.default_constraints d join pg_attribute a on a.attrelid = d.parent_object_id and a.attnum = d.parent_column_id where d.name = " + Translator.Literal(name.ToLowerInvariant()));
            actions.Add(column != null ? "alter column " + Translator.Quote((string)column) + " drop default" : "drop constraint " + Translator.Quote(name));
        }
        Command("alter table " + Translator.Quote(ad.SchemaObjectName.BaseIdentifier.Value) + " " + string.Join(", ", actions));
    }
}

/// <summary>Reads the typed parameters of an RPC request.</summary>
class ParamReader
{
    readonly byte[] data;
    int pos;

    public ParamReader(byte[] data, int pos)
    {
        this.data = data;
        this.pos = pos;
    }

    public bool More => pos < data.Length && data[pos] != 0xFF && data[pos] != 0x80;
    public int Byte() => data[pos++];
    public int UShort() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }
    int Int() { pos += 4; return BitConverter.ToInt32(data, pos - 4); }
    byte[] Bytes(int n) { pos += n; return data[(pos - n)..pos]; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(Bytes(8));
        if (total == ulong.MaxValue)
            return null;
        var ms = new MemoryStream();
        for (int n = Int(); n != 0; n = Int())
            ms.Write(Bytes(n));
        return ms.ToArray();
    }

    public object Value()
    {
        int type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                Byte();
                int len = Byte();
                if (len == 0)
                    return null;
                byte[] b = Bytes(len);
                switch (type)
                {
                    case 0x26: return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
                    case 0x68: return b[0] != 0;
                    case 0x6D: return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                    case 0x6E: return (len == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
                    case 0x6F: return len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * TimeSpan.TicksPerSecond / 300);
                    default: return new Guid(b);
                }
            case 0x6A: case 0x6C:
                Byte();
                Byte();
                int scale = Byte(), size = Byte();
                if (size == 0)
                    return null;
                int sign = Byte();
                decimal m = (decimal)new BigInteger(Bytes(size - 1), true) / (decimal)Math.Pow(10, scale);
                return sign == 1 ? m : -m;
            case 0x2A: case 0x28:
                int timeScale = type == 0x2A ? Byte() : 0, dlen = Byte();
                if (dlen == 0)
                    return null;
                byte[] d = Bytes(dlen);
                long time = 0;
                for (int i = dlen - 4; type == 0x2A && i >= 0; i--)
                    time = time * 256 + d[i];
                int days = d[dlen - 3] | d[dlen - 2] << 8 | d[dlen - 1] << 16;
                return new DateTime(1, 1, 1).AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - timeScale));
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                int max = UShort();
                bool text = type != 0xA5 && type != 0xAD;
                if (text)
                    Bytes(5);
                int n = max == 0xFFFF ? 0 : UShort();
                byte[] v = max == 0xFFFF ? Plp() : n == 0xFFFF ? null : Bytes(n);
                if (v == null || !text)
                    return v;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
            default:
                // Parameter types outside these cases, such as xml, time or datetimeoffset, fail
                // here, though SQL Server accepts them.
                throw new TsqlException(string.Format("parameter type 0x{0:X2} is not served by this stand-in", type));
        }
    }
}
