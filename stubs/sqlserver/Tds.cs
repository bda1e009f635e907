// SQL Server stand-in (stubs/sqlserver): a TDS 7.4 listener on 127.0.0.1:1433 that hands each
// statement to PostgreSQL. It serves what the project's code sends (shared/sqlserver-standin.md),
// nothing more; no SQL Server runs on these machines. This file: sessions and the wire format.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    public static readonly string PgConnectionString = Environment.GetEnvironmentVariable("STANDIN_PG")
        ?? "Host=127.0.0.1;Port=5433;Username=postgres;Database=sqlserver;Pooling=false";

    static void Main()
    {
        using (var conn = new NpgsqlConnection(PgConnectionString))
        {
            conn.Open();
            new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.sql")), conn).ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsConnection(client).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>A T-SQL error that goes back to the client as an ERROR token.</summary>
class TsqlException : Exception
{
    public TsqlException(string message) : base(message) { }
}

/// <summary>One client connection: packets in, token streams out.</summary>
class TdsConnection
{
    readonly TcpClient client;
    readonly Stream stream;
    int packetSize = 4096;
    Session session;

    public TdsConnection(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte status, out byte[] data))
            {
                if ((status & 0x18) != 0 && session != null)
                    session.Reset();
                switch (type)
                {
                    case 0x12: Send(PreLogin()); break;
                    case 0x10: Send(Login(data)); break;
                    case 0x01: Send(session.Batch(Encoding.Unicode.GetString(data, HeadersLength(data), data.Length - HeadersLength(data)))); break;
                    case 0x03: Send(session.Rpc(data, HeadersLength(data))); break;
                    case 0x0E: Send(session.TransactionRequest(BitConverter.ToUInt16(data, HeadersLength(data)))); break;
                    // Attention is answered at once with a DONE carrying the attention bit; each
                    // request here is answered in full before the next message is read, so nothing
                    // is cancelled, whereas SQL Server stops the running batch before
                    // acknowledging.
                    case 0x06: var w = new TokenWriter(); w.Done(0xFD, 0x20, 0); Send(w.ToArray()); break;
                }
            }
        }
        catch (Exception e)
        {
            if (!(e is IOException || e is SocketException))
                Console.WriteLine(e);
        }
        finally
        {
            session?.Dispose();
            client.Close();
        }
    }

    static int HeadersLength(byte[] data) => BitConverter.ToInt32(data, 0);

    bool ReadMessage(out byte type, out byte status, out byte[] data)
    {
        var body = new MemoryStream();
        type = status = 0;
        byte[] header = new byte[8];
        bool first = true;
        while (true)
        {
            if (!ReadFully(header, 8))
            {
                data = null;
                return false;
            }
            if (first)
            {
                type = header[0];
                status = header[1];
                first = false;
            }
            int length = (header[2] << 8) | header[3];
            byte[] chunk = new byte[length - 8];
            if (!ReadFully(chunk, chunk.Length))
            {
                data = null;
                return false;
            }
            body.Write(chunk);
            if ((header[1] & 0x01) != 0)
                break;
        }
        data = body.ToArray();
        return true;
    }

    bool ReadFully(byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    void Send(byte[] tokens)
    {
        int max = packetSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, tokens.Length - offset);
            byte[] packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + n >= tokens.Length ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = id++;
            Array.Copy(tokens, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
        }
        while (offset < tokens.Length);
    }

    static byte[] PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS; then the terminator and the values
        byte[][] values = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0, 1, 2, 4 };
        var ms = new MemoryStream();
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            ms.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
            offset += values[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (byte[] v in values)
            ms.Write(v);
        return ms.ToArray();
    }

    byte[] Login(byte[] data)
    {
        packetSize = Math.Clamp(BitConverter.ToInt32(data, 8), 512, 32767);
        // Only packet size and database are read from LOGIN7: user name and password are ignored,
        // so any credentials are accepted, whereas SQL Server refuses bad ones with error 18456.
        string database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        var w = new TokenWriter();
        try
        {
            // An empty database name opens master here; SQL Server uses the login's default
            // database instead.
            session = new Session(database.Length == 0 ? "master" : database);
        }
        catch (Exception e) when (e is TsqlException || e is NpgsqlException)
        {
            w.Error(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed. {1}", database, e.Message));
            w.Done(0xFD, 0x02, 0);
            return w.ToArray();
        }
        w.EnvChange(1, session.Database, "master");
        w.EnvChangeBytes(7, TokenWriter.Collation, Array.Empty<byte>());
        w.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Byte(0xAD);
        w.UShort(1 + 4 + 1 + name.Length + 4);
        w.Bytes(new byte[] { 1, 0x74, 0, 0, 0x04, (byte)(name.Length / 2) });
        w.Bytes(name);
        w.Bytes(new byte[] { 11, 0, 0x08, 0x34 });
        w.Done(0xFD, 0, 0);
        return w.ToArray();
    }
}

