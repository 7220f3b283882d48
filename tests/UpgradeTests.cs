/*
 * End-to-end tests of Main.Execute against the shared SQL Server process. Each test gets a new
 * database at 2009.1.1.0 and a script base whose every item writes its name to T_LOG. Log and
 * Versions read back which items ran and which version rows were stored, so each test can check
 * what was committed or rolled back. Tests reach a ready engine through Engine, which seals the
 * checksum, applies the test's settings and compares versions. The prerequisite theory builds the
 * engine step by step instead, so it can leave the checksum unsealed or turn single checks on and
 * off.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Plugin.ScriptEngine;
using Plugin.ScriptEngine.Utilities;
using Xunit;

namespace Plugin.ScriptEngine.Tests
{
    /// <summary>Main.Execute end to end against the SQL Server stand-in.</summary>
    [Collection("server")]
    public class UpgradeTests
    {
        /// <summary>
        /// The full run on a database at 2009.1.1: both Pre items, the 2009.1 items from 2 on, both
        /// 2009.2 items, then Post_1.
        /// </summary>
        private static readonly string[] AllItems = { "Pre_1", "Pre_2", "2009.1.2", "2009.1.3", "2009.2.1", "2009.2.2", "Post_1" };
        private readonly StandInServer server;
        private readonly ScriptBaseDir dir = new ScriptBaseDir();
        private readonly string db;

        public UpgradeTests(StandInServer server)
        {
            this.server = server;
            db = server.NewDatabase();
        }

        /// <summary>
        /// An empty list when T_LOG does not exist, as after a rollback of the run that would have
        /// created it. COUNT(*) comes back as a boxed int, so Equals(0) tests for that.
        /// </summary>
        private List<string> Log() =>
            server.Scalar(db, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'T_LOG'").Equals(0) ? new List<string>() : server.Column(db, "SELECT TXT FROM T_LOG");

        /// <summary>
        /// Both queries sort by LOP_NR_VERSION so Zip pairs each row with its own item number. Row
        /// 2009.1 with 3.0 gives "2009.1.3.0".
        /// </summary>
        private List<string> Versions() =>
            server.Column(db, "SELECT LOP_NR_VERSION FROM BA_DB_VERSION ORDER BY LOP_NR_VERSION").Zip(
                server.Column(db, "SELECT LOP_NR_VER FROM BA_DB_VERSION ORDER BY LOP_NR_VERSION"), (a, b) => a + "." + b).ToList();

        private Main Engine(Action<Main> settings = null) => dir.Ready(server, db, settings);

        /// <summary>The sessions on the test database; with kill set, each is killed.</summary>
        private List<int> Sessions(bool kill = false)
        {
            using (var admin = new SqlConnection(server.ConnectionString("master")))
            {
                admin.Open();
                // Lists the sessions on this test's database through the engine's own helper over
                // a master connection. With kill set, each of them is ended first; the list
                // returned is the one found before the kill.
                var spids = ActiveDbConnection.GetActiveUsers(admin, null).Where(c => c.Database == db).Select(c => c.SPID).ToList();
                if (kill) spids.ForEach(spid => ActiveDbConnection.KillConnection(admin, spid));
                return spids;
            }
        }

        private static List<string> Messages(Main main)
        {
            var messages = new List<string>();
            // Info, Warn and Error all feed one list, in the order they are raised.
            main.Info += (s, e) => messages.Add(e.Message);
            main.Warn += (s, e) => messages.Add(e.Message);
            main.Error += (s, e) => messages.Add(e.Message);
            return messages;
        }

        [Fact]
        public void UpgradesWithPreItemsAndPostAfterABackup()
        {
            // The PRINT in its own batch reaches the SqlServerInfoMessage event, which the test
            // collects.
            dir.Write("2009.1/Ver_2.sql", "PRINT 'Hej fran 2009.1.2'\r\nGO\r\n" + ScriptBaseDir.Log("2009.1.2"));
            Main main = Engine(m => { m.Settings.BackupDatabase = true; m.Settings.CheckLastBackupDate = true; m.Settings.AutoGenReport = true; });
            var prints = new List<string>();
            main.SqlServerInfoMessage += (s, e) => prints.Add(e.Message);

            Assert.True(main.Execute());

            Assert.Equal(AllItems, Log());
            Assert.Equal(new[] { "2009.1.3.0", "2009.2.2.0" }, Versions());
            // The checksum stored on the 2009.2 row equals the one sealed into the version file.
            Assert.Equal(VersionItem.ReadVersionFileCheckSum(dir.VersionFile), server.Scalar(db, "SELECT CHECKSUM FROM BA_DB_VERSION WHERE LOP_NR_VERSION = 2009.2"));
            Assert.Contains(prints, p => p.StartsWith("Hej fran 2009.1.2"));
            Assert.Contains("Uppdatering av databasen avslutad korrekt.", File.ReadAllText(main.Settings.ReportPath));
            // With BackupDatabase on, the backup file is named from the BackupFile setting plus
            // _Data.bak. No session is left on the database afterwards.
            Assert.True(File.Exists(dir.Root + "/backup_Data.bak"));
            Assert.Empty(Sessions());
        }

        [Fact]
        public void SimulateLeavesTheDatabaseAsItWas()
        {
            Main main = Engine(m => m.Settings.Simulate = true);

            Assert.True(main.Execute());

            // A simulated run reports success but keeps nothing: there is no T_LOG and the version
            // rows are unchanged.
            Assert.Empty(Log());
            Assert.Equal(new[] { "2009.1.1.0" }, Versions());
        }

        [Fact]
        public void FailingStatementRollsBackAndIsReported()
        {
            // After the --OK statement the session runs with XACT_ABORT ON, so the server ends the transaction itself.
            dir.Write("2009.2/Ver_1.sql", "DROP TABLE SAKNAS --OK\r\nGO\r\n" + ScriptBaseDir.Log("2009.2.1"));
            // 2009.2 item 2 fails on a missing table. With the default commit mode the whole run
            // is undone, the 2009.1 items included.
            dir.Write("2009.2/Ver_2.sql", "INSERT INTO SAKNAS VALUES (1)\r\n");
            Main main = Engine(m => m.Settings.AutoGenReport = true);

            Assert.False(main.Execute());

            Assert.Empty(Log());
            Assert.Equal(new[] { "2009.1.1.0" }, Versions());
            // The report, generated even after the failure, holds the server's error text.
            Assert.Contains("Invalid object name", File.ReadAllText(main.Settings.ReportPath));
        }

        [Fact]
        public void LostConnectionAtCommitFailsTheRun()
        {
            Main main = Engine();
            // Every session on the database is killed when the engine raises this Info message.
            // The connection holding the open transaction is lost, so Execute returns false and
            // nothing stays.
            main.Info += (s, e) => { if (e.Message == "Efterbehandling genomförd.") Sessions(kill: true); };

            Assert.False(main.Execute());

            Assert.Empty(Log());
        }

        [Fact]
        public void IgnoredErrorsAndExeLinesDoNotStopTheRun()
        {
            // The script mixes a failing insert marked --OK, a second failing insert run with
            // XACT_ABORT OFF, and an --EXE line. The run still succeeds with every item logged.
            dir.Write("2009.2/Ver_1.sql", "INSERT INTO SAKNAS VALUES (1) --OK\r\nGO\r\nSET XACT_ABORT OFF\r\nGO\r\nINSERT INTO SAKNAS2 VALUES (2)\r\nGO\r\n" +
                "SET XACT_ABORT ON\r\nGO\r\n--EXE verktyg.exe\r\nGO\r\n" + ScriptBaseDir.Log("2009.2.1"));
            Main main = Engine();
            var debug = new List<string>();
            // Debug handlers are attached to each statement of the first update script in 2009.2
            // (Ver_1). The expected message names the tool and contains "ignoreras".
            main.ScriptBase.VersionDirectories.First(d => d.Name == "2009.2").UpdateItems.OfType<UpdateScript>().First().Statements.ForEach(s => s.Debug += (o, e) => debug.Add(e.Message));

            Assert.True(main.Execute());

            Assert.Equal(AllItems, Log());
            Assert.Contains(debug, m => m.Contains("verktyg.exe") && m.Contains("ignoreras"));
        }

        [Fact]
        public void CommitModesKeepWhatWasCommittedBeforeAFailure()
        {
            dir.Write("2009.2/Ver_2.sql", "INSERT INTO SAKNAS VALUES (1)\r\n");
            // Committing per item keeps the five items before the failing 2009.2.2, and the
            // version rows stop at 2009.2.1.0.
            Assert.False(Engine(m => m.Settings.CommitPerItem = true).Execute());
            Assert.Equal(AllItems.Take(5), Log());
            Assert.Equal(new[] { "2009.1.3.0", "2009.2.1.0" }, Versions());

            // Puts the database back at its starting state with no T_LOG and no 2009.2 row before
            // the second mode is tried.
            server.Run(db, "DROP TABLE T_LOG\r\nDELETE FROM BA_DB_VERSION WHERE LOP_NR_VERSION = 2009.2\r\nUPDATE BA_DB_VERSION SET LOP_NR_VER = 1.0");
            // Committing per major item keeps only the two Pre items. The version rows stay at
            // 2009.1.1.0, so the 2009.1 items were not kept.
            Assert.False(Engine(m => m.Settings.CommitPerMajorItem = true).Execute());
            Assert.Equal(AllItems.Take(2), Log());
            Assert.Equal(new[] { "2009.1.1.0" }, Versions());
        }

        [Fact]
        public void RunFilterRunsOnlyTheNamedItems()
        {
            // The filter is a comma-separated list of paths relative to the script base. Only
            // those three items run, in their normal order.
            Main main = Engine(m => m.Settings.RunFilter = "Pre\\Pre_1.sql, 2009.1\\Ver_2.sql, 2009.2\\Ver_1.sql");

            Assert.True(main.Execute());

            Assert.Equal(new[] { "Pre_1", "2009.1.2", "2009.2.1" }, Log());
        }

        [Fact]
        public void CancelRollsBackAndReturnsFalse()
        {
            Main main = Engine();
            // Cancellation is requested from inside an Info handler during the run. Execute
            // returns false and everything done so far, Pre items included, is rolled back.
            main.Info += (s, e) => { if (e.Message == "Förbehandling genomförd.") main.CancelExecution = true; };

            Assert.False(main.Execute());

            Assert.Empty(Log());
        }

        /// <summary>
        /// Each case pairs the name of a setup in the theory below with the message Execute must
        /// raise for it.
        /// </summary>
        public static IEnumerable<object[]> BadInput()
        {
            yield return new object[] { "gaps", "Det saknas uppdateringsobjekt, uppskriptningen kan ej fortsätta." };
            yield return new object[] { "old scripts", "Det finns skript av äldre typ som ej är kompitabla med den nya skriptmotorn, uppskriptningen kan ej fortsätta." };
            yield return new object[] { "old versions", "Det finns felaktigheter bland databasversionerna, uppskriptningen kan ej fortsätta." };
            yield return new object[] { "integrity", "Det finns felaktigheter bland skriptbasens objekt, uppskriptningen kan ej fortsätta." };
            yield return new object[] { "checksum", "Checksumman stämmer inte, dina uppdateringsfiler skiljer sig från vad som levererats från Cydemex." };
            yield return new object[] { "backup", "Kunde inte hitta någon säkerhetskopia av databasen." };
        }

        [Theory]
        [MemberData(nameof(BadInput))]
        public void PrerequisiteCheckStopsTheRunOnBadInput(string check, string message)
        {
            switch (check)
            {
                // Item 4 with no item 3 in 2009.2 leaves a gap in the chain.
                case "gaps": dir.Write("2009.2/Ver_4.sql", ScriptBaseDir.Log("2009.2.4")); break;
                // The *OK* marker is an old-style script construct; it is only looked for when the
                // old-script check is on.
                case "old scripts": dir.Write("2009.2/Ver_2.sql", "INSERT INTO T_LOG VALUES ('x') *OK*\r\n"); break;
                // A stored 2009.2 row at item 5 is beyond the script base's 2009.2.2.
                case "old versions": server.Run(db, "INSERT INTO BA_DB_VERSION (LOP_NR_VERSION, LOP_NR_VER, IS_SYNCHRONIZED) VALUES (2009.2, 5.0, 0)"); break;
                // The version file claims three Pre items while only two exist. Checksum
                // validation is off for this case so only the integrity check can fail.
                case "integrity": dir.WriteVersionFile("", "<Version Version=\"2009.1.3.0\" Pre=\"3\" Post=\"1\" />"); break;
            }
            Main main = dir.Engine(server, db);
            // The checksum case is left unsealed, so the empty checksum in the file does not
            // match.
            if (check != "checksum" && check != "integrity") dir.Seal(main);
            main.Settings.CheckOldCydemexScripts = check == "old scripts";
            main.Settings.ValidateCheckSum = check != "integrity";
            // Only the backup case checks for a recent backup, and none has been made.
            main.Settings.CheckLastBackupDate = check == "backup";
            // Settings are applied before CompareVersions, the same order Ready uses. Messages are
            // collected from here on, so only Execute's output is checked.
            main.CompareVersions();
            var messages = Messages(main);

            Assert.False(main.Execute());

            Assert.Contains(message, messages);
            Assert.Empty(Log());
        }

        [Fact]
        public void OtherConnectionsStopTheRunUntilTheyAreGone()
        {
            Main main = Engine(m => m.Settings.CheckConnections = true);
            main.ElevationProvider = (srv, login) => StandInServer.SaPassword;
            var messages = Messages(main);
            bool result = true;
            // A second login with another workstation ID holds a session on the database. The
            // check must see it as another user and stop the run.
            using (var other = new SqlConnection(server.ConnectionString(db, "alwar", "alwar", "ANNAN-DATOR")))
            {
                other.Open();
                // The connection is closed at the end of the using block, and pooling is off, so
                // its session is gone before the next run.
                Dialogs.Answer(DialogResult.Yes, () => result = main.Execute());
            }
            Assert.False(result);
            Assert.Contains("Det finns andra användare inloggade mot databasen, skriptningen kan inte påbörjas.", messages);

            Dialogs.Answer(DialogResult.Yes, () => result = main.Execute());
            Assert.True(result);
            Assert.Equal(AllItems, Log());
        }

        [Fact]
        public void BackupWritesTheLogFileUnderFullRecovery()
        {
            // Under the full recovery model the backup also writes a log file. msdb then records
            // one data (D) and one log (L) backup set.
            server.Run("master", "ALTER DATABASE " + db + " SET RECOVERY FULL");
            Main main = Engine(m => { m.Settings.BackupDatabase = true; m.Settings.CheckLastBackupDate = true; });

            Assert.True(main.Execute());

            Assert.True(File.Exists(dir.Root + "/backup_Data.bak"));
            Assert.True(File.Exists(dir.Root + "/backup_Log.bak"));
            Assert.Equal(new[] { "D", "L" }, server.Column("master", "SELECT type FROM msdb.dbo.backupset WHERE database_name = '" + db + "' ORDER BY type"));
        }

        [Fact]
        public void CompatibilityLevelIsSetTo90()
        {
            // The database is put at compatibility level 80 first. After the run it is at 90, read
            // as a number through Convert.ToInt64 whatever integer type the column has.
            server.Run("master", "EXEC sp_dbcmptlevel '" + db + "', 80");
            Main main = Engine();

            Assert.True(main.Execute());

            Assert.Equal(90L, Convert.ToInt64(server.Scalar("master", "SELECT compatibility_level FROM sys.databases WHERE name = '" + db + "'")));
        }
    }
}
