// SQL Server stand-in for mideVel: a small TDS 7.4 server on 127.0.0.1 for Mono's own SqlClient.
// It keeps each database named at login (Initial Catalog) in a SQLite file through
// Microsoft.Data.Sqlite and runs the T-SQL that the service sends, translated to SQLite.
// A new database is created from db/<name>.sql. Not SQL Server: only what mideVel uses is served.
// Usage: SqlServerStub <port> <data folder> <schema folder> [<database>=<T-SQL file> ...]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class SqlServerStub
{
    static string dataDir;
    static string schemaDir;

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        dataDir = args[1];
        schemaDir = args[2];
        Directory.CreateDirectory(dataDir);
        foreach (string load in args.Skip(3))
        {
            string[] parts = load.Split('=', 2);
            using (SqliteConnection conn = Open(parts[0]))
            {
                foreach (Statement st in Translator.Split(File.ReadAllText(parts[1]), conn))
                {
                    Session.Run(conn, st, new List<SqliteParameter>(), null);
                }
            }
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SqlServerStub listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Serve()) { IsBackground = true }.Start();
        }
    }

    public static SqliteConnection Open(string database)
    {
        string path = Path.Combine(dataDir, database + ".db");
        bool isNew = !File.Exists(path);
        SqliteConnection conn = new SqliteConnection("Data Source=" + path + ";Default Timeout=30");
        conn.Open();
        // getdate() here returns local time as text (yyyy-MM-dd HH:mm:ss.fff), whereas SQL
        // Server's GETDATE returns a datetime value, so comparisons with it are text comparisons.
        conn.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        // The type and style arguments are ignored and the value is always reshaped into ISO date
        // text, whereas SQL Server's CONVERT returns a value of the named type and reads the text
        // by the given style.
        conn.CreateFunction("convert", (string type, string value, long style) => ConvertDate(value));
        if (isNew)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL";
                cmd.ExecuteNonQuery();
            }
            string schema = Path.Combine(schemaDir, database + ".sql");
            if (File.Exists(schema))
            {
                foreach (Statement st in Translator.Split(File.ReadAllText(schema), conn))
                {
                    Session.Run(conn, st, new List<SqliteParameter>(), null);
                }
            }
        }
        return conn;
    }

    // convert(date, 'dd-MM-yyyy', 103) gives the ISO date, so it compares with getdate() as text.
    static string ConvertDate(string value)
    {
        if (value == null)
        {
            return null;
        }
        string[] p = value.Trim().Split('-');
        return p[2].PadLeft(4, '0') + "-" + p[1].PadLeft(2, '0') + "-" + p[0].PadLeft(2, '0');
    }
}

class Statement
{
    public string Sql;
    public string Condition;   // IF [NOT] EXISTS (...) before the statement, as a SELECT EXISTS
    public bool Negate;
    public bool IsQuery;
}

static class Translator
{
    static readonly Regex TokenRx = new Regex(@"\s+|'(?:[^']|'')*'|\[[^\]]*(?:\]\][^\]]*)*\]|@\w+|[A-Za-z_#][\w$#]*|\d+(?:\.\d+)?|.", RegexOptions.Compiled);
    static readonly string[] Starters = { "select", "insert", "update", "delete", "create", "if", "truncate" };

