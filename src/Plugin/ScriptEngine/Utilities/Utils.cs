/*
 * Helpers for version folders and the BA_DB_VERSION table. A version is stored in two decimal
 * columns: LOP_NR_VERSION holds major.minor and LOP_NR_VER holds build.revision. Reading joins the
 * two into a Version, and writing splits a Version back apart. Each database method takes a
 * connection and an optional transaction, so it can run inside the caller's transaction. Each
 * command sets CommandTimeout to 0, which removes the time limit.
 */
namespace Plugin.ScriptEngine.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Data.SqlClient;
    using System.Data;
    using ScriptEngineInterface;
    using Plugin.ScriptEngine.Interfaces;

    public class Utils
    {
        /// <summary>
        /// Hämtar nästa version i en katalog. T.ex hämtar den 5.60.2 om man anger
        /// 5.60.1.201. Om ingen version efter angiven version finns i mappen returneras
        /// null.
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static Version GetNextVersion(VersionDirectory dir, Version version)
        {
            foreach (IUpdateItem item in dir.UpdateItems)
            {
                if (item.Version.CompareTo(version) > 0)
                {
                    return item.Version;
                }
            }
            return null;
        }

        public static bool IsBetweenInclusive(Version ver, Version start, Version end)
        {
            return (ver.CompareTo(start) >= 0 && ver.CompareTo(end) <= 0);
        }

        /// <summary>
        /// Hämtar versioner i scriptbasen.
        /// </summary>
        /// <param name="connectionString">Connectionstring till databasen</param>
        /// <param name="readExtendedInfo">Ange true för att läsa utökad information i BA_DB_VERSION (Is_synced och checksum)</param>
        /// <returns>En sorterad lista med versioner i BA_DB_VERSION</returns>
        public static List<VersionItem> GetVersionInformation(string connectionString, bool readExtendedInfo)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // The connection is opened here and disposed when the read ends, with no
                // transaction.
                conn.Open();
                return GetVersionInformation(conn, null, readExtendedInfo);
            }
        }

        /// <summary>
        /// Hämtar versioner i scriptbasen.
        /// </summary>
        /// <param name="transaction">SqlTransaction</param>
        /// <param name="connection">SqlConnection</param>
        /// <param name="readExtendedInfo">Ange true för att läsa utökad information i BA_DB_VERSION (Is_synced och checksum)</param>
        /// <returns>En sorterad lista med versioner i BA_DB_VERSION</returns>
        public static List<VersionItem> GetVersionInformation(SqlConnection connection, SqlTransaction transaction, bool readExtendedInfo)
        {
            List<VersionItem> items = new List<VersionItem>();
            string sql = null;
            if (readExtendedInfo)
            {
                sql = "SELECT LOP_NR_VERSION, LOP_NR_VER, IS_SYNCHRONIZED, CHECKSUM FROM BA_DB_VERSION ORDER BY LOP_NR_VERSION, LOP_NR_VER";
            }
            else
            {
                sql = "SELECT LOP_NR_VERSION, LOP_NR_VER FROM BA_DB_VERSION ORDER BY LOP_NR_VERSION, LOP_NR_VER";
            }
            using (SqlCommand cmd = new SqlCommand(sql, connection, transaction))
            {
                cmd.CommandTimeout = 0;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string version = reader.GetDecimal(0).ToString().Replace(',', '.') + '.' + reader.GetDecimal(1).ToString().Replace(',', '.');
                        bool sync = false;
                        string chk = null;
                        if (readExtendedInfo)
                        {
                            sync = reader.GetBoolean(reader.GetOrdinal("IS_SYNCHRONIZED"));
                            int ordchk = reader.GetOrdinal("CHECKSUM");
                            // A NULL checksum becomes an empty string. Without extended info, the
                            // checksum stays null and sync stays false.
                            chk = (reader.IsDBNull(ordchk) ? String.Empty : reader.GetString(ordchk));
                        }
                        Version vers = new Version(version);
                        items.Add(new VersionItem(vers, sync, chk));
                    }
                }
            }
            // List.Sort uses VersionItem's default comparison, so the returned order follows it
            // and not only the SQL ORDER BY.
            items.Sort();
            return items;
        }

        /// <summary>
        /// Uppdaterar version i BA_DB_VERSION-tabellen
        /// </summary>
        /// <param name="connection">SqlConnection</param>
        /// <param name="transaction">Ev SqlTransaction eller null</param>
        /// <param name="toVersion">Den nya versionen</param>
        /// <param name="synced">Huruvida versionen är synkroniserad.</param>
        /// <param name="checksum">Checksumma på versionen</param>
        public static void UpdateVersion(SqlConnection connection, SqlTransaction transaction, Version toVersion, bool synced, string checksum)
        {
            string majorMinor = toVersion.Major + "." + toVersion.Minor;
            // A three-part version has Revision -1, which is stored as 0.
            string pointRest = toVersion.Build + "." + Math.Max(toVersion.Revision, 0);

            // The row keyed by major.minor is updated when it exists and inserted otherwise.
            if ( VersionExists(connection,transaction,toVersion) )
            {
                // The version numbers go into the SQL text as literals such as 5.60 and 2.201;
                // only the sync flag and checksum are parameters.
                string updateSql = "UPDATE BA_DB_VERSION SET LOP_NR_VER = " + pointRest + " , IS_SYNCHRONIZED = @synced , CHECKSUM = @checksum WHERE LOP_NR_VERSION = " + majorMinor;
                using (SqlCommand update = new SqlCommand(updateSql, connection, transaction))
                {
                    update.CommandTimeout = 0;
                    update.Parameters.Add(new SqlParameter("@synced", synced));
                    update.Parameters.Add(new SqlParameter("@checksum", checksum));
                    update.ExecuteScalar();
                }
            }
            else
            {
                // New rows get fixed values for the remaining columns: -1 in LOP_NR_RAD, empty
                // strings in the text columns and 'J'.
                string insertSql = "INSERT INTO BA_DB_VERSION (LOP_NR_VERSION, LOP_NR_VER, LOP_NR_RAD, VERSION_TXT, ERROR_TXT, AGDASYSTEM, ERROR_SQL, IS_SYNCHRONIZED, CHECKSUM) " +
                        "VALUES(" + majorMinor + "," + pointRest + ",-1,'','','J','', @synced,@checksum)";
                using (SqlCommand insert = new SqlCommand(insertSql, connection, transaction))
                {
                    insert.CommandTimeout = 0;
                    insert.Parameters.Add(new SqlParameter("@synced", synced));
                    insert.Parameters.Add(new SqlParameter("@checksum", checksum));
                    insert.ExecuteScalar();
                }
            }
        }

        public static bool VersionExists(SqlConnection connection, SqlTransaction transaction, Version version)
        {
            string sql = "SELECT COUNT(LOP_NR_VERSION) AS ANTAL FROM BA_DB_VERSION WHERE LOP_NR_VERSION = @LOP_NR_VERSION";
            using (SqlCommand cmd = new SqlCommand(sql, connection, transaction))
            {
                // The key is passed as a string such as "5.60", and the server converts it to
                // compare it with the decimal column.
                cmd.Parameters.AddWithValue("@LOP_NR_VERSION",version.Major + "." + version.Minor);
                cmd.CommandTimeout = 0;
                // Any count above zero means a row for that major.minor exists.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public static Version CydemexVersion(SqlConnection connection, SqlTransaction transaction)
        {
            // Only the row with the highest LOP_NR_VERSION is read, ordered on that column alone.
            string sql = "SELECT TOP 1 LOP_NR_VERSION, LOP_NR_VER FROM BA_DB_VERSION ORDER BY LOP_NR_VERSION DESC";
            SqlCommand cmd = new SqlCommand(sql, connection, transaction);
            cmd.CommandTimeout = 0;
            string version;
            Version vers;
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                reader.Read();
                //Version finns bara om post finns
                version = reader.GetDecimal(0).ToString().Replace(',', '.') + '.' + reader.GetDecimal(1).ToString().Replace(',', '.');
                // Joined and parsed the same way as in GetVersionInformation.
                vers = new Version(version);
            }
            return vers;
        }

        public static bool VersionIsSynced(SqlConnection connection, SqlTransaction transaction, Version version)
        {
            string sql = "SELECT IS_SYNCHRONIZED FROM BA_DB_VERSION WHERE LOP_NR_VERSION = @LOP_NR_VERSION";
            SqlCommand cmd = new SqlCommand(sql, connection, transaction);
            cmd.Parameters.AddWithValue("@LOP_NR_VERSION", version.Major + "." + version.Minor);
            cmd.CommandTimeout = 0;
            // When no row exists, ExecuteScalar returns null and Convert.ToBoolean turns that into
            // false.
            return Convert.ToBoolean(cmd.ExecuteScalar());
        }

        public static int GetTranCount(SqlConnection conn, SqlTransaction trans)
        {
            // -1 marks a connection that is not open. Otherwise @@trancount gives the number of
            // open transactions on the session.
            if (conn.State == ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand("SELECT @@trancount", conn, trans);
                cmd.CommandTimeout = 0;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            return -1;
        }

        internal static void SetVersionFileName(SqlConnection conn, SqlTransaction trans, string filename, Version version)
        {
            // Nothing is written when no row for this major.minor exists.
            if ( VersionExists(conn,trans,version) )
            {
                string sql = "UPDATE ba_db_version SET version_txt = @filename WHERE LOP_NR_VERSION = @version";
                using (SqlCommand cmd = new SqlCommand(sql, conn, trans))
                {
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.Add(new SqlParameter("@filename", filename));
                    cmd.Parameters.Add(new SqlParameter("@version", version.Major + "." + version.Minor));
                    cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Lägger in specialvariabler i id-listan.
        /// Just nu finns det endast %date%.
        /// </summary>
        /// <param name="input">Indatasträngen</param>
        /// <returns>Utdatasträngen med variabler ersatta.</returns>
        internal static string ReplaceDateToken(string input)
        {
            // Replace is case-sensitive, so only the exact token "%date%" is replaced with the
            // local date in yyyy-MM-dd form, and "%DATE%" is left as it is.
            return input.Replace("%date%", DateTime.Now.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Avgör huruvida filen ska exkluderas.
        /// </summary>
        /// <param name="candidate">Filnamnet</param>
        /// <param name="exceptionList">Listan med undantag</param>
        /// <returns>True om filen ska uteslutas.</returns>
        internal static bool IsInExceptionList(string candidate, List<string> exceptionList)
        {
            // A null list excludes nothing. Names match with case ignored, so
            // "postscriptingdefinition.xml" matches the entry below.
            return (exceptionList != null && exceptionList.Exists(delegate(string items) {
                return items.Equals(candidate, StringComparison.InvariantCultureIgnoreCase);
            })
            );
        }

        /// <summary>
        /// A static list holding one file name, in the form IsInExceptionList takes as its
        /// exceptionList.
        /// </summary>
        public static List<string> InternalDomainFileExceptionList = new List<string>() { "PostScriptingDefinition.xml" };
    }
}
