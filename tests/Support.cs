/*
 * Shared test helpers: locating the repository root, making temp folders, running the SQL Server
 * process the database tests use, building a script base on disk, and answering modal message
 * boxes. StandInServer is created once by xUnit for the "server" collection and shared by every
 * test class in it. Tests create a database on it with NewDatabase and talk to it through Run,
 * Scalar and Column. ScriptBaseDir writes a script base and version file into its own temp root;
 * Engine gives a Main set up on it, and Ready also seals the checksum and compares versions so
 * Execute can be called. Parallel runs are turned off for the whole assembly because tests share
 * the server, the sync-point folder, the current directory and the open-forms list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Plugin.ScriptEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.ScriptEngine.Tests
{
    /// <summary>
    /// Path helpers shared by the server and the script-base builder.
    /// </summary>
    public static class Paths
    {
        public static string Root
        {
            get
            {
                // Walks up from the test binaries' folder, one parent at a time, until it reaches
                // the folder holding the solution file. The stub project and the example database
                // script are found relative to that folder.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Backend.slnx"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string NewTemp()
        {
            // The "N" format gives 32 hex digits with no dashes. The first 8 are used, so each
            // call gets its own short folder name under the system temp path.
            string dir = Path.Combine(Path.GetTempPath(), "skriptmotorn-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>The SQL Server stand-in, started once for the test run on a free port.</summary>
    public class StandInServer : IDisposable
    {
        public const string SaPassword = "Sa_secret1";
        private readonly Process process;
        /// <summary>
        /// The TCP port the child process listens on, chosen in the constructor.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// Counter behind the generated database names. It only grows, so names never repeat within
        /// one server process.
        /// </summary>
        private int databases;

        public StandInServer() : this(null) { }

        /// <summary>A server reporting the given product version, or the stand-in's own.</summary>
        internal StandInServer(string version)
        {
            // Listening on port 0 makes the OS hand out a free loopback port. The listener is
            // stopped at once so the child process can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string dll = Path.Combine(Paths.Root, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll");
            // Runs the built server project through dotnet with that port, a new empty data
            // folder, the sa login and a second login whose password equals its name. The product
            // version is passed only when one is given.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --data \"{Paths.NewTemp()}\" --login sa:{SaPassword} --login alwar:alwar" + (version == null ? "" : " --version " + version))
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the child writes its first line of output. Connections are therefore
            // only tried once the process has printed something; the content of that line is not
            // checked.
            process.StandardOutput.ReadLine();
        }

        public string Server => "127.0.0.1," + Port;

        public string ConnectionString(string database, string user = "sa", string password = SaPassword, string workstation = null)
        {
            // Pooling is off so that disposing a connection really ends its server session. The
            // session checks and the kill in the upgrade tests count on closed connections being
            // gone. A workstation ID lets a test look like a login from another machine.
            var b = new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = database, UserID = user, Password = password, Pooling = false };
            if (workstation != null) b.WorkstationID = workstation;
            return b.ConnectionString;
        }

        public void Run(string database, string sql)
        {
            using (var conn = new SqlConnection(ConnectionString(database)))
            {
                conn.Open();
                // GO is a batch separator and not T-SQL, so the text is split on lines that hold
                // only GO. In multiline mode the \s* before $ also takes the \r of a CRLF line
                // end, and batches that are only whitespace are skipped.
                foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline))
                    if (batch.Trim().Length > 0)
                        using (var cmd = new SqlCommand(batch, conn)) cmd.ExecuteNonQuery();
            }
        }

        public object Scalar(string database, string sql)
        {
            using (var conn = new SqlConnection(ConnectionString(database)))
            {
                conn.Open();
                // Returns the first column of the first row as the provider types it; for example,
                // COUNT(*) comes back as a boxed int, which is why tests compare it with int
                // literals.
                using (var cmd = new SqlCommand(sql, conn)) return cmd.ExecuteScalar();
            }
        }

        public List<string> Column(string database, string sql)
        {
            var values = new List<string>();
            using (var conn = new SqlConnection(ConnectionString(database)))
            {
                conn.Open();
                using (var cmd = new SqlCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) values.Add(Convert.ToString(reader.GetValue(0)));
            }
            return values;
        }

        /// <summary>A new database holding the sample tables, at version 2009.1.1.0.</summary>
        public string NewDatabase()
        {
            // Names come out as Db1, Db2 and so on. Interlocked keeps them unique even if two
            // tests ask at once. The example script is then run in the new database to create the
            // sample tables.
            string name = "Db" + Interlocked.Increment(ref databases);
            Run("master", "CREATE DATABASE " + name);
            Run(name, File.ReadAllText(Path.Combine(Paths.Root, "example", "Database.sql")));
            return name;
        }

        public void Dispose()
        {
            // Called when xUnit disposes the collection fixture after the last test in the
            // collection. A process that has already ended is left alone.
            if (!process.HasExited) process.Kill();
        }
    }

    /// <summary>
    /// Ties the "server" collection name to one shared StandInServer instance. Classes marked
    /// Collection("server") receive it through their constructor.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StandInServer> { }

    /// <summary>
    /// A script base: Pre_1-2, 2009.1 Ver_1-3, 2009.2 Ver_1-2 and Post_1, each script logging its
    /// name in T_LOG, with a version file giving 2009.1.3.0 and 2009.2.2.0 with pre 2 and post 1.
    /// </summary>
    public class ScriptBaseDir
    {
        /// <summary>
        /// Each instance gets its own temp root, so tests never see each other's script files.
        /// </summary>
        public readonly string Root = Paths.NewTemp();
        public string Path => System.IO.Path.Combine(Root, "Script_MSSQL");
        public string VersionFile => System.IO.Path.Combine(Root, "CydemexServerVersions.xml");

        public ScriptBaseDir()
        {
            // Pre_1 creates T_LOG if it is missing before logging. Every later item can then
            // insert into T_LOG even on a database that started without it, and the GO keeps the
            // create in its own batch ahead of the insert.
            Write("Pre/Pre_1.sql", "IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'T_LOG')\r\nBEGIN\r\n  CREATE TABLE T_LOG (TXT nvarchar(50) NULL)\r\nEND\r\nGO\r\nINSERT INTO T_LOG VALUES ('Pre_1')\r\n");
            Write("Pre/Pre_2.sql", Log("Pre_2"));
            for (int i = 1; i <= 3; i++) Write("2009.1/Ver_" + i + ".sql", Log("2009.1." + i));
            for (int i = 1; i <= 2; i++) Write("2009.2/Ver_" + i + ".sql", Log("2009.2." + i));
            Write("Post/Post_1.sql", Log("Post_1"));
            // The constructor writes an empty checksum. Seal replaces it with the engine's real
            // checksum when a test needs it to match.
            WriteVersionFile("");
        }

        public static string Log(string text) => "INSERT INTO T_LOG VALUES ('" + text + "')\r\n";

        /// <summary>
        /// Creates any missing parent folders and overwrites the file if it exists. Returning the
        /// instance allows chained Write calls.
        /// </summary>
        public ScriptBaseDir Write(string relative, string text)
        {
            string file = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return this;
        }

        /// <summary>
        /// The version entries last written. They are kept so that a checksum-only rewrite, as Seal
        /// does, repeats the current entries.
        /// </summary>
        private string versions = "<Version Version=\"2009.1.3.0\" Pre=\"2\" Post=\"1\" /><Version Version=\"2009.2.2.0\" Pre=\"2\" Post=\"1\" />";

        /// <summary>
        /// Passing versions replaces the stored entries for this and later writes; passing null
        /// keeps whatever was stored before.
        /// </summary>
        public void WriteVersionFile(string checksum, string versions = null)
        {
            if (versions != null) this.versions = versions;
            File.WriteAllText(VersionFile, "<Versions CheckSum=\"" + checksum + "\">" + this.versions + "</Versions>");
        }

        /// <summary>A Main for this script base, as a host sets it up; with a server, for the given database.</summary>
        public Main Engine(StandInServer server = null, string database = null)
        {
            var main = new Main();
            main.Settings.ScriptBasePath = Path;
            main.Settings.VersionFilePath = VersionFile;
            main.Settings.ReportPath = System.IO.Path.Combine(Root, "Rapport.html");
            main.Settings.BackupFile = System.IO.Path.Combine(Root, "backup");
            // Both checks are off by default so runs need neither elevated rights nor an existing
            // backup; tests that need them turn them back on.
            main.Settings.CheckConnections = false;
            main.Settings.CheckLastBackupDate = false;
            if (server != null)
            {
                main.Settings.Server = server.Server;
                main.Settings.Database = database;
                // This login matches the second login the server process is started with.
                main.Settings.Username = "alwar";
                main.Settings.Password = "alwar";
            }
            // Fails the calling test straight away if the script base cannot be loaded, so tests
            // never run against a half-built engine.
            Assert.True(main.ScriptBase.InitScriptBase(main.Settings.ScriptBasePath));
            return main;
        }

        /// <summary>A Main for the database with the version file sealed, compared and ready to run.</summary>
        public Main Ready(StandInServer server, string database, Action<Main> settings)
        {
            // The order matters: the checksum is sealed before the caller's settings are applied,
            // and CompareVersions runs last so that it sees both the sealed file and those
            // settings.
            Main main = Engine(server, database);
            Seal(main);
            settings?.Invoke(main);
            main.CompareVersions();
            return main;
        }

        /// <summary>Writes the checksum the engine calculates into the version file.</summary>
        public void Seal(Main main)
        {
            // The release version list is cleared on the engine before its checksum is calculated
            // and written to the version file along with the current entries.
            main.CydemexVersions = null;
            WriteVersionFile(main.CalculateCheckSum());
        }
    }

    /// <summary>Answers the next message box that the action shows, and gives its text.</summary>
    public static class Dialogs
    {
        public static string Answer(DialogResult answer, Action action)
        {
            string text = null;
            // A Windows Forms timer ticks on the UI thread through the message loop. A modal
            // message box runs its own loop while action is blocked showing it, so the ticks still
            // arrive.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Only a modal form is taken to be the box. Its private msgbox_text field is
                    // read by reflection, and the text part is left empty if the field is not
                    // found.
                    if (!form.Modal) continue;
                    FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    text = form.Text + ": " + (field == null ? "" : field.GetValue(form));
                    // Setting DialogResult on a modal form closes it and makes the blocked call
                    // return that result. The timer then stops, so only the first box shown is
                    // answered.
                    form.DialogResult = answer;
                    timer.Stop();
                    return;
                }
            };
            timer.Start();
            // The timer is stopped and disposed even if action throws, so no stray tick can close
            // a form shown later. The result is null if no box appeared.
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return text;
        }
    }
}