    // Splits a batch into statements: at ';' and at a statement keyword at the top level, as
    // SQL Server accepts statements without a separator.
    public static List<Statement> Split(string batch, SqliteConnection conn)
    {
        List<string> tokens = TokenRx.Matches(batch).Select(m => m.Value).ToList();
        List<Statement> result = new List<Statement>();
        List<string> current = new List<string>();
        int depth = 0;
        Statement pending = null;
        for (int i = 0; i < tokens.Count; i++)
        {
            string t = tokens[i];
            string lower = t.ToLowerInvariant();
            if (depth == 0 && (t == ";" || (Starters.Contains(lower) && current.Any(c => c.Trim() != ""))))
            {
                Flush(current, result, ref pending, conn);
                if (t == ";")
                {
                    continue;
                }
            }
            if (depth == 0 && lower == "if" )
            {
                // IF [NOT] EXISTS ( ... ) <statement>
                pending = new Statement();
                int j = Next(tokens, i + 1);
                if (tokens[j].ToLowerInvariant() == "not")
                {
                    pending.Negate = true;
                    j = Next(tokens, j + 1);
                }
                j = Next(tokens, j + 1);   // past EXISTS, at "("
                int start = j;
                int d = 0;
                for (; j < tokens.Count; j++)
                {
                    if (tokens[j] == "(") d++;
                    if (tokens[j] == ")") d--;
                    if (d == 0) break;
                }
                pending.Condition = "SELECT EXISTS " + Translate(tokens.GetRange(start, j - start + 1), conn);
                i = j;
                continue;
            }
            if (t == "(") depth++;
            if (t == ")") depth--;
            current.Add(t);
        }
        Flush(current, result, ref pending, conn);
        return result;
    }

    static int Next(List<string> tokens, int i)
    {
        while (i < tokens.Count && tokens[i].Trim() == "") i++;
        return i;
    }

    static void Flush(List<string> current, List<Statement> result, ref Statement pending, SqliteConnection conn)
    {
        if (!current.Any(c => c.Trim() != ""))
        {
            return;
        }
        Statement st = pending ?? new Statement();
        pending = null;
        string first = current.First(c => c.Trim() != "").ToLowerInvariant();
        st.Sql = first == "create" ? TranslateCreate(string.Concat(current)) : Translate(current, conn);
        if (first == "truncate")
        {
            // TRUNCATE TABLE also restarts the IDENTITY column.
            string table = current.Last(c => c.Trim() != "");
            st.Sql = "delete from " + table + "; delete from sqlite_sequence where name = '" + table.Trim('[', ']') + "'";
        }
        st.IsQuery = first == "select" || st.Sql.Contains(" returning ");
        result.Add(st);
        current.Clear();
    }

    // TOP n, OUTPUT inserted.x, positional INSERT, the column named limit, convert(date, ...),
    // and parameter names, which T-SQL matches without regard to case.
    static string Translate(List<string> tokens, SqliteConnection conn)
    {
        List<string> outTokens = new List<string>();
        string limit = null;
        string returning = null;
        for (int i = 0; i < tokens.Count; i++)
        {
            string t = tokens[i];
            string lower = t.ToLowerInvariant();
            // Only the first TOP in a statement is handled, and its count is appended as LIMIT to
            // the whole statement, unlike SQL Server, where each TOP limits only its own query or
            // subquery.
            if (lower == "top" && limit == null)
            {
                int j = Next(tokens, i + 1);
                limit = tokens[j];
                i = j;
                continue;
            }
            // Only the single column after OUTPUT inserted. is kept and becomes RETURNING, whereas
            // SQL Server's OUTPUT also takes several columns, deleted values and INTO.
            if (lower == "output")
            {
                int j = Next(tokens, i + 1);   // inserted
                j = Next(tokens, j + 1);       // .
                j = Next(tokens, j + 1);       // column
                returning = tokens[j];
                i = j;
                continue;
            }
            if (lower == "values" && outTokens.Count(x => x.Trim() != "") == 3 && outTokens.First(x => x.Trim() != "").ToLowerInvariant() == "insert")
            {
                string table = outTokens.Last(x => x.Trim() != "");
                outTokens.Add("(" + string.Join(",", InsertColumns(conn, table)) + ") ");
            }
            if (lower == "limit")
            {
                t = "[limit]";
            }
            if (lower == "date" && outTokens.Count >= 2 && outTokens[outTokens.Count - 1] == "(" && outTokens[outTokens.Count - 2].ToLowerInvariant() == "convert")
            {
                t = "'date'";
            }
            if (t.StartsWith("@"))
            {
                t = lower;
            }
            outTokens.Add(t);
        }
        string sql = string.Concat(outTokens).Trim();
        if (returning != null)
        {
            sql += " returning " + returning;
        }
        if (limit != null)
        {
            sql += " limit " + limit;
        }
        return sql;
    }

