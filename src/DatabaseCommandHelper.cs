/*
 * Builds ADO.NET commands on a connection and optional transaction supplied by the caller, and
 * uses them to ask SQL Server for the current database's recovery model and the server's major
 * version. Every query goes through CreateCommand, so each one runs with no command timeout and
 * inside whatever transaction is passed. The query methods dispose their own commands, while
 * commands returned by CreateCommand belong to the caller.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using Plugin.ScriptEngine.Utilities;

/// <summary>
/// Helper class for ADO.NET commands
/// </summary>
internal class DatabaseCommandHelper
{
    #region SQL & ADO Commands

    /// <summary>
    /// Returns a command bound to the connection but not yet executed, and the caller must dispose
    /// it. A null transaction leaves the command outside any transaction.
    /// </summary>
    public static IDbCommand CreateCommand(string command, IDbConnection connection, IDbTransaction transaction)
    {
        IDbCommand sqlCommand = connection.CreateCommand();
        sqlCommand.CommandText = command;
        // Zero means no time limit, so any query built here waits for the server however long it
        // takes.
        sqlCommand.CommandTimeout = 0;
        sqlCommand.Transaction = transaction;

        return sqlCommand;
    }

    public static IDbCommand CreateCommand(IDbConnection connection, IDbTransaction transaction)
    {
        // Empty text lets the caller set CommandText later, with every other setting matching the
        // three-argument overload.
        return DatabaseCommandHelper.CreateCommand(string.Empty, connection, transaction);
    }
    #endregion

    #region Database Recovery info

    public static DatabaseRecoveryEnum GetRecoveryModel(IDbConnection connection)
    {
        // Runs the lookup with no transaction attached.
        return GetRecoveryModelInTransaction(connection, null);
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/ms189275.aspx
    /// </summary>
    public static DatabaseRecoveryEnum GetRecoveryModelInTransaction(IDbConnection connection, IDbTransaction transaction)
    {
        // DB_NAME() is the connection's current database, so the answer depends on which catalog
        // the connection is using. ExecuteScalar reads the first column of the first row.
        using (IDbCommand command = DatabaseCommandHelper.CreateCommand("SELECT recovery_model_desc FROM sys.databases WHERE name = DB_NAME()", connection, transaction))
        {
            string recoveryModel = command.ExecuteScalar().ToString();

            // Matching ignores case, and any text other than the three listed falls through to
            // Unknown.
            if (string.Compare(recoveryModel, "FULL", true) == 0)
            {
                return DatabaseRecoveryEnum.Full;
            }
            if (string.Compare(recoveryModel, "SIMPLE", true) == 0)
            {
                return DatabaseRecoveryEnum.Simple;
            }
            if (string.Compare(recoveryModel, "BULK_LOGGED", true) == 0)
            {
                return DatabaseRecoveryEnum.Bulk_Logged;
            }
            return DatabaseRecoveryEnum.Unknown;
        }
    }

    public static bool IsFullOrBulkLogged(IDbConnection connection)
    {
        DatabaseRecoveryEnum recoveryModel = GetRecoveryModel(connection);
        // Unknown and Simple both give false.
        return recoveryModel == DatabaseRecoveryEnum.Full || recoveryModel == DatabaseRecoveryEnum.Bulk_Logged;
    }


    /// <summary>
    /// Gets the major sql server version from @@version.
    /// For instance: Microsoft SQL Server  2008 R2 (SP2) - 10.50.4000.0
    /// </summary>
    public static EnumSqlServerVersion GetSqlServerVersion(IDbConnection connection, IDbTransaction transaction)
    {
        // Matches the start of the first dotted version number in the @@version text, and the
        // first match wins. A text with no such number, or with none of the listed ones, gives
        // VersionUnknown. Both 10.0 and 10.50 map to Version100.
        using (IDbCommand command = DatabaseCommandHelper.CreateCommand("select @@version", connection, transaction))
        {
            object result = command.ExecuteScalar();
            // Convert.ToString turns a null result into an empty string, which makes the match
            // empty and leads to VersionUnknown. For the summary's example text the match is
            // 10.50.4000, which fails the 10.0 test and is caught by the 10.50 branch.
            string sqlVersion = Regex.Match(System.Convert.ToString(result), @"\d+\.\d+\.\d+").Value;

            if (sqlVersion != string.Empty)
            {
                if (sqlVersion.StartsWith("7.0"))
                {
                    return EnumSqlServerVersion.Version70;
                }
                else if (sqlVersion.StartsWith("8.0"))
                {
                    return EnumSqlServerVersion.Version80;
                }
                else if (sqlVersion.StartsWith("9.0"))
                {
                    return EnumSqlServerVersion.Version90;
                }
                else if (sqlVersion.StartsWith("10.0"))
                {
                    return EnumSqlServerVersion.Version100;
                }
                else if (sqlVersion.StartsWith("10.50"))
                {
                    return EnumSqlServerVersion.Version100;
                }
                else if (sqlVersion.StartsWith("11.0"))
                {
                    return EnumSqlServerVersion.Version110;
                }
            }
            return EnumSqlServerVersion.VersionUnknown;
        }
    }

    #endregion
}
