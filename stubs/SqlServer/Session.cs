// Part of the SQL Server stand-in: one client connection, its login, transactions and the
// statements it runs.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Serves one client connection, keeping each database as a SQLite file with the server catalog
/// attached as srv. Run reads each message, answers it through a fresh token writer, and dispatches
/// login, SQL batch, RPC and transaction requests. Statements are tokenized and run one at a time,
/// and each step goes through Guarded, which reports failures as SQL Server errors.
/// </summary>
public class Session
{
    public readonly Server Server;
    private readonly TcpClient client;
    private readonly TdsStream tds;
    private readonly Rewriter rewriter;
    public int Spid;
    public string Login = "", Database = "", HostName = "", ProgramName = "";
    public DateTime LastBatch = DateTime.Now;
    private SqliteConnection db;
    private int tranCount;
    private long transactionId;
    private bool xactAbort;
    private long rowCount;
    private TokenWriter reply;
    private int doneToken;

    private class BatchAborted : Exception { }

    public Session(Server server, TcpClient client)
    {
        Server = server;
        this.client = client;
        tds = client == null ? null : new TdsStream(client.GetStream());
        rewriter = new Rewriter(this);
    }

    /// <summary>
    /// Only the login named sa counts as sysadmin here, and is_srvrolemember below follows the same
    /// rule, whereas SQL Server also makes other logins sysadmin through role membership.
    /// </summary>
    public bool IsSysAdmin => Login.Equals("sa", StringComparison.OrdinalIgnoreCase);

