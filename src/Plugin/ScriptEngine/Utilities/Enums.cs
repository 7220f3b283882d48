namespace Plugin.ScriptEngine.Utilities
{
    /// <summary>
    /// Anger vilken version av Microsoft SQL Server som klienten är ansluten till.
    /// </summary>
    public enum EnumSqlServerVersion
    {
        /// <summary>
        /// Each value names a SQL Server release by its major version number.
        /// </summary>
        VersionUnknown,
        Version70,
        Version80,
        Version90,
        Version100,
        Version110
    }


    public enum ReportItemType
    {
        Debug,
        Info,
        Warn,
        Error
    }


    /// <summary>
    /// Available database recovery modes determined by Microsoft.
    /// </summary>
    public enum DatabaseRecoveryEnum
    {
        /// <summary>
        /// Unknown stands for a recovery model that could not be read or is not recognised.
        /// </summary>
        Unknown,
        Full,
        Simple,
        Bulk_Logged
    }
}