    // The columns of a positional INSERT: all but the IDENTITY column.
    static List<string> InsertColumns(SqliteConnection conn, string table)
    {
        List<string> columns = new List<string>();
        using (SqliteCommand cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(" + table + ")";
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A column is left out when it belongs to the primary key and its declared
                    // type contains INT, whether or not it was IDENTITY, whereas SQL Server leaves
                    // out only the IDENTITY column.
                    if (reader.GetInt32(5) == 0 || !reader.GetString(2).ToUpperInvariant().Contains("INT"))
                    {
                        columns.Add("[" + reader.GetString(1) + "]");
                    }
                }
            }
        }
        return columns;
    }

    // CREATE TABLE: IDENTITY becomes an autoincrement key, text columns compare without regard
    // to case, as SQL Server's default collation does.
    static string TranslateCreate(string sql)
    {
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\b(n?varchar|n?char)\s*\(\s*max\s*\)", "$1", RegexOptions.IgnoreCase);
        // SQLite's NOCASE folds only ASCII letters, so non-ASCII text still compares by case,
        // unlike SQL Server's case-insensitive default collations.
        sql = Regex.Replace(sql, @"\b(n?varchar|n?char)(\s*\(\s*\d+\s*\))?", "$0 COLLATE NOCASE", RegexOptions.IgnoreCase);
        return sql;
    }
}

class Session
{
    const byte SqlBatch = 1, Rpc = 3, TabularResult = 4, Attention = 6, Login7 = 16, PreLogin = 18;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient client;
    readonly NetworkStream stream;
    SqliteConnection conn;
    string database;