    public void Kill()
    {
        try { client.Client.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
        client.Close();
    }

    public void Run()
    {
        try
        {
            while (tds.ReadMessage() is var (type, data))
            {
                LastBatch = DateTime.Now;
                reply = new TokenWriter();
                switch (type)
                {
                    case 0x12: tds.Send(4, PreLogin()); continue;
                    case 0x10: if (!LoginRequest(data)) return; break;
                    case 0x01: SqlBatch(data); break;
                    case 0x03: Rpc(data); break;
                    case 0x0E: TransactionRequest(data); break;
                    case 0x06: reply.Done(0xFD, TokenWriter.DoneAttention, 0); break;
                    default: return;
                }
                tds.Send(4, reply.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
        catch (Exception e) { Console.Error.WriteLine("Session " + Spid + " ended: " + e); }
        finally
        {
            Server.Sessions.TryRemove(Spid, out _);
            if (db != null)
            {
                if (tranCount > 0) try { Server.Run(db, "ROLLBACK"); } catch (SqliteException) { }
                db.Dispose();
            }
            client.Close();
        }
    }

    private static byte[] PreLogin()
    {
        // VERSION, ENCRYPTION (2: not supported, so the login comes in plain), INSTOPT, THREADID, MARS
        byte[][] options = { new byte[] { 10, 50, 0x06, 0x40, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        var ms = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            ms.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (byte[] o in options) ms.Write(o);
        return ms.ToArray();
    }

    private bool LoginRequest(byte[] data)
    {
        string Field(int at)
        {
            int offset = BitConverter.ToUInt16(data, at), length = BitConverter.ToUInt16(data, at + 2);
            return Encoding.Unicode.GetString(data, offset, length * 2);
        }
        byte[] version = data[4..8];
        tds.PacketSize = Math.Max(512, BitConverter.ToInt32(data, 8));
        HostName = Field(36);
        Login = Field(40);
        int pwOffset = BitConverter.ToUInt16(data, 44), pwLength = BitConverter.ToUInt16(data, 46);
        byte[] pw = new byte[pwLength * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int b = data[pwOffset + i] ^ 0xA5;
            pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
        }
        string password = Encoding.Unicode.GetString(pw);
        ProgramName = Field(48);
        string database = Field(68);
        if (database.Length == 0) database = "master";

        if (!Server.Logins.TryGetValue(Login, out string expected) || expected != password)
            return Refuse(null);
        string name;
        using (var catalog = Server.Open(Server.CatalogPath))
            name = Server.Scalar(catalog, "SELECT name FROM databases WHERE name = @n", ("@n", database)) as string;
        if (name == null)
            return Refuse("Cannot open database \"" + database + "\" requested by the login. The login failed.");
        Database = name;
        db = OpenDatabase(name);
        Spid = Server.NewSpid();
        tds.Spid = (short)Spid;
        Server.Sessions[Spid] = this;

        reply.EnvChange(1, Database, "master");
        reply.EnvChangeBytes(7, TdsStream.Collation, Array.Empty<byte>());
        reply.EnvChange(2, "us_english", "");
        reply.EnvChange(4, tds.PacketSize.ToString(), "4096");
        reply.Sized(0xAD, t =>
        {
            t.Byte(1);
            t.Bytes(new[] { version[3], version[2], version[1], version[0] });
            t.BVarChar("Microsoft SQL Server");
            t.Bytes(new byte[] { 10, 50, 0x06, 0x40 });
        });
        reply.Done(0xFD, 0, 0);
        return true;
    }

    private bool Refuse(string databaseMessage)
    {
        if (databaseMessage != null) reply.Message(4060, 11, databaseMessage, Server.Name);
        reply.Message(18456, 14, "Login failed for user '" + Login + "'.", Server.Name);
        reply.Done(0xFD, TokenWriter.DoneError, 0);
        tds.Send(4, reply.ToArray());
        return false;
    }

    private SqliteConnection OpenDatabase(string name)
    {
        SqliteConnection conn = Server.Open(Server.DatabasePath(name));
        Server.Run(conn, "ATTACH DATABASE @p AS srv", ("@p", Server.CatalogPath));
        conn.CreateFunction("ts_type", (string decl) => TypePart(decl, 0));
        conn.CreateFunction("ts_size", (string decl, long part) => TypePart(decl, (int)part));
        conn.CreateFunction("is_srvrolemember", (string role, string login) =>
            role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase) && login.Equals("sa", StringComparison.OrdinalIgnoreCase) ? 1L : 0L);
        // TABLE_SCHEMA is always dbo in these views, whereas SQL Server reports each object's own
        // schema.
        Server.Run(conn, @"CREATE TEMP VIEW information_schema_columns AS
            SELECT " + TSql.Quote(name) + @" AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME,
              p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, CASE WHEN p.""notnull"" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE,
              ts_type(p.type) AS DATA_TYPE, ts_size(p.type, 1) AS CHARACTER_MAXIMUM_LENGTH,
              ts_size(p.type, 2) AS NUMERIC_PRECISION, ts_size(p.type, 3) AS NUMERIC_SCALE
            FROM main.sqlite_master m JOIN pragma_table_info(m.name, 'main') p
            WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite_%';
            CREATE TEMP VIEW information_schema_tables AS
            SELECT " + TSql.Quote(name) + @" AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME,
              CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE
            FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%'");
        return conn;
    }

    /// <summary>
    /// Parts of a declared type such as decimal(6,1): 0 the type name, 1 the character length,
    /// 2 the numeric precision, 3 the numeric scale.
    /// </summary>
    private static object TypePart(string decl, int part)
    {
        decl = (decl ?? "").Trim().ToLowerInvariant();
        int open = decl.IndexOf('(');
        string type = (open < 0 ? decl : decl[..open]).Trim();
        string[] args = open < 0 ? Array.Empty<string>() : decl[(open + 1)..].TrimEnd(')').Split(',');
        bool text = type.Contains("char") || type.Contains("binary");
        bool exact = type is "decimal" or "numeric";
        switch (part)
        {
            case 0: return type;
            case 1: return text ? (args.Length > 0 ? (args[0].Trim() == "max" ? -1L : long.Parse(args[0])) : 1L) : null;
            case 2: return exact ? (args.Length > 0 ? long.Parse(args[0]) : 18L) : type switch { "int" => 10L, "bigint" => 19L, "smallint" => 5L, "tinyint" => 3L, "float" => 53L, _ => null };
            default: return exact ? (args.Length > 1 ? long.Parse(args[1]) : 0L) : type.Contains("int") ? 0L : null;
        }
    }

    public string GlobalVariable(string name) => name.ToUpperInvariant() switch
    {
        "@@TRANCOUNT" => tranCount.ToString(),
        "@@SPID" => Spid.ToString(),
        "@@ROWCOUNT" => rowCount.ToString(),
        "@@VERSION" => TSql.Quote(Server.VersionText),
        _ => throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".")
    };

    // ----- requests -----

    private void SqlBatch(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        doneToken = 0xFD;
        RunBatch(Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos), null);
        reply.Done(0xFD, 0, 0);
    }

    private void Rpc(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        int nameLength = r.UShort();
        // Of the numbered procedures, only ID 10 is recognized, as sp_executesql. Any other ID
        // becomes an empty name and fails with error 2812, whereas SQL Server also serves the
        // other numbered system procedures such as sp_prepare.
        string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Unicode(nameLength);
        r.UShort();
        var parameters = new List<(string name, object value)>();
        while (!r.AtEnd)
        {
            string name = r.Unicode(r.Byte());
            r.Byte();
            parameters.Add((name, r.TypedValue()));
        }
        doneToken = 0xFF;
        proc = proc.Split('.')[^1].Trim('[', ']');
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            RunBatch((string)parameters[0].value, parameters.Skip(2).ToList());
        else
            Guarded(() => Procedure(proc, parameters.Select(p => p.value).ToList()));
        // The return status is always 0 and no output parameter values are sent back, whereas SQL
        // Server returns the procedure's own status and output values.
        reply.Byte(0x79);
        reply.Int(0);
        reply.Done(0xFE, 0, 0);
    }

    private void TransactionRequest(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        int request = r.UShort();
        doneToken = 0xFD;
        Guarded(() =>
        {
            switch (request)
            {
                case 5: r.Byte(); BeginTransaction(); break;
                case 7: CommitTransaction(); break;
                case 8:
                    string name = r.Unicode(r.Byte() / 2);
                    if (name.Length > 0) RollbackTo(name); else RollbackTransaction();
                    break;
                case 9: Save(r.Unicode(r.Byte() / 2)); break;
            }
        });
        reply.Done(0xFD, 0, 0);
    }

    // ----- transactions -----

    private void BeginTransaction()
    {
        if (tranCount++ > 0) return;
        Server.Run(db, "BEGIN");
        transactionId = Server.NewTransaction();
        reply.EnvChangeBytes(8, BitConverter.GetBytes(transactionId), Array.Empty<byte>());
    }

    private void CommitTransaction()
    {
        if (tranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (--tranCount > 0) return;
        Server.Run(db, "COMMIT");
        reply.EnvChangeBytes(9, Array.Empty<byte>(), BitConverter.GetBytes(transactionId));
    }

    private void RollbackTransaction()
    {
        if (tranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        tranCount = 0;
        Server.Run(db, "ROLLBACK");
        reply.EnvChangeBytes(10, Array.Empty<byte>(), BitConverter.GetBytes(transactionId));
    }

    private void Save(string name)
    {
        if (tranCount == 0) throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
        Server.Run(db, "SAVEPOINT \"" + name + "\"");
    }

    private void RollbackTo(string name)
    {
        try { Server.Run(db, "ROLLBACK TO \"" + name + "\""); }
        catch (SqliteException) { throw new SqlError(6401, "Cannot roll back " + name + ". No transaction or savepoint of that name was found."); }
    }

    // ----- statements -----

    /// <summary>Runs a step, reporting an error as SQL Server does; false when it failed.</summary>
    private bool Guarded(Action step)
    {
        try
        {
            step();
            return true;
        }
        catch (Exception e) when (e is SqlError or SqliteException or FormatException or InvalidCastException or OverflowException or NotSupportedException)
        {
            var error = e as SqlError ?? Translate(e);
            firstError ??= error.Message;
            // Every error is sent with severity 16, unlike SQL Server, where each error carries
            // its own severity.
            reply.Message(error.Number, 16, error.Message, Server.Name);
            reply.Done(doneToken, TokenWriter.DoneError | TokenWriter.DoneMore, 0);
            if (xactAbort && tranCount > 0) RollbackTransaction();
            if (xactAbort) throw new BatchAborted();
            // With XACT_ABORT off, the batch always continues with the next statement here,
            // whereas SQL Server aborts the whole batch for some errors, such as conversion
            // failures.
            return false;
        }
    }

    private static SqlError Translate(Exception e)
    {
        string m = e is SqliteException s ? s.Message.Replace("SQLite Error " + s.SqliteErrorCode + ": ", "").Trim('\'', ' ', '.') : e.Message;
        if (m.StartsWith("no such table: ")) return new SqlError(208, "Invalid object name '" + m[15..].Replace("main.", "") + "'.");
        if (m.StartsWith("no such column: ")) return new SqlError(207, "Invalid column name '" + m[16..] + "'.");
        if (m.StartsWith("table ") && m.EndsWith(" already exists")) return new SqlError(2714, "There is already an object named '" + m[6..^15].Trim('"') + "' in the database.");
        if (m.Contains("UNIQUE constraint failed")) return new SqlError(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key. " + m);
        if (m.Contains("NOT NULL constraint failed")) return new SqlError(515, "Cannot insert the value NULL into column. " + m);
        if (m.Contains("syntax error")) return new SqlError(102, "Incorrect syntax. " + m);
        return new SqlError(50000, m);
    }

    /// <summary>
    /// Creates a database as sa, without a client, and runs a script of GO-separated batches in it;
    /// gives the first error, or null.
    /// </summary>
    public static string CreateDatabase(Server server, string name, string script)
    {
        var s = new Session(server, null) { Login = "sa", Database = "master", reply = new TokenWriter(), doneToken = 0xFD };
        try
        {
            s.db = s.OpenDatabase("master");
            s.Guarded(() => s.CreateDatabase(name));
            s.db.Dispose();
            s.db = s.OpenDatabase(name);
            s.Database = name;
            foreach (string batch in System.Text.RegularExpressions.Regex.Split(script, @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline))
                if (s.firstError == null) s.RunBatch(batch, null);
            return s.firstError;
        }
        finally { s.db?.Dispose(); }
    }

    private string firstError;

    private void RunBatch(string sql, List<(string name, object value)> parameters)
    {
        try
        {
            List<Token> t = null;
            if (!Guarded(() => t = TSql.Tokenize(sql))) return;
            int pos = 0;
            RunBlock(t, ref pos, false, true, parameters);
        }
        catch (BatchAborted) { }
    }

    private void RunBlock(List<Token> t, ref int pos, bool inBlock, bool exec, List<(string, object)> parameters)
    {
        while (pos < t.Count)
        {
            if (t[pos].Is(";")) { pos++; continue; }
            if (inBlock && t[pos].Is("END")) return;
            RunStatement(t, ref pos, exec, parameters);
        }
        if (inBlock) throw new SqlError(102, "Incorrect syntax near 'BEGIN'.");
    }

    private void RunStatement(List<Token> t, ref int pos, bool exec, List<(string, object)> parameters)
    {
        Token k = t[pos];
        if (k.Is("BEGIN") && !(pos + 1 < t.Count && (t[pos + 1].Is("TRAN") || t[pos + 1].Is("TRANSACTION"))))
        {
            pos++;
            RunBlock(t, ref pos, true, exec, parameters);
            pos++;
            return;
        }
        if (k.Is("IF"))
        {
            int end = TSql.ConditionEnd(t, pos + 1);
            List<Token> condition = t.GetRange(pos + 1, end - pos - 1);
            bool holds = false;
            if (exec && !Guarded(() => holds = Values.ToLong(Query(condition.Prepend(new Token(TokenKind.Word, "SELECT CASE WHEN"))
                .Append(new Token(TokenKind.Word, "THEN 1 ELSE 0 END")).ToList(), parameters).rows[0][0]) != 0))
                exec = false;
            pos = end;
            if (pos >= t.Count) throw new SqlError(102, "Incorrect syntax near the end of the IF statement.");
            RunStatement(t, ref pos, exec && holds, parameters);
            while (pos < t.Count && t[pos].Is(";")) pos++;
            if (pos < t.Count && t[pos].Is("ELSE"))
            {
                pos++;
                RunStatement(t, ref pos, exec && !holds, parameters);
            }
            return;
        }
        int stop = TSql.StatementEnd(t, pos);
        List<Token> statement = t.GetRange(pos, stop - pos);
        pos = stop;
        if (exec) Guarded(() => Statement(statement, parameters));
    }

    private (List<Column> columns, List<object[]> rows) Query(List<Token> t, List<(string, object)> parameters)
    {
        using var cmd = Command(t, parameters);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        var schema = reader.GetSchemaTable();
        var columns = new List<Column>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string table = schema.Rows[i]["BaseTableName"] as string, column = schema.Rows[i]["BaseColumnName"] as string;
            string decl = null;
            if (table != null && column != null)
                decl = Server.Scalar(db, "SELECT type FROM pragma_table_info(@t, @s) WHERE name = @c",
                    ("@t", table), ("@s", schema.Rows[i]["BaseCatalogName"] as string ?? "main"), ("@c", column)) as string;
            columns.Add(ColumnFor(reader.GetName(i), decl, rows.Select(r => r[i]).FirstOrDefault(v => v != null)));
        }
        rowCount = rows.Count;
        return (columns, rows);
    }

    private static Column ColumnFor(string name, string decl, object sample)
    {
        if (decl == null)
            return sample switch
            {
                long l => new Column(name, l is >= int.MinValue and <= int.MaxValue ? ColumnKind.Int : ColumnKind.BigInt),
                double => new Column(name, ColumnKind.Float),
                _ => new Column(name, ColumnKind.NVarChar)
            };
        string type = (string)TypePart(decl, 0);
        return type switch
        {
            "int" or "integer" or "smallint" or "tinyint" => new Column(name, ColumnKind.Int),
            "bigint" => new Column(name, ColumnKind.BigInt),
            "bit" => new Column(name, ColumnKind.Bit),
            "decimal" or "numeric" => new Column(name, ColumnKind.Decimal, (byte)(long)TypePart(decl, 2), (byte)(long)TypePart(decl, 3)),
            "datetime" or "smalldatetime" or "date" or "datetime2" => new Column(name, ColumnKind.DateTime),
            "float" or "real" => new Column(name, ColumnKind.Float),
            _ => new Column(name, ColumnKind.NVarChar)
        };
    }

    private SqliteCommand Command(List<Token> t, List<(string name, object value)> parameters)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = rewriter.Rewrite(t);
        cmd.CommandTimeout = 20;
        foreach (var (name, value) in parameters ?? new())
            if (t.Any(k => k.Kind == TokenKind.Variable && k.Text.Equals(name, StringComparison.OrdinalIgnoreCase)))
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Result(List<Column> columns, List<object[]> rows)
    {
        reply.Columns(columns, rows);
        reply.Done(doneToken, TokenWriter.DoneMore | TokenWriter.DoneCount, rows.Count);
    }

    private void Done(long rows) => reply.Done(doneToken, TokenWriter.DoneMore | TokenWriter.DoneCount, rows);

    private void NonQuery(List<Token> t, List<(string, object)> parameters)
    {
        using var cmd = Command(t, parameters);
        rowCount = cmd.ExecuteNonQuery();
        Done(rowCount);
    }

    private string Word(List<Token> t, int i) => i < t.Count ? t[i].Text.ToUpperInvariant() : "";

    private void Statement(List<Token> t, List<(string, object)> parameters)
    {
        switch (Word(t, 0))
        {
            case "SELECT":
                var (columns, rows) = Query(t, parameters);
                Result(columns, rows);
                break;
            case "INSERT": case "UPDATE": case "DELETE": NonQuery(t, parameters); break;
            case "CREATE" when Word(t, 1) == "DATABASE": CreateDatabase(t[2].Text); break;
            case "CREATE": case "DROP": NonQuery(t, parameters); break;
            case "ALTER" when Word(t, 1) == "TABLE": AlterTable(t, parameters); break;
            case "ALTER" when Word(t, 1) == "DATABASE": AlterDatabase(t); break;
            // Only SELECT and NonQuery statements update @@ROWCOUNT here. SET, PRINT, BEGIN and
            // COMMIT leave the previous count in place, whereas SQL Server resets it to 0 after
            // them.
            case "SET":
                if (Word(t, 1) == "XACT_ABORT") xactAbort = Word(t, 2) == "ON";
                Done(0);
                break;
            case "PRINT":
                object text = Query(t.Skip(1).Prepend(new Token(TokenKind.Word, "SELECT")).ToList(), parameters).rows[0][0];
                reply.Message(0, 0, Convert.ToString(text, CultureInfo.InvariantCulture) ?? "", Server.Name);
                Done(0);
                break;
            case "EXEC": case "EXECUTE":
                var args = TSql.SplitCommas(t.Skip(2).ToList()).Where(a => a.Count > 0)
                    .Select(a => Query(a.Prepend(new Token(TokenKind.Word, "SELECT")).ToList(), parameters).rows[0][0]).ToList();
                Procedure(t[1].Text, args);
                break;
            case "BEGIN": BeginTransaction(); Done(0); break;
            case "COMMIT": CommitTransaction(); Done(0); break;
            case "ROLLBACK":
                int n = Word(t, 1) is "TRAN" or "TRANSACTION" ? 2 : 1;
                if (n < t.Count) RollbackTo(t[n].Text); else RollbackTransaction();
                Done(0);
                break;
            case "SAVE": Save(t[^1].Text); Done(0); break;
            case "BACKUP": Backup(t); break;
            case "GRANT": case "REVOKE": case "DENY": Permission(t); break;
            case "KILL": KillSession((int)Values.ToLong(t[1].Text)); break;
            default: throw new SqlError(156, "Incorrect syntax near the keyword '" + t[0].Text + "'.");
        }
    }

    private void AlterTable(List<Token> t, List<(string, object)> parameters)
    {
        int at = t.FindIndex(k => k.Is("ADD") || k.Is("DROP"));
        if (at < 0) throw new SqlError(102, "Incorrect syntax near '" + t[^1].Text + "'.");
        bool add = t[at].Is("ADD");
        int first = add || !t[at + 1].Is("COLUMN") ? at + 1 : at + 2;
        foreach (var column in TSql.SplitCommas(t.Skip(first).ToList()))
        {
            var sql = t.Take(at).ToList();
            sql.Add(new Token(TokenKind.Word, add ? "ADD COLUMN" : "DROP COLUMN"));
            sql.AddRange(column);
            using var cmd = Command(sql, parameters);
            cmd.ExecuteNonQuery();
        }
        Done(0);
    }

    // ----- server catalog -----

    private string CatalogDatabase(string name)
    {
        return Server.Scalar(db, "SELECT name FROM srv.databases WHERE name = @n", ("@n", name)) as string
            ?? throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
    }

    private void CreateDatabase(string name)
    {
        if (!IsSysAdmin) throw new SqlError(262, "CREATE DATABASE permission denied in database 'master'.");
        if (Server.Scalar(db, "SELECT name FROM srv.databases WHERE name = @n", ("@n", name)) != null)
            throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
        Server.Open(Server.DatabasePath(name)).Dispose();
        Server.Run(db, "INSERT INTO srv.databases (name, recovery_model_desc, compatibility_level) VALUES (@n, 'SIMPLE', 100)", ("@n", name));
        Done(0);
    }

    private void AlterDatabase(List<Token> t)
    {
        string name = CatalogDatabase(t[2].Text);
        if (Word(t, 4) == "RECOVERY" && Word(t, 5) is "FULL" or "SIMPLE" or "BULK_LOGGED")
            Server.Run(db, "UPDATE srv.databases SET recovery_model_desc = @m WHERE name = @n", ("@m", Word(t, 5)), ("@n", name));
        else if (Word(t, 4) == "COMPATIBILITY_LEVEL")
            SetCompatibilityLevel(name, t[^1].Text);
        else throw new SqlError(102, "Incorrect syntax near '" + t[^1].Text + "'.");
        Done(0);
    }

    private void SetCompatibilityLevel(string database, object level)
    {
        long value = Values.ToLong(level);
        if (value is not (80 or 90 or 100)) throw new SqlError(15048, "Valid values of the database compatibility level are 80, 90, or 100.");
        Server.Run(db, "UPDATE srv.databases SET compatibility_level = @l WHERE name = @n", ("@l", value), ("@n", database));
    }

    private void Procedure(string name, List<object> args)
    {
        switch (name.Split('.')[^1].Trim('[', ']').ToLowerInvariant())
        {
            case "sp_dbcmptlevel":
                string database = Server.Scalar(db, "SELECT name FROM srv.databases WHERE name = @n", ("@n", Convert.ToString(args[0])?? "")) as string
                    ?? throw new SqlError(15010, "The database '" + args[0] + "' does not exist. Supply a valid database name. To see available databases, use sys.databases.");
                if (args.Count > 1 && args[1] != null) SetCompatibilityLevel(database, args[1]);
                else reply.Message(15054, 0, "The current compatibility level is " +
                    Server.Scalar(db, "SELECT compatibility_level FROM srv.databases WHERE name = @n", ("@n", database)) + ".", Server.Name);
                Done(0);
                break;
            case "sp_who2":
                bool all = IsSysAdmin || HasViewServerState();
                string[] names = { "SPID", "Status", "Login", "HostName", "BlkBy", "DBName", "Command", "CPUTime", "DiskIO", "LastBatch", "ProgramName", "SPID", "REQUESTID" };
                // CPUTime and DiskIO are always 0, BlkBy is always blank, and the calling
                // session's Command is always SELECT INTO, whereas SQL Server reports each
                // session's real figures and current command.
                var rows = Server.Sessions.Values.Where(s => all || s == this).OrderBy(s => s.Spid).Select(s => new object[]
                {
                    s.Spid.ToString().PadRight(5), s == this ? "RUNNABLE" : "sleeping", s.Login, s.HostName, "  .", s.Database,
                    s == this ? "SELECT INTO" : "AWAITING COMMAND", "0", "0", s.LastBatch.ToString("MM/dd HH:mm:ss"), s.ProgramName,
                    s.Spid.ToString().PadRight(5), "0"
                }).ToList();
                Result(names.Select(n => new Column(n, ColumnKind.NVarChar)).ToList(), rows);
                break;
            default:
                throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
        }
    }

    private bool HasViewServerState() =>
        Convert.ToInt64(Server.Scalar(db, "SELECT COUNT(*) FROM srv.server_permissions p JOIN srv.server_principals s ON p.grantee_principal_id = s.principal_id" +
            " WHERE s.name = @n AND p.permission_name = 'VIEW SERVER STATE' AND p.state = 'G'", ("@n", Login))) > 0;

    private void Permission(List<Token> t)
    {
        int to = t.FindIndex(k => k.Is("TO") || k.Is("FROM"));
        string permission = string.Join(" ", t.Skip(1).Take(to - 1).Select(k => k.Text.ToUpperInvariant()));
        // Only VIEW SERVER STATE can be granted, denied or revoked here, whereas SQL Server
        // accepts the other server permissions too.
        if (permission != "VIEW SERVER STATE" || to + 1 >= t.Count) throw new SqlError(102, "Incorrect syntax near '" + t[^1].Text + "'.");
        if (!Database.Equals("master", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(4621, "Permissions at the server scope can only be granted when the current database is master");
        if (!IsSysAdmin) throw new SqlError(4613, "Grantor does not have GRANT permission.");
        object principal = Server.Scalar(db, "SELECT principal_id FROM srv.server_principals WHERE name = @n", ("@n", t[to + 1].Text))
            ?? throw new SqlError(15151, "Cannot find the login '" + t[to + 1].Text + "', because it does not exist or you do not have permission.");
        Server.Run(db, "DELETE FROM srv.server_permissions WHERE grantee_principal_id = @p AND permission_name = @m", ("@p", principal), ("@m", permission));
        if (!t[0].Is("REVOKE"))
            Server.Run(db, "INSERT INTO srv.server_permissions VALUES (@p, @m, @s)", ("@p", principal), ("@m", permission), ("@s", t[0].Is("GRANT") ? "G" : "D"));
        Done(0);
    }

    private void KillSession(int spid)
    {
        if (!IsSysAdmin) throw new SqlError(6102, "User does not have permission to use the KILL statement.");
        if (spid == Spid) throw new SqlError(6104, "Cannot use KILL to kill your own process.");
        if (!Server.Sessions.TryRemove(spid, out Session other)) throw new SqlError(6106, "Process ID " + spid + " is not an active process ID.");
        other.Kill();
        Done(0);
    }

    private void Backup(List<Token> t)
    {
        bool log = Word(t, 1) == "LOG";
        string name = CatalogDatabase(t[2].Text);
        int disk = t.FindIndex(k => k.Is("DISK"));
        if (disk < 0 || disk + 2 >= t.Count || t[disk + 2].Kind != TokenKind.String) throw new SqlError(102, "Incorrect syntax near 'TO'.");
        string file = t[disk + 2].Text;
        if (tranCount > 0) throw new SqlError(3021, "Cannot perform a backup or restore operation within a transaction.");
        if (log && (string)Server.Scalar(db, "SELECT recovery_model_desc FROM srv.databases WHERE name = @n", ("@n", name)) == "SIMPLE")
            throw new SqlError(4208, "The statement BACKUP LOG is not allowed while the recovery model is SIMPLE. Use BACKUP DATABASE or change the recovery model using ALTER DATABASE.");
        DateTime start = DateTime.Now;
        try
        {
            File.Delete(file);
            // A log backup writes only a one-line text file, and a database backup writes a plain
            // SQLite copy. SQL Server instead writes backups in its own media format, which
            // RESTORE reads.
            if (log) File.WriteAllText(file, "Log backup of database " + name + " taken " + Values.Format(start) + Environment.NewLine);
            else using (var source = Server.Open(Server.DatabasePath(name))) Server.Run(source, "VACUUM INTO @f", ("@f", file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException)
        {
            throw new SqlError(3201, "Cannot open backup device '" + file + "'. " + e.Message);
        }
        Server.Run(db, "INSERT INTO srv.backupset VALUES (@n, @t, @s, @f, @d)",
            ("@n", name), ("@t", log ? "L" : "D"), ("@s", Values.Format(start)), ("@f", Values.Format(DateTime.Now)), ("@d", file));
        reply.Message(3014, 0, "BACKUP " + (log ? "LOG" : "DATABASE") + " successfully processed.", Server.Name);
        Done(0);
    }
}
