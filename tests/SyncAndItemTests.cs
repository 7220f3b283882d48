/*
 * Database tests for permission elevation, sync points, DLL and data-definition update items, and
 * reruns of named scripts. Every test gets a fresh database at 2009.1.1.0 and a fresh script base,
 * because xUnit builds a new class instance for each test. Most tests reach a ready Main through
 * Engine, which seals and compares with any extra settings. The sync-point tests write snapshot
 * files into SyncManager.SyncPointDirectory, a folder outside the test's temp root, and delete
 * them in finally blocks so that later tests do not pick them up.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cydemex.CydemexPS.Security;
using Microsoft.CSharp;
using Plugin.ScriptEngine;
using Plugin.ScriptEngine.Synchronisation;
using Xunit;

namespace Plugin.ScriptEngine.Tests
{
    /// <summary>Permission elevation, sync points, DLL and data definition items, and reruns.</summary>
    [Collection("server")]
    public class SyncAndItemTests
    {
        private readonly StandInServer server;
        private readonly ScriptBaseDir dir = new ScriptBaseDir();
        private readonly string db;

        public SyncAndItemTests(StandInServer server)
        {
            this.server = server;
            db = server.NewDatabase();
        }

        /// <summary>
        /// Passes the optional settings callback on to Ready. The callback runs after sealing and
        /// before CompareVersions.
        /// </summary>
        private Main Engine(Action<Main> settings = null) => dir.Ready(server, db, settings);

        /// <summary>
        /// Counts every server-level permission granted to the second login. This lets a test see a
        /// grant appear during the run and disappear after it.
        /// </summary>
        private long ViewServerStateGrants() => Convert.ToInt64(server.Scalar("master",
            "SELECT COUNT(*) FROM sys.server_permissions p JOIN sys.server_principals s ON p.grantee_principal_id = s.principal_id WHERE s.name = 'alwar'"));

        [Fact]
        public void ElevatesForTheRunAndTakesThePermissionBack()
        {
            // Turning the connection check on makes Execute ask ElevationProvider for a password.
            // The provider records each server and login it is asked for, and Dialogs answers Yes
            // to the confirmation box.
            Main main = Engine(m => m.Settings.CheckConnections = true);
            var asked = new List<string>();
            main.ElevationProvider = (srv, login) => { asked.Add(login + "@" + srv); return StandInServer.SaPassword; };
            long duringRun = -1;
            // The grant count is read at the moment this Info message is raised, so it shows the
            // rights the login held while the run was still going.
            main.Info += (s, e) => { if (e.Message == "Elevering av rättigheter genomförd") duringRun = ViewServerStateGrants(); };

            bool result = false;
            Dialogs.Answer(DialogResult.Yes, () => result = main.Execute());

            Assert.True(result);
            // The provider is asked twice, both times for sa on the test server. The grant count
            // is 1 during the run and 0 afterwards.
            Assert.Equal(new[] { "sa@" + server.Server, "sa@" + server.Server }, asked);
            Assert.Equal(1, duringRun);
            Assert.Equal(0, ViewServerStateGrants());
        }

        [Fact]
        public void ElevationWithoutOrWithWrongPasswordStopsTheRun()
        {
            Main main = Engine(m => m.Settings.CheckConnections = true);
            var errors = new List<string>();
            main.Error += (s, e) => errors.Add(e.Message);

            // A provider returning null and one returning a wrong password both stop Execute with
            // ElevationException. Each failure also raises Error once, which gives the two entries
            // checked below.
            main.ElevationProvider = (srv, login) => null;
            Assert.Throws<ElevationException>(() => Dialogs.Answer(DialogResult.Yes, () => main.Execute()));
            main.ElevationProvider = (srv, login) => "fel";
            var wrong = Assert.Throws<ElevationException>(() => Dialogs.Answer(DialogResult.Yes, () => main.Execute()));

            // With a wrong password the exception carries the server's own login-failure text for
            // sa.
            Assert.StartsWith("Login failed for user 'sa'.", wrong.Message);
            Assert.Equal(new[] { "Elevering av rättigheter genomfördes inte", "Elevering av rättigheter genomfördes inte" }, errors);
        }

        /// <summary>A delivery database's snapshot at 2009.1.3.0, saved as a sync point; the target lacks T_SYNC and has T_EXTRA.</summary>
        private string SyncPointAt2009_1_3(StandInServer target = null, string targetDb = null)
        {
            // The delivery database holds the columns and tables the sync point should bring in.
            // The target is moved to 2009.1 item 3 and given T_EXTRA, which the delivery lacks, so
            // syncing must add T_SYNC and drop T_EXTRA.
            string delivery = server.NewDatabase();
            server.Run(delivery, "ALTER TABLE BA_AGDAPS ADD POST_TO_RUN datetime NULL, POST_POST_RUNNING datetime NULL\r\n" +
                "CREATE TABLE T_LOG (TXT nvarchar(50) NULL)\r\nCREATE TABLE T_SYNC (A int NULL, B decimal(5,2) NULL)");
            (target ?? server).Run(targetDb ?? db, "UPDATE BA_DB_VERSION SET LOP_NR_VER = 3.0\r\nCREATE TABLE T_EXTRA (X int NULL)");
            // The snapshot file is named after the sync-point version. Its content is read from
            // the delivery database by an engine connected to it.
            Directory.CreateDirectory(SyncManager.SyncPointDirectory);
            string file = Path.Combine(SyncManager.SyncPointDirectory, "2009.1.3.0.snp");
            dir.Engine(server, delivery).Report.SaveSnapshotFile(file);
            return file;
        }

        [Fact]
        public void SynchronisesAnUnsyncedDatabaseToItsSyncPoint()
        {
            string file = SyncPointAt2009_1_3();
            try
            {
                Main main = Engine();
                // Exactly one sync point is found, at 2009.1.3.0, matching the saved file.
                Assert.Equal(new Version(2009, 1, 3, 0), main.Syncmanager.SyncPoints.Single().Version);

                Assert.True(main.Execute());

                // After the run T_SYNC has the delivery's column types, B keeps its decimal scale
                // of 2, and T_EXTRA is gone. The 2009.1 row is marked synchronised, and the
                // POST_TO_RUN column added by the sync has been filled.
                Assert.Equal(new[] { "int", "decimal" }, server.Column(db, "SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'T_SYNC' ORDER BY ORDINAL_POSITION"));
                Assert.Equal("2", server.Column(db, "SELECT NUMERIC_SCALE FROM INFORMATION_SCHEMA.COLUMNS WHERE COLUMN_NAME = 'B'").Single());
                Assert.Equal(0, server.Scalar(db, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'T_EXTRA'"));
                Assert.Equal(true, server.Scalar(db, "SELECT IS_SYNCHRONIZED FROM BA_DB_VERSION WHERE LOP_NR_VERSION = 2009.1"));
                Assert.NotEqual(DBNull.Value, server.Scalar(db, "SELECT POST_TO_RUN FROM BA_AGDAPS"));
                // The 2009.1 items are not logged because the database already stood at 2009.1.3,
                // and Pre_1 has created T_LOG again for this database.
                Assert.Equal(new[] { "Pre_1", "Pre_2", "2009.2.1", "2009.2.2", "Post_1" }, server.Column(db, "SELECT TXT FROM T_LOG"));

                // Marks the database unsynchronised again, removes the 2009.2 row and brings
                // T_EXTRA back. A simulated run should then report that syncing is skipped and
                // leave T_EXTRA in place.
                server.Run(db, "UPDATE BA_DB_VERSION SET IS_SYNCHRONIZED = 0\r\nDELETE FROM BA_DB_VERSION WHERE LOP_NR_VERSION = 2009.2\r\nCREATE TABLE T_EXTRA (X int NULL)");
                Main simulated = Engine(m => m.Settings.Simulate = true);
                var infos = new List<string>();
                simulated.Info += (s, e) => infos.Add(e.Message);
                Assert.True(simulated.Execute());
                Assert.Contains("Simulering är påslagen, synkronisering med databas utförs ej.", infos);
                Assert.Equal(1, server.Scalar(db, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'T_EXTRA'"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SyncPointIsNotRunOnSqlServer2012()
        {
            // A second server process reporting the given product version, disposed and killed at
            // the end of the using block.
            using (var server2012 = new StandInServer("11.0.3128.0"))
            {
                string target = server2012.NewDatabase();
                string file = SyncPointAt2009_1_3(server2012, target);
                try
                {
                    Assert.True(dir.Ready(server2012, target, null).Execute());

                    // T_EXTRA is still there after a successful run, so no sync was applied on
                    // this server version.
                    Assert.Equal(1, server2012.Scalar(target, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'T_EXTRA'"));
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void SyncPointsInANewVersionFolderRunEachItemOnce()
        {
            // Adds a third 2009.2 item and raises the release in the version file to 2009.2.3.0 to
            // match it.
            dir.Write("2009.2/Ver_3.sql", ScriptBaseDir.Log("2009.2.3"));
            dir.WriteVersionFile("", "<Version Version=\"2009.1.3.0\" Pre=\"2\" Post=\"1\" /><Version Version=\"2009.2.3.0\" Pre=\"2\" Post=\"1\" />");
            // The test database is set up as the delivery itself: at 2009.1.3 with T_LOG and the
            // POST columns. The same snapshot is then saved as sync points for 2009.2.1.0 and
            // 2009.2.2.0.
            server.Run(db, "UPDATE BA_DB_VERSION SET LOP_NR_VER = 3.0\r\nCREATE TABLE T_LOG (TXT nvarchar(50) NULL)\r\n" +
                "ALTER TABLE BA_AGDAPS ADD POST_TO_RUN datetime NULL, POST_POST_RUNNING datetime NULL");
            string first = Path.Combine(SyncManager.SyncPointDirectory, "2009.2.1.0.snp"), second = Path.Combine(SyncManager.SyncPointDirectory, "2009.2.2.0.snp");
            Directory.CreateDirectory(SyncManager.SyncPointDirectory);
            dir.Engine(server, db).Report.SaveSnapshotFile(first);
            File.Copy(first, second);
            try
            {
                Main main = Engine();
                main.ElevationProvider = (srv, login) => StandInServer.SaPassword;

                Assert.True(main.Execute());

                // Each 2009.2 item is logged once, in order, even though two sync points lie
                // inside that folder.
                Assert.Equal(new[] { "Pre_1", "Pre_2", "2009.2.1", "2009.2.2", "2009.2.3", "Post_1" }, server.Column(db, "SELECT TXT FROM T_LOG"));
            }
            finally
            {
                File.Delete(first);
                File.Delete(second);
            }
        }

        [Fact]
        public void RunsDllAndDataDefinitionItemsInVersionOrder()
        {
            // Ver_2.sql is removed so that the DLL built below takes item 2 of 2009.2. A file
            // named .dll that holds plain text sits beside it, and the expected log shows no entry
            // from it.
            File.Delete(Path.Combine(dir.Path, "2009.2", "Ver_2.sql"));
            File.WriteAllText(Path.Combine(dir.Path, "2009.2", "Hjalp.dll"), "ingen assembly");
            // Builds an assembly at 2009.2\Ver_2.dll from C# source against the interface
            // assembly. The assembly attribute marks it as a script DLL, and its ISqlExecutable
            // reports version 2009.2.2 and logs 'dll' through the engine's SQL executer.
            var compiler = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { typeof(ScriptEngineInterface.Reportable).Assembly.Location, "System.dll", "System.Data.dll" },
                    Path.Combine(dir.Path, "2009.2", "Ver_2.dll")),
                "using System; using ScriptEngineInterface;\n[assembly: ScriptEngineInterface.Scriptengine.CydemexPSScriptDLL]\n" +
                "public class Uppdatering : Reportable, ISqlExecutable {\n" +
                "  public override string Name { get { return \"Dll-uppdatering\"; } }\n" +
                "  public Version Version { get { return new Version(2009, 2, 2); } }\n" +
                "  public void Execute(IScriptEngine engine, ITransactedSqlExecuter sql) { sql.ExecSQL(\"INSERT INTO T_LOG VALUES ('dll')\", 0); }\n}\n");
            // Any build error would fail the test here, before the engine runs.
            Assert.Empty(compiler.Errors);
            // The ddpackage is item 3 of 2009.2. It copies the current 2009.2 LOP_NR_VER into
            // T_DD, which shows the version row as it stood when the package ran.
            dir.Write("2009.2/ver_3_Tabeller.ddpackage", "CREATE TABLE T_DD (A decimal(5,1) NULL)\r\nGO\r\nINSERT INTO T_LOG VALUES ('ddpackage')\r\nGO\r\n" +
                "INSERT INTO T_DD SELECT LOP_NR_VER FROM BA_DB_VERSION WHERE LOP_NR_VERSION = 2009.2\r\n");
            dir.WriteVersionFile("", "<Version Version=\"2009.1.3.0\" Pre=\"2\" Post=\"1\" /><Version Version=\"2009.2.3.0\" Pre=\"2\" Post=\"1\" />");
            Main main = Engine();

            Assert.True(main.Execute());

            // The 2009.1 items start at 2 because the database begins at 2009.1.1. The DLL logs
            // between 2009.2.1 and the ddpackage, as its version places it.
            Assert.Equal(new[] { "Pre_1", "Pre_2", "2009.1.2", "2009.1.3", "2009.2.1", "dll", "ddpackage", "Post_1" }, server.Column(db, "SELECT TXT FROM T_LOG"));
            // T_DD holds 2.0: by the time the ddpackage ran, the DLL item had already moved the
            // 2009.2 row to 2. The row ends at 3.0 after the package.
            Assert.Equal("2.0", server.Column(db, "SELECT A FROM T_DD").Single());
            Assert.Equal("3.0", server.Column(db, "SELECT LOP_NR_VER FROM BA_DB_VERSION WHERE LOP_NR_VERSION = 2009.2").Single());
        }

        [Fact]
        public void RerunRunsTheScriptsThePostScriptingDefinitionNames()
        {
            // Puts the database at 2009.1 item 3 with T_LOG already there, so only the rerun
            // itself writes to the log.
            server.Run(db, "UPDATE BA_DB_VERSION SET LOP_NR_VER = 3.0\r\nCREATE TABLE T_LOG (TXT nvarchar(50) NULL)");
            // The definition lists only script version 2 for the 2009.1 folder.
            dir.Write("2009.1/PostScriptingDefinition.xml", "<PostScriptingDefinition><Scripts><Script Version=\"2\" /></Scripts></PostScriptingDefinition>");
            Main main = Engine();
            VersionMapping mapping = main.VersionMappings.Single(m => m.HasVersionDir && m.VersionDir.Name == "2009.1");

            using (var conn = new SqlConnection(main.Settings.GetConnectionStringInfiniteTimout()))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();
                // The transaction is passed by ref, so ExecuteRerun may replace it. The commit
                // then acts on whatever transaction the variable holds afterwards.
                main.ExecuteRerun(conn, ref tran, mapping);
                tran.Commit();
            }

            // Only 2009.1 Ver_2 ran, as named in the definition.
            Assert.Equal(new[] { "2009.1.2" }, server.Column(db, "SELECT TXT FROM T_LOG"));
        }
    }
}
