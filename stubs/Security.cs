// Stand-in for the outside library Cydemex.CydemexPS.Security.
// Security is a sign-in check against the maker's internal domains: this stand-in always answers
// "not internal". PermissionElevator does its work in T-SQL over SqlClient.
using System;
using System.Data.SqlClient;

namespace Cydemex.CydemexPS.Security
{
    public class Security
    {
        private static readonly Security instance = new Security();

        public static Security Instance { get { return instance; } }

        public bool AuthorizedInternal { get { return false; } }

        public bool CheckIsAuthorizedInInternalDomains()
        {
            return false;
        }
    }

    /// <summary>Gives the password of the server's sysadmin login (sa), or null when there is none.</summary>
    public delegate string PasswordProviderDelegate(string server, string login);

    public class ElevationException : Exception
    {
        public ElevationException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Grants and takes back a server permission for a login, over a connection made as the sysadmin
    /// with the password the provider gives.
    /// </summary>
    public class PermissionElevator
    {
        public enum ViewServerStatePermission
        {
            General
        }

        private const string SysAdmin = "sa";
        private readonly string server;
        private readonly PasswordProviderDelegate provider;

        public PermissionElevator(string server, ViewServerStatePermission permission, PasswordProviderDelegate provider)
        {
            this.server = server;
            this.provider = provider;
        }

        public static int GetSqlMajorVersion(SqlConnection conn)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion')", conn))
            {
                return int.Parse(Convert.ToString(cmd.ExecuteScalar()).Split('.')[0]);
            }
        }

        private static int Count(SqlConnection conn, string sql, string login)
        {
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@login", login);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public bool DbUserHasPermissionToViewServerStateExplicit(string dbUser, SqlConnection conn)
        {
            return Count(conn, "SELECT COUNT(*) FROM sys.server_permissions p JOIN sys.server_principals s ON p.grantee_principal_id = s.principal_id" +
                " WHERE s.name = @login AND p.permission_name = 'VIEW SERVER STATE' AND p.state = 'G'", dbUser) > 0;
        }

        public bool DbUserHasPermissionToViewServerState(string dbUser, SqlConnection conn)
        {
            return Count(conn, "SELECT IS_SRVROLEMEMBER('sysadmin', @login)", dbUser) > 0
                || DbUserHasPermissionToViewServerStateExplicit(dbUser, conn);
        }

        public void GrantViewServerStateToDbUser(string dbUser)
        {
            RunAsSysAdmin("GRANT VIEW SERVER STATE TO [{0}]", dbUser);
        }

        public void DenyViewServerStateToDbUser(string dbUser)
        {
            RunAsSysAdmin("REVOKE VIEW SERVER STATE TO [{0}]", dbUser);
        }

        private void RunAsSysAdmin(string statement, string dbUser)
        {
            string password = provider == null ? null : provider(server, SysAdmin);
            if (string.IsNullOrEmpty(password))
                throw new ElevationException("Inget lösenord angavs för " + SysAdmin + " på servern " + server + ".", null);

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = "master",
                UserID = SysAdmin,
                Password = password,
                Pooling = false
            };
            try
            {
                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(string.Format(statement, dbUser.Replace("]", "]]")), conn))
                        cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw new ElevationException(e.Message, e);
            }
        }
    }
}
