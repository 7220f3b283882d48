/*
 * xUnit tests, run in the shared "server" collection, that each create a fresh database through
 * the StandInServer fixture, seed it with plain SQL, and then drive the script engine's Main or
 * the ActiveDbConnection helpers against it over SqlClient. Three tests build a Main from a
 * ScriptBaseDir pointed at the new database and check version comparison, correction detection and
 * whether an update is needed; the fourth opens two sessions and kills one from the other.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Plugin.ScriptEngine;
using Plugin.ScriptEngine.Utilities;
using Xunit;

namespace Plugin.ScriptEngine.Tests
{
    /// <summary>Jobs that read the database through the SQL Server stand-in.</summary>
    [Collection("server")]
    public class DatabaseTests
    {
        private readonly StandInServer server;

        public DatabaseTests(StandInServer server) { this.server = server; }

        /// <summary>
        /// Subscribe before the engine runs so messages raised during CompareVersions land in the
        /// returned list, which keeps filling as Info events fire.
        /// </summary>
        private static List<string> Infos(Main main)
        {
            var infos = new List<string>();
            main.Info += (s, e) => infos.Add(e.Message);
            return infos;
        }

        [Fact]
        public void ComparesDatabaseAndScriptBase()
        {
            string db = server.NewDatabase();
            server.Run(db, "INSERT INTO BA_DB_VERSION (LOP_NR_VERSION, LOP_NR_VER, IS_SYNCHRONIZED) VALUES (2008.2, 4.0, 0)");
            Main main = new ScriptBaseDir().Engine(server, db);
            var infos = Infos(main);

            main.CompareVersions();

            // ToDictionary throws on a repeated key, so this also checks that each target version
            // appears in only one mapping.
            var byVersion = main.VersionMappings.ToDictionary(m => m.ToVersion.ToString());
            Assert.Equal(3, byVersion.Count);
            Assert.Equal(VersionDifferenceDirection.DbToVersionDir, byVersion["2008.2.4.0"].DifferenceDirection);
            Assert.Equal("Databasen har högre version än versionsmappen.", byVersion["2008.2.4.0"].GetDirectionAsString());
            Assert.Equal("Databasen behöver updateras.", byVersion["2009.1.3.0"].GetDirectionAsString());
            Assert.Equal(new Version(2009, 1, 2, 0), byVersion["2009.1.3.0"].DirFromVersion);
            Assert.Equal(new Version(0, 0, 2, 0), byVersion["2009.1.3.0"].GetDifference());
            Assert.Equal(new Version(2009, 2, 1, 0), byVersion["2009.2.2.0"].DirFromVersion);
            Assert.Contains("  [2009.1.2.0] -> [2009.1.3.0].", infos);
            Assert.Contains("  [2009.2.1.0] -> [2009.2.2.0].", infos);
            Assert.False(main.IsCorrection());
        }

        [Fact]
        public void CorrectionsOnlyCountAsCorrection()
        {
            string db = server.NewDatabase();
            server.Run(db, "UPDATE BA_DB_VERSION SET LOP_NR_VER = 3.0");
            // A single script for 2009.1.3.1 and its version file sit on top of a database set to
            // version 3.0, which the test expects Main to count as a correction.
            var dir = new ScriptBaseDir().Write("2009.1/Ver_3_1.sql", ScriptBaseDir.Log("2009.1.3.1"));
            dir.WriteVersionFile("", "<Version Version=\"2009.1.3.1\" Pre=\"2\" Post=\"1\" />");
            Main main = dir.Engine(server, db);

            main.CompareVersions();

            Assert.True(main.IsCorrection());
        }

        [Fact]
        public void TellsWhetherAnUpdateIsNeeded()
        {
            string db = server.NewDatabase();
            Main main = new ScriptBaseDir().Engine(server, db);
            Assert.True(main.CheckIfUpdateNecessary());

            server.Run(db, "UPDATE BA_DB_VERSION SET LOP_NR_VER = 3.0\r\nINSERT INTO BA_DB_VERSION (LOP_NR_VERSION, LOP_NR_VER, IS_SYNCHRONIZED) VALUES (2009.2, 2.0, 0)");
            // Cleared so the next check is expected to see the rows just written rather than the
            // versions read by the first call.
            main.DbVersions = null;
            Assert.False(main.CheckIfUpdateNecessary());
            Assert.Equal(new[] { "POST_POST_RUNNING", "POST_TO_RUN" }, server.Column(db,
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'BA_AGDAPS' AND COLUMN_NAME LIKE 'POST%' ORDER BY COLUMN_NAME"));

            // Filling POST_TO_RUN is what flips the result back to true.
            server.Run(db, "UPDATE BA_AGDAPS SET POST_TO_RUN = getdate()");
            Assert.True(main.CheckIfUpdateNecessary());
        }

        [Fact]
        public void KillConnectionEndsAnotherSession()
        {
            using (var admin = new SqlConnection(server.ConnectionString("master")))
            using (var other = new SqlConnection(server.ConnectionString("master", "alwar", "alwar", "ANNAN-DATOR")))
            {
                admin.Open();
                other.Open();
                int spid = ActiveDbConnection.GetCurrentSPID(other, null);
                Assert.Contains(ActiveDbConnection.GetActiveUsers(admin, null), c => c.SPID == spid && c.Host == "ANNAN-DATOR" && c.Login == "alwar");

                ActiveDbConnection.KillConnection(admin, spid);

                // ThrowsAny accepts any exception type; only the fact that the killed session can
                // no longer run a query is checked.
                Assert.ThrowsAny<Exception>(() => ActiveDbConnection.GetCurrentSPID(other, null));
                Assert.DoesNotContain(ActiveDbConnection.GetActiveUsers(admin, null), c => c.SPID == spid);
            }
        }
    }
}