    public Session(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    public void Serve()
    {
        try
        {
            while (true)
            {
                byte type;
                byte[] payload = ReadMessage(out type);
                if (payload == null)
                {
                    break;
                }
                if (type == PreLogin)
                {
                    Send(PreLoginReply());
                }
                else if (type == Login7)
                {
                    Send(Login(payload));
                }
                else if (type == SqlBatch)
                {
                    int headers = BitConverter.ToInt32(payload, 0);
                    string sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
                    Send(Execute(sql, new List<SqliteParameter>(), false));
                }
                else if (type == Rpc)
                {
                    Send(ExecuteRpc(payload));
                }
                else if (type == Attention)
                {
                    // The reply only acknowledges the attention and cancels nothing, because each
                    // request has been answered in full before the next message is read; SQL
                    // Server stops the running request.
                    TdsWriter w = new TdsWriter();
                    w.Done(0xFD, 0x20, 0, 0);
                    Send(w.ToArray());
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException)
        {
        }
        finally
        {
            if (conn != null) conn.Dispose();
            client.Close();
        }
    }

    byte[] ReadMessage(out byte type)
    {
        type = 0;
        MemoryStream ms = new MemoryStream();
        byte[] header = new byte[8];
        while (true)
        {
            if (!ReadFull(header, 8))
            {
                return null;
            }
            type = header[0];
            int length = (header[2] << 8) | header[3];
            byte[] body = new byte[length - 8];
            if (!ReadFull(body, body.Length))
            {
                return null;
            }
            ms.Write(body, 0, body.Length);
            if ((header[1] & 0x01) != 0)
            {
                return ms.ToArray();
            }
        }
    }

    bool ReadFull(byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Send(byte[] data)
    {
        const int packetSize = 4096;
        int offset = 0;
        byte packetId = 1;
        do
        {
            int chunk = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + chunk >= data.Length;
            byte[] packet = new byte[chunk + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((chunk + 8) >> 8);
            packet[3] = (byte)((chunk + 8) & 0xFF);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, chunk);
            stream.Write(packet, 0, packet.Length);
            offset += chunk;
        } while (offset < data.Length);
    }

    static byte[] PreLoginReply()
    {
        // VERSION, ENCRYPTION (not supported, so no TLS), INSTOPT, THREADID, MARS (off).
        byte[][] values = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        MemoryStream ms = new MemoryStream();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            ms.WriteByte((byte)i);
            ms.WriteByte((byte)(offset >> 8));
            ms.WriteByte((byte)offset);
            ms.WriteByte((byte)(values[i].Length >> 8));
            ms.WriteByte((byte)values[i].Length);
            offset += values[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (byte[] v in values) ms.Write(v, 0, v.Length);
        return ms.ToArray();
    }

    byte[] Login(byte[] p)
    {
        int dbOffset = BitConverter.ToUInt16(p, 68);
        int dbLength = BitConverter.ToUInt16(p, 70);
        database = dbLength == 0 ? "master" : Encoding.Unicode.GetString(p, dbOffset, dbLength * 2);
        conn = SqlServerStub.Open(database);
        TdsWriter w = new TdsWriter();
        TdsWriter ack = new TdsWriter();
        ack.Byte(1);
        ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.BVarChar("SqlServerStub");
        ack.Bytes(new byte[] { 16, 0, 0, 0 });
        w.Byte(0xAD);
        w.UShort(ack.Length);
        w.Bytes(ack.ToArray());
        TdsWriter env = new TdsWriter();
        env.Byte(1);
        env.BVarChar(database);
        env.BVarChar("master");
        w.EnvChange(env);
        env = new TdsWriter();
        env.Byte(7);
        env.Byte(5);
        env.Bytes(Collation);
        env.Byte(0);
        w.EnvChange(env);
        env = new TdsWriter();
        env.Byte(4);
        env.BVarChar("4096");
        env.BVarChar("4096");
        w.EnvChange(env);
        w.Done(0xFD, 0, 0, 0);
        return w.ToArray();
    }

    // sp_executesql: @stmt, @params, then the values.
    byte[] ExecuteRpc(byte[] p)
    {
        TdsReader r = new TdsReader(p);
        r.Pos = BitConverter.ToInt32(p, 0);
        int nameLength = r.UShort();
        if (nameLength == 0xFFFF)
        {
            r.UShort();
        }
        else
        {
            r.Pos += nameLength * 2;
        }
        r.UShort();
        string sql = null;
        List<SqliteParameter> parameters = new List<SqliteParameter>();
        int index = 0;
        while (r.Pos < p.Length)
        {
            string name = r.BVarChar();
            r.Byte();
            object value = r.Value();
            if (index == 0)
            {
                sql = (string)value;
            }
            else if (index > 1)
            {
                parameters.Add(new SqliteParameter(name.ToLowerInvariant(), value ?? DBNull.Value));
            }
            index++;
        }
        return Execute(sql, parameters, true);
    }

    byte[] Execute(string batch, List<SqliteParameter> parameters, bool inProc)
    {
        TdsWriter w = new TdsWriter();
        byte doneToken = inProc ? (byte)0xFF : (byte)0xFD;
        try
        {
            foreach (Statement st in Translator.Split(batch, conn))
            {
                Run(conn, st, parameters, w, doneToken);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("SqlServerStub error: " + e.Message + "\n  in: " + batch);
            // Every failure goes out as error 50000, state 1, class 16 with the SQLite message,
            // whereas SQL Server sends its own number and text for each kind of error.
            w.Error(e.Message);
            w.Done(doneToken, 0x02 | (inProc ? 0x01 : 0), 0, 0);
        }
        if (inProc)
        {
            w.Byte(0x79);
            w.Int(0);
            w.Done(0xFE, 0, 0, 0);
        }
        else
        {
            w.Done(0xFD, 0, 0, 0);
        }
        return w.ToArray();
    }

    public static void Run(SqliteConnection conn, Statement st, List<SqliteParameter> parameters, TdsWriter w, byte doneToken = 0xFD)
    {
        if (st.Condition != null)
        {
            using (SqliteCommand check = Command(conn, st.Condition, parameters))
            {
                bool exists = Convert.ToInt64(check.ExecuteScalar()) != 0;
                if (exists == st.Negate)
                {
                    return;
                }
            }
        }
        using (SqliteCommand cmd = Command(conn, st.Sql, parameters))
        {
            if (!st.IsQuery)
            {
                int count = cmd.ExecuteNonQuery();
                if (w != null) w.Done(doneToken, 0x11, 0xC5, count);
                return;
            }
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                long rows = 0;
                if (w != null) w.ColumnMetadata(reader);
                while (reader.Read())
                {
                    if (w != null) w.Row(reader);
                    rows++;
                }
                if (w != null) w.Done(doneToken, 0x11, 0xC1, rows);
            }
        }
    }

    static SqliteCommand Command(SqliteConnection conn, string sql, List<SqliteParameter> parameters)
    {
        SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (SqliteParameter p in parameters)
        {
            if (Regex.IsMatch(sql, Regex.Escape(p.ParameterName) + @"\b"))
            {
                cmd.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value));
            }
        }
        return cmd;
    }
}

class TdsReader
{
    readonly byte[] p;
    public int Pos;

    public TdsReader(byte[] p)
    {
        this.p = p;
    }

    public byte Byte() => p[Pos++];
    public int UShort() { int v = BitConverter.ToUInt16(p, Pos); Pos += 2; return v; }
    public string BVarChar() { int n = Byte(); string s = Encoding.Unicode.GetString(p, Pos, n * 2); Pos += n * 2; return s; }

    // One RPC parameter value, by its TYPE_INFO.
    public object Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6A: case 0x6C:
            {
                int max = Byte();
                int scale = 0;
                if (type == 0x6A || type == 0x6C)
                {
                    Byte();
                    scale = Byte();
                }
                int len = Byte();
                if (len == 0) return null;
                byte[] b = p.Skip(Pos).Take(len).ToArray();
                Pos += len;
                if (type == 0x68) return b[0] != 0 ? 1L : 0L;
                if (type == 0x6D) return len == 4 ? (double)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                if (type == 0x26) return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                byte[] m = new byte[16];
                Array.Copy(b, 1, m, 0, len - 1);
                decimal d = new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, (byte)scale);
                // Decimal and numeric parameters arrive as double, so digits beyond double's
                // precision are lost, whereas SQL Server keeps them exact.
                return (double)d;
            }
            case 0xE7: case 0xEF:
            {
                int max = UShort();
                Pos += 5;
                byte[] b;
                if (max == 0xFFFF)
                {
                    b = Plp();
                }
                else
                {
                    int len = UShort();
                    if (len == 0xFFFF) return null;
                    b = p.Skip(Pos).Take(len).ToArray();
                    Pos += len;
                }
                return b == null ? null : Encoding.Unicode.GetString(b);
            }
            default:
                // Only integer, bit, float, decimal, numeric, nvarchar and nchar parameters are
                // read; any other type, such as datetime, fails the whole call, which SQL Server
                // would accept.
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(p, Pos);
        Pos += 8;
        if (total == ulong.MaxValue) return null;
        MemoryStream ms = new MemoryStream();
        while (true)
        {
            int chunk = BitConverter.ToInt32(p, Pos);
            Pos += 4;
            if (chunk == 0) break;
            ms.Write(p, Pos, chunk);
            Pos += chunk;
        }
        return ms.ToArray();
    }
}

class TdsWriter
{
    readonly MemoryStream ms = new MemoryStream();
    List<string> kinds;
    List<int> scales;