/// <summary>Builds a token stream, little-endian as TDS has it.</summary>
class TokenWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
    readonly MemoryStream ms = new MemoryStream();

    public byte[] ToArray() => ms.ToArray();
    public void Byte(int b) => ms.WriteByte((byte)b);
    public void Bytes(byte[] b) => ms.Write(b);
    public void UShort(int v) => ms.Write(BitConverter.GetBytes((ushort)v));
    public void Int(int v) => ms.Write(BitConverter.GetBytes(v));
    public void Long(long v) => ms.Write(BitConverter.GetBytes(v));

    public void BVarChar(string s)
    {
        Byte(s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    public void UsVarChar(string s)
    {
        UShort(s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    public void EnvChange(int type, string newValue, string oldValue)
    {
        Byte(0xE3);
        UShort(3 + 2 * (newValue.Length + oldValue.Length));
        Byte(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void EnvChangeBytes(int type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UShort(3 + newValue.Length + oldValue.Length);
        Byte(type);
        Byte(newValue.Length);
        Bytes(newValue);
        Byte(oldValue.Length);
        Bytes(oldValue);
    }

    public void Done(int token, int status, long count, int command = 0)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Long(count);
    }

    public void Error(int number, int severity, string message)
    {
        byte[] server = Encoding.Unicode.GetBytes("standin");
        Byte(0xAA);
        UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length + 1 + 4);
        Int(number);
        Byte(1);
        Byte(severity);
        UsVarChar(message);
        Byte(server.Length / 2);
        Bytes(server);
        Byte(0);
        Int(1);
    }

    /// <summary>COLMETADATA, [TABNAME, COLINFO,] ROWs: each .NET value type as the SQL Server type that carries it.</summary>
    public void Result(string[] names, Type[] types, List<object[]> rows, ResultKeys keys)
    {
        // Column types are inferred from the .NET types and row contents, unlike SQL Server, which
        // sends each column's declared type: a decimal column reports precision 38 with the
        // largest scale seen, and a string column is nvarchar(max) only when some value exceeds
        // 4000 characters.
        int n = names.Length;
        bool[] plp = new bool[n];
        int[] scale = new int[n];
        foreach (object[] row in rows)
        {
            for (int i = 0; i < n; i++)
            {
                if (row[i] is string s && s.Length > 4000 || row[i] is byte[] b && b.Length > 8000)
                    plp[i] = true;
                if (row[i] is decimal d)
                    scale[i] = Math.Max(scale[i], d.Scale);
            }
        }
        Byte(0x81);
        UShort(n);
        for (int i = 0; i < n; i++)
        {
            Int(0);
            UShort(keys == null ? 0x01 : keys.Flags[i]);
            Type t = types[i];
            if (t == typeof(bool)) Bytes(new byte[] { 0x68, 1 });
            else if (t == typeof(short)) Bytes(new byte[] { 0x26, 2 });
            else if (t == typeof(int)) Bytes(new byte[] { 0x26, 4 });
            else if (t == typeof(long) || t == typeof(uint)) Bytes(new byte[] { 0x26, 8 });
            else if (t == typeof(float)) Bytes(new byte[] { 0x6D, 4 });
            else if (t == typeof(double)) Bytes(new byte[] { 0x6D, 8 });
            else if (t == typeof(decimal)) Bytes(new byte[] { 0x6A, 17, 38, (byte)scale[i] });
            else if (t == typeof(Guid)) Bytes(new byte[] { 0x24, 16 });
            else if (t == typeof(DateTime)) Bytes(new byte[] { 0x6F, 8 });
            else if (t == typeof(byte[])) { Byte(0xA5); UShort(plp[i] ? 0xFFFF : 8000); }
            else { Byte(0xE7); UShort(plp[i] ? 0xFFFF : 8000); Bytes(Collation); }
            BVarChar(names[i]);
        }
        keys?.Write(this);
        foreach (object[] row in rows)
        {
            Byte(0xD1);
            for (int i = 0; i < n; i++)
                Value(types[i], row[i], plp[i], scale[i]);
        }
    }

    void Value(Type t, object v, bool plp, int scale)
    {
        if (v == null || v is DBNull)
        {
            if (t == typeof(string) || t == typeof(byte[]) || !IsKnown(t))
            {
                if (plp) Long(-1); else UShort(0xFFFF);
            }
            else
                Byte(0);
            return;
        }
        switch (v)
        {
            case bool b: Bytes(new byte[] { 1, (byte)(b ? 1 : 0) }); return;
            case short s: Byte(2); ms.Write(BitConverter.GetBytes(s)); return;
            case int i: Byte(4); Int(i); return;
            case long l: Byte(8); Long(l); return;
            case uint u: Byte(8); Long(u); return;
            case float f: Byte(4); ms.Write(BitConverter.GetBytes(f)); return;
            case double d: Byte(8); ms.Write(BitConverter.GetBytes(d)); return;
            case Guid g: Byte(16); Bytes(g.ToByteArray()); return;
            case DateTime dt:
                Byte(8);
                Int((dt.Date - new DateTime(1900, 1, 1)).Days);
                Int((int)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                return;
            case decimal m:
                BigInteger unscaled = new BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, scale));
                byte[] mag = new byte[16];
                unscaled.ToByteArray(true).CopyTo(mag, 0);
                Byte(17);
                Byte(m < 0 ? 0 : 1);
                Bytes(mag);
                return;
        }
        byte[] data = v is byte[] bytes ? bytes : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
        if (plp)
        {
            Long(data.Length);
            if (data.Length > 0)
            {
                Int(data.Length);
                Bytes(data);
            }
            Int(0);
        }
        else
        {
            UShort(data.Length);
            Bytes(data);
        }
    }

    static bool IsKnown(Type t) => t == typeof(bool) || t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(uint)
        || t == typeof(float) || t == typeof(double) || t == typeof(decimal) || t == typeof(Guid) || t == typeof(DateTime);
}

/// <summary>Browse-mode key information: COLMETADATA flags, TABNAME and COLINFO (SqlCommandBuilder reads them).</summary>
class ResultKeys
{
    public int[] Flags;
    public List<string> Tables = new List<string>();   // "database.table": TABNAME names it database.dbo.table
    public byte[] TableNumbers, Status;
    public string[] BaseNames;

    public void Write(TokenWriter w)
    {
        var tab = new TokenWriter();
        foreach (string t in Tables)
        {
            tab.Byte(3);
            tab.UsVarChar(t.Split('.')[0]);
            // The schema is always dbo here, whereas SQL Server names each base table's real
            // schema.
            tab.UsVarChar("dbo");
            tab.UsVarChar(t.Split('.')[1]);
        }
        byte[] tabBytes = tab.ToArray();
        w.Byte(0xA4);
        w.UShort(tabBytes.Length);
        w.Bytes(tabBytes);
        var info = new TokenWriter();
        for (int i = 0; i < Flags.Length; i++)
        {
            info.Byte(i + 1);
            info.Byte(TableNumbers[i]);
            info.Byte(Status[i]);
            if ((Status[i] & 0x20) != 0)
                info.BVarChar(BaseNames[i]);
        }
        byte[] infoBytes = info.ToArray();
        w.Byte(0xA5);
        w.UShort(infoBytes.Length);
        w.Bytes(infoBytes);
    }
}
