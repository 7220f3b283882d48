// Stand-in for Microsoft SQL Server, which these machines lack. It speaks TDS on 127.0.0.1 to
// System.Data.SqlClient, keeps each database in its own SQLite file in a data folder, keeps the
// server catalog (databases, backups, devices, logins and their permissions) in server.catalog
// there, and answers from that state.
// Usage: SqlServer --port N --data DIR --login NAME:PASSWORD [--login ...] [--version X.Y.Z.W]
//        [--create DATABASE:SCRIPT ...]
// The login sa is the sysadmin. --create makes a database that is missing and runs the T-SQL
// script (batches separated by GO) in it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Server
{
    public string DataDir;
    /// <summary>
    /// The reported version is this fixed string unless --version gives another, whereas SQL Server
    /// reports its own build.
    /// </summary>
    public string ProductVersion = "10.50.1600.1";
    public string Name = "STANDIN";
    /// <summary>
    /// Passwords live only in memory for this run, as given by --login, unlike SQL Server, which
    /// stores logins itself.
    /// </summary>
    public readonly Dictionary<string, string> Logins = new(StringComparer.OrdinalIgnoreCase);
    public readonly ConcurrentDictionary<int, Session> Sessions = new();
    private int nextSpid = 50;
    private long nextTransaction;

    public string CatalogPath => Path.Combine(DataDir, "server.catalog");
    /// <summary>
    /// Each database is a single file named by its lower-cased name, unlike SQL Server, which keeps
    /// separate data and log files.
    /// </summary>
    public string DatabasePath(string name) => Path.Combine(DataDir, name.ToLowerInvariant() + ".db");
    public int NewSpid() => Interlocked.Increment(ref nextSpid);
    public long NewTransaction() => Interlocked.Increment(ref nextTransaction);
    public string VersionText => "Microsoft SQL Server " + ProductVersion + " (stand-in)";

    public static SqliteConnection Open(string path)
    {
        var conn = new SqliteConnection("Data Source=" + path + ";Pooling=False;Default Timeout=20");
        conn.Open();
        Run(conn, "PRAGMA journal_mode=WAL");
        return conn;
    }

    public static void Run(SqliteConnection conn, string sql, params (string, object)[] parameters)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public static object Scalar(SqliteConnection conn, string sql, params (string, object)[] parameters)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>Creates the catalog, the master database and a principal for each login.</summary>
    public void Initialize()
    {
        Directory.CreateDirectory(DataDir);
        using var conn = Open(CatalogPath);
        Run(conn, @"CREATE TABLE IF NOT EXISTS databases (database_id INTEGER PRIMARY KEY, name nvarchar(128) COLLATE NOCASE UNIQUE,
                      recovery_model_desc nvarchar(60), compatibility_level int);
                    CREATE TABLE IF NOT EXISTS backupset (database_name nvarchar(128) COLLATE NOCASE, type nvarchar(1),
                      backup_start_date datetime, backup_finish_date datetime, physical_device_name nvarchar(260));
                    CREATE TABLE IF NOT EXISTS sysdevices (name nvarchar(128) COLLATE NOCASE, phyname nvarchar(260));
                    CREATE TABLE IF NOT EXISTS server_principals (principal_id INTEGER PRIMARY KEY, name nvarchar(128) COLLATE NOCASE UNIQUE);
                    CREATE TABLE IF NOT EXISTS server_permissions (grantee_principal_id int, permission_name nvarchar(128), state nvarchar(1));
                    INSERT OR IGNORE INTO databases (name, recovery_model_desc, compatibility_level) VALUES ('master', 'SIMPLE', 100);");
        foreach (string login in Logins.Keys)
            Run(conn, "INSERT OR IGNORE INTO server_principals (name) VALUES (@n)", ("@n", login));
        Open(DatabasePath("master")).Dispose();
    }

    public static void Main(string[] args)
    {
        var server = new Server();
        int port = 1433;
        var creates = new List<string[]>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--data": server.DataDir = Path.GetFullPath(args[i + 1]); break;
                case "--version": server.ProductVersion = args[i + 1]; break;
                case "--create": creates.Add(args[i + 1].Split(':', 2)); break;
                case "--login":
                    string[] parts = args[i + 1].Split(':', 2);
                    server.Logins[parts[0]] = parts[1];
                    break;
            }
        }
        if (server.DataDir == null || server.Logins.Count == 0)
        {
            Console.Error.WriteLine("Usage: SqlServer --port N --data DIR --login NAME:PASSWORD [--login ...] [--version X.Y.Z.W] [--create DATABASE:SCRIPT]");
            Environment.Exit(2);
        }
        server.Initialize();
        foreach (string[] create in creates)
        {
            using (var catalog = Open(server.CatalogPath))
                if (Scalar(catalog, "SELECT name FROM databases WHERE name = @n", ("@n", create[0])) != null) continue;
            string error = Session.CreateDatabase(server, create[0], File.ReadAllText(create[1]));
            if (error != null)
            {
                Console.Error.WriteLine("Could not create " + create[0] + ": " + error);
                Environment.Exit(1);
            }
        }
        // Listens only on the loopback address, so unlike SQL Server it cannot be reached from
        // another machine.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port + ", data in " + server.DataDir);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            var session = new Session(server, client);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}