    public int Length => (int)ms.Length;
    public byte[] ToArray() => ms.ToArray();
    public void Byte(int b) => ms.WriteByte((byte)b);
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(TdsWriter env)
    {
        Byte(0xE3);
        UShort(env.Length);
        Bytes(env.ToArray());
    }

    public void Done(byte token, int status, int command, long count)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Bytes(BitConverter.GetBytes(count));
    }

    public void Error(string message)
    {
        TdsWriter e = new TdsWriter();
        e.Int(50000);
        e.Byte(1);
        e.Byte(16);
        e.USVarChar(message);
        e.BVarChar("SqlServerStub");
        e.BVarChar("");
        e.Int(1);
        Byte(0xAA);
        UShort(e.Length);
        Bytes(e.ToArray());
    }

    // Column types come from the declared types: bit as BIT, int as INT, decimal with its scale,
    // float as FLOAT and everything else as nvarchar(max).
    public void ColumnMetadata(SqliteDataReader reader)
    {
        kinds = new List<string>();
        scales = new List<int>();
        Byte(0x81);
        UShort(reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string decl = (reader.GetDataTypeName(i) ?? "").ToLowerInvariant();
            Int(0);
            UShort(0x0009);
            string kind = decl.Contains("bit") ? "bit" : decl.Contains("bigint") ? "bigint" : decl.Contains("int") ? "int"
                : decl.Contains("decimal") || decl.Contains("numeric") || decl.Contains("money") ? "decimal"
                : decl.Contains("real") || decl.Contains("float") || decl.Contains("double") ? "float" : "text";
            int scale = 0;
            Match m = Regex.Match(decl, @",\s*(\d+)");
            if (kind == "decimal") scale = m.Success ? int.Parse(m.Groups[1].Value) : 2;
            kinds.Add(kind);
            scales.Add(scale);
            switch (kind)
            {
                case "bit": Byte(0x68); Byte(1); break;
                case "int": Byte(0x26); Byte(4); break;
                case "bigint": Byte(0x26); Byte(8); break;
                case "float": Byte(0x6D); Byte(8); break;
                // Decimals are always described with precision 38, and with scale 2 when the
                // declared type gives none, whereas SQL Server reports the column's own precision
                // and scale.
                case "decimal": Byte(0x6A); Byte(17); Byte(38); Byte(scale); break;
                default: Byte(0xE7); UShort(0xFFFF); Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            BVarChar(reader.GetName(i));
        }
    }

    public void Row(SqliteDataReader reader)
    {
        Byte(0xD1);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            bool isNull = reader.IsDBNull(i);
            switch (kinds[i])
            {
                case "bit":
                    if (isNull) { Byte(0); break; }
                    Byte(1);
                    Byte(Convert.ToInt64(reader.GetValue(i)) != 0 ? 1 : 0);
                    break;
                case "int":
                    if (isNull) { Byte(0); break; }
                    Byte(4);
                    Int((int)Convert.ToInt64(reader.GetValue(i)));
                    break;
                case "bigint":
                    if (isNull) { Byte(0); break; }
                    Byte(8);
                    Bytes(BitConverter.GetBytes(Convert.ToInt64(reader.GetValue(i))));
                    break;
                case "float":
                    if (isNull) { Byte(0); break; }
                    Byte(8);
                    Bytes(BitConverter.GetBytes(Convert.ToDouble(reader.GetValue(i))));
                    break;
                case "decimal":
                {
                    if (isNull) { Byte(0); break; }
                    decimal d = Math.Round(Convert.ToDecimal(reader.GetValue(i)), scales[i]);
                    decimal scaled = Math.Abs(d);
                    for (int s = 0; s < scales[i]; s++) scaled *= 10;
                    int[] bits = decimal.GetBits(decimal.Truncate(scaled));
                    Byte(17);
                    Byte(d < 0 ? 0 : 1);
                    Int(bits[0]);
                    Int(bits[1]);
                    Int(bits[2]);
                    Int(0);
                    break;
                }
                default:
                {
                    if (isNull) { Bytes(BitConverter.GetBytes(ulong.MaxValue)); break; }
                    byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                    Bytes(BitConverter.GetBytes((ulong)b.Length));
                    if (b.Length > 0)
                    {
                        Int(b.Length);
                        Bytes(b);
                    }
                    Int(0);
                    break;
                }
            }
        }
    }
}
