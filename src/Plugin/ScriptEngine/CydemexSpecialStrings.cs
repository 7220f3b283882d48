/*
 * Holds the marker strings that update scripts are matched against: the file-name prefix, the old
 * star-style commands, the new double-dash commands and the two statement delimiters. The arrays
 * group these constants into families so that callers can loop over each family.
 */
namespace Plugin.ScriptEngine
{
    /// <summary>
    /// Marker strings used to recognise scripts. The old "*"-style commands mark a script as the
    /// older Cydemex type.
    /// </summary>
    public class CydemexSpecialStrings
    {
        public const string ScriptNameStart = "Ver_";
        public const string CmdOldOk = "*OK*";
        /// <summary>
        /// Same text as CmdOldOk, with the stars escaped for use inside a regular expression;
        /// CmdOldExeForRegExp does the same for CmdOldExe.
        /// </summary>
        public const string CmdOldOkForRegExp = "\\*OK\\*";
        public const string CmdNewOk = "--OK";
        public const string CmdOldExe = "*EXE*";
        public const string CmdOldExeForRegExp = "\\*EXE\\*";
        public const string CmdNewExe = "--EXE";
        public const string CmdInfo = "--INFO";
        public const string CmdBeginTrans = "--BEGINTRANS";
        public const string CmdCommitTrans = "--COMMITTRANS";
        public const string OldDelimiter = ";";
        public const string NewDelimiter = "GO";

        public static readonly string[] StatementDelimiters = new string[] { OldDelimiter, NewDelimiter };
        /// <summary>
        /// UpdateDatadefinition.AnalyseType builds its search pattern from this array, so a command
        /// added here is detected there too.
        /// </summary>
        public static readonly string[] OldCommands = new string[] { CmdOldOk, CmdOldExe };
        public static readonly string[] NewCommands = new string[] { CmdNewOk, CmdNewExe, CmdInfo, CmdBeginTrans, CmdCommitTrans };
    }
}
