/*
 * Runs one command of the script engine plug-in from the command line: the first argument names an
 * XML settings file, the second the command, and an optional third is used only by snapshot. Main
 * deserializes the settings, builds the plug-in with this class as host, links the settings back
 * to it and initializes it. It then forwards info, warning and error events to the console and
 * loads the script base before Run dispatches the command. The exit code is 0 on success, 1 for a
 * failed update or a failed permission elevation, and 2 for wrong arguments.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;
using Cydemex.CydemexPS.Security;
using Plugin.ScriptEngine;
using PluginInterface;
using ScriptEngineInterface;

namespace Example
{
    /// <summary>
    /// A host for the plug-in: loads the settings, hands them to the plug-in, loads the script base,
    /// prints the plug-in's events and runs one command.
    /// </summary>
    public class Program : IPluginHost
    {
        private const string Usage = "Användning: Example.exe SETTINGS.xml compare|check|execute|checksum|snapshot FIL|rerun|settings|locate";

        public static int Main(string[] args)
        {
            // With fewer than two arguments there is no command to run, so the usage text goes to
            // standard error and the exit code is 2.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string settingsFile = Path.GetFullPath(args[0]);
            // With the settings file's folder as the current directory, relative paths used later
            // resolve against it; for example, config\settings.xml makes config the base.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(settingsFile));
            ScriptEngineSettings settings;
            using (var reader = File.OpenRead(settingsFile))
                settings = (ScriptEngineSettings)new XmlSerializer(typeof(ScriptEngineSettings)).Deserialize(reader);

            using (var main = new Main { Host = new Program(), Settings = settings })
            {
                settings.ScriptEngine = main;
                main.Initialize();
                // Only Info, Warn and Error are subscribed, so Debug messages, item events and
                // progress events are not printed; this includes each statement the
                // synchronisation runs.
                foreach (Reportable r in new Reportable[] { main, main.ScriptBase, main.Syncmanager })
                {
                    r.Info += (s, e) => Print("Info", e);
                    r.Warn += (s, e) => Print("Varning", e);
                    r.Error += (s, e) => Print("Fel", e);
                }
                main.SqlServerInfoMessage += (s, e) => Console.WriteLine("[SQL] " + e.Errors[0].Message);
                // Called when a server permission must be granted; the password is typed and read
                // in clear text, and at end of input ReadLine gives null.
                main.ElevationProvider = (server, login) =>
                {
                    Console.Write("Lösenord för {0} på {1}: ", login, server);
                    return Console.ReadLine();
                };
                Console.WriteLine("{0} {1}", main.Name, main.Version);
                main.ScriptBase.InitScriptBase(settings.ScriptBasePath);
                try
                {
                    // Exceptions other than ElevationException leave Main unhandled, and the using
                    // block still disposes the plug-in.
                    return Run(main, args[1], args.Length > 2 ? args[2] : null);
                }
                catch (ElevationException e)
                {
                    Console.Error.WriteLine(e.Message.Replace(Environment.NewLine, " "));
                    return 1;
                }
            }
        }

        /// <summary>
        /// Example: a warning from an object named Synkronisering with message "x" and an exception
        /// with message "y" prints "[Varning] Synkronisering: x (y)".
        /// </summary>
        private static void Print(string kind, ReportableEventArgs e)
        {
            Console.WriteLine("[{0}] {1}: {2}{3}", kind, e.ReportableObject.Name, e.Message,
                e.ErrorException == null ? "" : " (" + e.ErrorException.Message + ")");
        }

        private static int Run(Main main, string command, string argument)
        {
            switch (command)
            {
                case "compare":
                    main.CompareVersions();
                    foreach (VersionMapping m in main.VersionMappings)
                        Console.WriteLine("{0,-14} {1}", m.ToVersion, m.GetDirectionAsString());
                    Console.WriteLine("Rättning: {0}", main.IsCorrection());
                    return 0;
                case "check":
                    Console.WriteLine(main.CheckIfUpdateNecessary() ? "Databasen behöver uppdateras." : "Databasen är uppdaterad.");
                    return 0;
                case "execute":
                    // Versions are compared first; when nothing needs updating the exit code is 0,
                    // and a false result from Execute gives 1.
                    main.CompareVersions();
                    if (!main.CheckIfUpdateNecessary())
                    {
                        Console.WriteLine("Inget att uppdatera.");
                        return 0;
                    }
                    bool ok = main.Execute();
                    Console.WriteLine(ok ? "Uppdateringen lyckades." : "Uppdateringen misslyckades.");
                    return ok ? 0 : 1;
                case "checksum":
                    Console.WriteLine("Beräknad checksumma:  {0}", main.CalculateCheckSum());
                    Console.WriteLine("Levererad checksumma: {0}", VersionItem.ReadVersionFileCheckSum(main.Settings.VersionFilePath));
                    return 0;
                // Without a file argument the guard fails and snapshot falls through to default,
                // which prints usage and returns 2; a relative path is made absolute against the
                // directory set in Main.
                case "snapshot" when argument != null:
                    main.Report.SaveSnapshotFile(Path.GetFullPath(argument));
                    return 0;
                case "rerun":
                    main.CompareVersions();
                    // All reruns share one connection and one transaction, committed only after
                    // every mapping has run. If any rerun throws, the connection is disposed
                    // uncommitted and the transaction is rolled back. The transaction is passed by
                    // reference, so ExecuteRerun may replace it, and the commit acts on whichever
                    // one it left. Only mappings with a version folder holding
                    // PostScriptingDefinition.xml are rerun.
                    using (var conn = new SqlConnection(main.Settings.GetConnectionStringInfiniteTimout()))
                    {
                        conn.Open();
                        SqlTransaction tran = conn.BeginTransaction();
                        foreach (VersionMapping m in main.VersionMappings)
                            if (m.HasVersionDir && File.Exists(Path.Combine(m.VersionDir.Dir.FullName, "PostScriptingDefinition.xml")))
                            {
                                main.ExecuteRerun(conn, ref tran, m);
                                Console.WriteLine("Efteruppdatering körd för {0}.", m.VersionDir);
                            }
                        tran.Commit();
                    }
                    return 0;
                case "settings":
                    // The empty attribute array applies no filter; only browsable properties are
                    // printed, with the name padded to 36 characters.
                    foreach (PropertyDescriptor p in main.Settings.GetProperties(new Attribute[0]))
                        if (p.IsBrowsable)
                            Console.WriteLine("{0,-36} {1}", p.DisplayName, p.GetValue(main.Settings));
                    Console.WriteLine("Sökvägarna är {0}.", main.Settings.Validate() ? "giltiga" : "ogiltiga");
                    return 0;
                case "locate":
                    Console.WriteLine("Skriptbas:  {0}", ScriptBase.TryLocateScriptBaseDir());
                    Console.WriteLine("Versionsfil: {0}", Plugin.ScriptEngine.Main.TryLocateVersionXML());
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
    }
}
