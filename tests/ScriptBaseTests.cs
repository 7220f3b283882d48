/*
 * Tests the parts of the engine that need no database: loading the script base, finding default
 * locations, reading the version file, the checksum, the HTML report and the settings object. Each
 * test builds its own ScriptBaseDir in a fresh temp folder and gets a Main from it through Engine,
 * which has already run InitScriptBase on that folder. Tests that change process-wide state, such
 * as the current directory or an environment variable, put it back in a finally block, because
 * later tests in the run rely on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Plugin.ScriptEngine;
using Xunit;

namespace Plugin.ScriptEngine.Tests
{
    /// <summary>Jobs that need no database: script base, locations, version file, checksum, report, settings.</summary>
    public class ScriptBaseTests
    {
        [Fact]
        public void LoadsScriptBaseWithCountsRangeAndPrePost()
        {
            // The extra ddpackage file makes 2009.2 run up to item 3, and the file in Gammalt sits
            // outside the Pre, Post and version folders. The six scripts counted are 2009.1
            // Ver_1-3, 2009.2 Ver_1-2 and the ddpackage, so the count leaves out the Pre and Post
            // scripts and the Gammalt file.
            var dir = new ScriptBaseDir().Write("2009.2/ver_3_Tabeller.ddpackage", "CREATE TABLE X (A int)\r\n").Write("Gammalt/Ver_1.sql", "SELECT 1");
            ScriptBase sb = dir.Engine().ScriptBase;

            Assert.Equal(6, sb.GetNumberOfScripts());
            Assert.Equal(5, sb.GetNumberOfStatements());
            // FromVersion comes from the lowest folder's first item (2009.1 Ver_1). ToVersion
            // comes from the ddpackage named ver_3 in 2009.2, which raises the top from 2009.2.2
            // to 2009.2.3.
            Assert.Equal(new Version(2009, 1, 1, 0), sb.FromVersion);
            Assert.Equal(new Version(2009, 2, 3, 0), sb.ToVersion);
            Assert.Equal(new Version(0, 0, 2, 0), sb.Pre.ToVersion);
            Assert.Equal(new Version(int.MaxValue, int.MaxValue, 1, 0), sb.Post.FromVersion);
            // An empty folder still initialises and returns true, and the re-init clears the Pre
            // and Post sets. A path that does not exist returns false.
            Assert.True(sb.InitScriptBase(Paths.NewTemp()));
            Assert.False(sb.HasPre || sb.HasPost);
            Assert.False(sb.InitScriptBase(Path.Combine(dir.Root, "saknas")));
        }

        [Fact]
        public void OneVersionFolderGivesItsOwnRange()
        {
            var dir = new ScriptBaseDir();
            // With only 2009.1 left, both ends of the range come from that folder: Ver_1 gives the
            // start and Ver_3 gives the end.
            Directory.Delete(Path.Combine(dir.Path, "2009.2"), true);
            ScriptBase sb = dir.Engine().ScriptBase;

            Assert.Equal(new Version(2009, 1, 1, 0), sb.FromVersion);
            Assert.Equal(new Version(2009, 1, 3, 0), sb.ToVersion);
        }

        [Fact]
        public void FindsDefaultLocations()
        {
            var dir = new ScriptBaseDir();
            // The current directory and the environment variable are global to the process, so the
            // finally block puts them back. Without that, later tests would resolve paths against
            // the wrong folder.
            string cwd = Directory.GetCurrentDirectory();
            try
            {
                // With the root variable cleared, the script base is found as Script_MSSQL under
                // the current directory, and the version file falls back to the folder of the
                // running executable.
                Environment.SetEnvironmentVariable("AGDAROOT", null);
                Directory.SetCurrentDirectory(dir.Root);
                Assert.Equal(dir.Path, ScriptBase.TryLocateScriptBaseDir());
                Assert.Equal(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "CydemexServerVersions.xml"), Main.TryLocateVersionXML());

                string source = Path.Combine(dir.Root, @"CydemexServer\Source\CydemexServer");
                Directory.CreateDirectory(source);
                File.Copy(dir.VersionFile, Path.Combine(source, "CydemexServerVersions.xml"));
                // Once the variable points at the root, the version file is looked up under its
                // CydemexServer\Source\CydemexServer subfolder instead of beside the executable.
                Environment.SetEnvironmentVariable("AGDAROOT", dir.Root);
                Assert.Equal(Path.Combine(source, "CydemexServerVersions.xml"), Main.TryLocateVersionXML());
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                Environment.SetEnvironmentVariable("AGDAROOT", null);
            }
        }

        [Fact]
        public void ReadsReleaseVersionsPreAndPostFromVersionFile()
        {
            var dir = new ScriptBaseDir();
            // The entries are written in descending order. The list comes back sorted ascending,
            // and both Pre 2 and Post 1 match the 2009.1.3.0 entry rather than the other entry's
            // Pre 3 and Post 4.
            dir.WriteVersionFile("abc", "<Version Version=\"2009.2.2.0\" Pre=\"3\" Post=\"4\" /><Version Version=\"2009.1.3.0\" Pre=\"2\" Post=\"1\" />");
            Main main = dir.Engine();

            Assert.Equal(new[] { new Version(2009, 1, 3, 0), new Version(2009, 2, 2, 0) }, main.CydemexVersions.Select(v => v.Version));
            Assert.Equal(new Version(0, 0, 2, 0), main.CydemexPre);
            Assert.Equal(new Version(int.MaxValue, int.MaxValue, 1, 0), main.CydemexPost);
            Assert.Equal("abc", VersionItem.ReadVersionFileCheckSum(dir.VersionFile));
        }

        [Fact]
        public void ChecksumFollowsTheScriptBaseContent()
        {
            var dir = new ScriptBaseDir();
            Main main = dir.Engine();
            // A second engine over unchanged files must give the same checksum. Rewriting one
            // script's text must change it, so the checksum depends on file content and not only
            // on file names.
            string first = main.CalculateCheckSum();

            Assert.Equal(first, dir.Engine().CalculateCheckSum());
            dir.Write("2009.1/Ver_2.sql", ScriptBaseDir.Log("ändrad"));
            Assert.NotEqual(first, dir.Engine().CalculateCheckSum());
        }

        [Fact]
        public void GeneratesHtmlReportWithItsFiles()
        {
            var dir = new ScriptBaseDir();
            Main main = dir.Engine();
            // The report only records messages raised while its events are connected. Init runs
            // again inside that window so its summary line ends up in the HTML.
            main.Report.ConnectEvents();
            main.ScriptBase.InitScriptBase(dir.Path);
            main.Report.DisconnectEvents();

            // GenerateReport returns every file it wrote, the HTML page at ReportPath among them.
            // Each returned path is checked to exist on disk.
            var files = main.Report.GenerateReport(main.Settings.ReportPath);

            Assert.Equal(9, files.Count);
            Assert.All(files, f => Assert.True(File.Exists(f), f));
            string html = File.ReadAllText(main.Settings.ReportPath);
            Assert.Contains("function $Toggle", html);
            // The summary counts the five version-folder scripts (three in 2009.1, two in 2009.2)
            // and leaves out Pre and Post.
            Assert.Contains("Skriptbas initierad, 5 skript i 2 versionsmappar funna.", html);
            Assert.Contains("<td class=\"info\">", html);
        }

        [Fact]
        public void SettingsSerializeHideDeveloperPropertiesAndName()
        {
            var main = new Main();
            main.Settings.Database = "Prod";
            main.Settings.RunFilter = "Pre\\Pre_1.sql";
            // Round-tripping through XmlSerializer shows that Database and RunFilter are written
            // and read back, even though RunFilter is hidden from the property list checked below.
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ScriptEngineSettings));
            var text = new StringWriter();
            serializer.Serialize(text, main.Settings);
            var copy = (ScriptEngineSettings)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal("Prod", copy.Database);
            Assert.Equal("Pre\\Pre_1.sql", copy.RunFilter);
            // GetSetting looks a setting up by property name and returns null for a name that does
            // not exist.
            Assert.Equal("Prod", main.GetSetting("Database"));
            Assert.Null(main.GetSetting("Saknas"));
            Assert.Contains("Connect Timeout=0", copy.GetConnectionStringInfiniteTimout());
            Assert.Contains("Pooling=False", copy.GetConnectionStringFiniteTimout());

            // GetProperties with no attribute filter is the list a property grid would show. The
            // commit-mode, run-filter and old-script-check properties are left out of it while
            // Database stays.
            var names = copy.GetProperties(new Attribute[0]).Cast<System.ComponentModel.PropertyDescriptor>().Select(p => p.Name).ToList();
            Assert.Contains("Database", names);
            Assert.DoesNotContain("CommitPerItem", names);
            Assert.DoesNotContain("RunFilter", names);
            Assert.DoesNotContain("CheckOldCydemexScripts", names);
        }

        [Fact]
        public void ValidateNamesTheWrongPathInAMessageBox()
        {
            var dir = new ScriptBaseDir();
            Main main = dir.Engine();
            Assert.True(main.Settings.Validate());

            main.Settings.VersionFilePath = Path.Combine(dir.Root, "saknas.xml");
            bool valid = true;
            // Validate shows a message box for the missing version file. Dialogs.Answer presses OK
            // and returns the caption and the body joined by ": ", and the return value false is
            // kept in valid.
            string box = Dialogs.Answer(DialogResult.OK, () => valid = main.Settings.Validate());

            Assert.False(valid);
            Assert.Equal("Felaktig sökväg!: Egenskap: Sökväg till versionsfil.", box);
        }
    }
}
