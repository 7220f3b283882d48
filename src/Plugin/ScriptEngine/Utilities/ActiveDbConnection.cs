/*
 * Reads the sessions on the SQL Server instance behind a connection, returns the caller's own
 * session id, and ends a session by id. GetActiveUsers runs sp_who2 and turns each row into one
 * ActiveDbConnection, with null text columns becoming empty strings and a null SPID becoming -1.
 * GetCurrentSPID reads @@spid, which can be compared with those SPID values, and KillConnection
 * issues a kill for a given id.
 */
namespace Plugin.ScriptEngine.Utilities
{
    using System.Collections.Generic;
    using System.Data.SqlClient;

    /// <summary>
    /// Represents a database connection on a sql instance
    /// </summary>
    public class ActiveDbConnection
    {
        public int SPID
        {
            get;
            set;
        }

        public string ProgramName
        {
            get;
            set;
        }

        public string Database
        {
            get;
            set;
        }

        /// <summary>
        /// Host the connection is coming from
        /// </summary>
        public string Host
        {
            get;
            set;
        }

        /// <summary>
        /// The login used for the connection
        /// </summary>
        public string Login
        {
            get;
            set;
        }

        /// <summary>
        /// Returns a list of all active connections on the sql instance of the given connection
        /// </summary>
        public static List<ActiveDbConnection> GetActiveUsers(SqlConnection connection, SqlTransaction transaction)
        {
            List<ActiveDbConnection> connections = new List<ActiveDbConnection>();
            //http://msdn.microsoft.com/en-us/library/ms174313.aspx
            using (SqlCommand command = new SqlCommand("EXECUTE sp_who2", connection, transaction))
            {
                command.CommandTimeout = 0;
                using (SqlDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        ActiveDbConnection dbConnection = new ActiveDbConnection();
                        // Columns are looked up by name, and text values are trimmed of
                        // surrounding spaces.
                        dbConnection.Database = dataReader.IsDBNull(dataReader.GetOrdinal("DBName")) ? string.Empty : dataReader.GetString(dataReader.GetOrdinal("DBName")).Trim();
                        dbConnection.Host = dataReader.IsDBNull(dataReader.GetOrdinal("HostName")) ? string.Empty : dataReader.GetString(dataReader.GetOrdinal("HostName")).Trim();
                        dbConnection.Login = dataReader.IsDBNull(dataReader.GetOrdinal("Login")) ? string.Empty : dataReader.GetString(dataReader.GetOrdinal("Login")).Trim();
                        dbConnection.ProgramName = dataReader.IsDBNull(dataReader.GetOrdinal("ProgramName")) ? string.Empty : dataReader.GetString(dataReader.GetOrdinal("ProgramName")).Trim();
                        // The SPID column is read as a string and then converted, so a value with
                        // surrounding spaces such as " 57" still parses to 57.
                        dbConnection.SPID = dataReader.IsDBNull(dataReader.GetOrdinal("SPID")) ? -1 : System.Convert.ToInt32(dataReader.GetString(dataReader.GetOrdinal("SPID")));

                        connections.Add(dbConnection);
                    }
                }
            }
            return connections;
        }


        /// <summary>
        /// Returns the SPID of the current database connection
        /// </summary>
        public static int GetCurrentSPID(SqlConnection connection, SqlTransaction transaction)
        {
            using (SqlCommand command = new SqlCommand("select @@spid", connection, transaction))
            {
                command.CommandTimeout = 0;
                // @@spid is this connection's own session, which matches one SPID in a
                // GetActiveUsers list fetched on the same connection.
                return System.Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/ms173730.aspx
        /// </summary>
        public static void KillConnection(SqlConnection connection, int spid)
        {
            // No transaction is attached. Because spid is an int, the text is always kill followed
            // by a number, for example kill 57.
            using (SqlCommand command = new SqlCommand("kill " + spid, connection))
            {
                command.CommandTimeout = 0;
                command.ExecuteNonQuery();
            }
        }
    }
}
