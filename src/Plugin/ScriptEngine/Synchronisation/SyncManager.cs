/*
 * Keeps schema snapshots of a SQL Server database as XML files, listing each table with its
 * columns, types and nullability as INFORMATION_SCHEMA.COLUMNS reports them. Snapshot files named
 * by version are found in a SyncPoints folder beside the assembly. SaveSnapshotfile writes the
 * current schema to a file. SynchronizeDatabase reads a snapshot and the live schema into the same
 * sorted form through ReadTables, then creates, adds and drops tables and columns in one
 * transaction until names match. Both use the connection string from the constructor or the last
 * SetCurrentDatabase call, and each opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Xml;
using Cydemex.CydemexPS.Security;
using ScriptEngineInterface;

namespace Plugin.ScriptEngine.Synchronisation
{
    /// <summary>
    /// Hanterar synkroniseringspunkterna i mappen SyncPoints bredvid pluginen. En ögonblicksbild är
    /// XML med databasens tabeller och kolumner som INFORMATION_SCHEMA.COLUMNS anger dem.
    /// </summary>
    public class SyncManager : Reportable
    {
        /// <summary>
        /// Sorting by table and ordinal position lets ReadDatabase group rows: it starts a new
        /// table element whenever the name changes, so unsorted rows would split one table into
        /// several elements. The seven columns are read by position in this order.
        /// </summary>
        private const string ColumnQuery = "SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE" +
            " FROM INFORMATION_SCHEMA.COLUMNS ORDER BY TABLE_NAME, ORDINAL_POSITION";

        private string mConnectionString;

        public SyncManager(string connectionString)
        {
            mConnectionString = connectionString;
        }

        public override string Name
        {
            get { return "Synkronisering"; }
        }

        public PasswordProviderDelegate ElevationProvider { get; set; }

        public static string SyncPointDirectory
        {
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SyncPoints"); }
        }

        /// <summary>
        /// Synkpunkterna i mappen, sorterade efter version. Filer vars namn inte är en version hoppas över.
        /// </summary>
        public List<SyncPoint> SyncPoints
        {
            // Rebuilt from disk on every read. The parse check keeps out names the SyncPoint
            // constructor could not parse, such as backup.snp. A file named 2009.1.snp parses to a
            // two-part version, which is not equal to 2009.1.0.0, so FindSyncpoint will not match
            // it for that version.
            get
            {
                List<SyncPoint> points = new List<SyncPoint>();
                if (Directory.Exists(SyncPointDirectory))
                {
                    foreach (string file in Directory.GetFiles(SyncPointDirectory, "*" + SyncPoint.Extension))
                    {
                        Version v;
                        if (Version.TryParse(Path.GetFileNameWithoutExtension(file), out v))
                            points.Add(new SyncPoint(file));
                    }
                }
                points.Sort();
                return points;
            }
        }

        public void SetCurrentDatabase(SqlConnectionStringBuilder builder)
        {
            mConnectionString = builder.ConnectionString;
        }

        public SyncPoint FindSyncpoint(Version version)
        {
            // Returns null when no file has exactly this version.
            return SyncPoints.Find(delegate(SyncPoint sp) { return sp.Version.Equals(version); });
        }

        public bool HasSyncpoint(Version version)
        {
            return FindSyncpoint(version) != null;
        }

        public Stream GetSyncPointStream(SyncPoint syncPoint)
        {
            // The whole file is copied into memory, so the file is not held open while the caller
            // reads; the caller disposes the stream.
            return new MemoryStream(File.ReadAllBytes(syncPoint.Filename));
        }

        /// <summary>
        /// Läser tabellerna med sina kolumndefinitioner, tabell för tabell i kolumnordning.
        /// </summary>
        private static SortedDictionary<string, List<string[]>> ReadTables(XmlDocument doc)
        {
            // Table names are keyed case-insensitively, so names that differ only in case count as
            // one table; a repeated table name keeps the last element's columns.
            var tables = new SortedDictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement t in doc.DocumentElement.SelectNodes("Table"))
            {
                var columns = new List<string[]>();
                foreach (XmlElement c in t.SelectNodes("Column"))
                    columns.Add(new[] { c.GetAttribute("Name"), ColumnDefinition(c) });
                tables[t.GetAttribute("Name")] = columns;
            }
            return tables;
        }

        /// <summary>
        /// Builds the type text used in CREATE and ALTER statements. A decimal with Precision 18,
        /// Scale 2 and Nullable NO gives "decimal(18,2) NOT NULL". An nvarchar with Length -1 and
        /// Nullable YES gives "nvarchar(max) NULL". An int with an empty Length gives "int NOT
        /// NULL".
        /// </summary>
        private static string ColumnDefinition(XmlElement c)
        {
            string type = c.GetAttribute("Type");
            string length = c.GetAttribute("Length");
            if (type == "decimal" || type == "numeric")
                type += "(" + c.GetAttribute("Precision") + "," + c.GetAttribute("Scale") + ")";
            else if (length.Length > 0)
                type += "(" + (length == "-1" ? "max" : length) + ")";
            return type + (c.GetAttribute("Nullable") == "YES" ? " NULL" : " NOT NULL");
        }

        private XmlDocument ReadDatabase(SqlConnection conn, SqlTransaction tran)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Snapshot");
            doc.AppendChild(root);
            XmlElement table = null;
            // The transaction must be passed when the connection has one open, since SqlClient
            // refuses a command without it; SaveSnapshotfile passes null because it opens none.
            using (SqlCommand cmd = new SqlCommand(ColumnQuery, conn, tran))
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (table == null || table.GetAttribute("Name") != reader.GetString(0))
                    {
                        table = doc.CreateElement("Table");
                        table.SetAttribute("Name", reader.GetString(0));
                        root.AppendChild(table);
                    }
                    XmlElement column = doc.CreateElement("Column");
                    column.SetAttribute("Name", reader.GetString(1));
                    // Lower-casing the type lets ColumnDefinition match decimal and numeric
                    // exactly.
                    column.SetAttribute("Type", reader.GetString(2).ToLowerInvariant());
                    // Convert.ToString turns DBNull into an empty string, so a missing length,
                    // precision or scale becomes an empty attribute, which ColumnDefinition treats
                    // as absent.
                    column.SetAttribute("Length", Convert.ToString(reader.GetValue(3)));
                    column.SetAttribute("Precision", Convert.ToString(reader.GetValue(4)));
                    column.SetAttribute("Scale", Convert.ToString(reader.GetValue(5)));
                    column.SetAttribute("Nullable", reader.GetString(6));
                    table.AppendChild(column);
                }
            }
            return doc;
        }

        /// <summary>
        /// Sparar en ögonblicksbild av den aktuella databasens tabeller och kolumner.
        /// </summary>
        public void SaveSnapshotfile(string filename)
        {
            using (SqlConnection conn = new SqlConnection(mConnectionString))
            {
                conn.Open();
                ReadDatabase(conn, null).Save(filename);
            }
            OnInfo("Ögonblicksbild sparad till [{0}].", filename);
        }

        /// <summary>
        /// Gör databasens tabeller och kolumner till ögonblicksbildens: saknade tabeller och kolumner
        /// skapas, och tabeller och kolumner som ögonblicksbilden saknar tas bort.
        /// </summary>
        public void SynchronizeDatabase(string filename)
        {
            // A failing statement throws before the commit, and disposing the connection then
            // leaves none of the changes.
            XmlDocument snapshot = new XmlDocument();
            snapshot.Load(filename);
            var wanted = ReadTables(snapshot);

            using (SqlConnection conn = new SqlConnection(mConnectionString))
            {
                conn.Open();
                SqlTransaction tran = conn.BeginTransaction();
                var current = ReadTables(ReadDatabase(conn, tran));

                foreach (var table in wanted)
                {
                    List<string[]> existing;
                    // A missing table is created with all its snapshot columns in snapshot order,
                    // and the column comparison is skipped for it.
                    if (!current.TryGetValue(table.Key, out existing))
                    {
                        List<string> columns = table.Value.ConvertAll(c => "[" + c[0] + "] " + c[1]);
                        Run(conn, tran, "CREATE TABLE [{0}] ({1})", table.Key, string.Join(", ", columns));
                        continue;
                    }
                    // Columns are matched by name only, case-insensitively; a column on both sides
                    // with a different type or nullability is left unchanged.
                    foreach (string[] column in table.Value)
                    {
                        if (!existing.Exists(c => c[0].Equals(column[0], StringComparison.OrdinalIgnoreCase)))
                            Run(conn, tran, "ALTER TABLE [{0}] ADD [{1}] {2}", table.Key, column[0], column[1]);
                    }
                    foreach (string[] column in existing)
                    {
                        if (!table.Value.Exists(c => c[0].Equals(column[0], StringComparison.OrdinalIgnoreCase)))
                            Run(conn, tran, "ALTER TABLE [{0}] DROP COLUMN [{1}]", table.Key, column[0]);
                    }
                }
                // Tables the snapshot lacks are dropped after all snapshot tables have been
                // handled.
                foreach (string table in current.Keys)
                {
                    if (!wanted.ContainsKey(table))
                        Run(conn, tran, "DROP TABLE [{0}]", table);
                }
                tran.Commit();
            }
        }

        private void Run(SqlConnection conn, SqlTransaction tran, string format, params object[] args)
        {
            string sql = string.Format(format, args);
            // Each statement is reported as a Debug message before it runs.
            OnDebug("Synkronisering: {0}", sql);
            using (SqlCommand cmd = new SqlCommand(sql, conn, tran))
            {
                // Zero lets a statement run without a time limit.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
