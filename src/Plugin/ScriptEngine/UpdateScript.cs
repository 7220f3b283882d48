/*
 * Loads one versioned SQL script file, splits its text into statements and runs them in order
 * against a shared transacted executer. Initialize must run after ParentDirectory is set, because
 * the version is derived from the file name together with the directory's type and name; it then
 * parses the statements, which reads and caches the file text. During Execute each statement may
 * set or clear IgnoreErrorState on this script, so an ignore-errors block spans several
 * statements. CompareTo orders scripts by the derived Version.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using ScriptEngineInterface;
using Plugin.ScriptEngine.Interfaces;

namespace Plugin.ScriptEngine
{
    /// <summary>
    /// ScriptType starts as Unknown and is resolved on first read through AnalyseType.
    /// </summary>
    public enum UpdateScriptType
    {
        Cydemex,
        TSQL,
        Unknown
    }

    public class UpdateScript : Reportable, IUpdateItem
    {
        #region Private


        private FileInfo m_File;
        private VersionDirectory m_ParentDirectory;
        private List<SqlStatement> m_Statements;
        private Version m_Version;
        private UpdateScriptType m_UpdateScriptType;
        /// <summary>
        /// File contents, read and cached by Text on first access.
        /// </summary>
        private string m_Text;
        /// <summary>
        /// Set and cleared by statements that open or close an ignore-errors block, and read by the
        /// statements that follow in the same run.
        /// </summary>
        private bool m_IgnoreErrorState;
        #endregion

        public UpdateScript(FileInfo fi, VersionDirectory parent)
        {
            m_UpdateScriptType = UpdateScriptType.Unknown;
            m_File = fi;
            // This empty version stays for files whose name does not match the directory's
            // pattern, because DetermineVersion returns early for them.
            m_Version = new Version();
            this.m_Statements = new List<SqlStatement>();
            m_ParentDirectory = parent;
        }

        public void Initialize()
        {
            DetermineVersion();
            ParseStatements();
        }

        /// <summary>
        /// Initierar scriptförändringsnummer från filnamn.
        /// </summary>
        private void DetermineVersion()
        {
            // Invalid names keep the default version; this guard also ensures that col[0] below is
            // the first number after the prefix.
            if (!IsValidScript(m_File, ParentDirectory.DirType))
                return;

            string p = @"(\d+)";
            MatchCollection col = Regex.Matches(m_File.Name, p, RegexOptions.IgnoreCase);

            int build = 0, revision = 0;

            if (col.Count > 0)
                build = int.Parse(col[0].Value);
            if (col.Count > 1)
                revision = int.Parse(col[1].Value);

            switch (ParentDirectory.DirType)
            {
                case VersionDirectoryType.Normal:
                    this.m_Version = new Version(ParentDirectory.Dir.Name + "." + build.ToString() + "." + revision.ToString());
                    break;
                case VersionDirectoryType.Pre:
                    // Pre scripts sort below every normal version, e.g. "Pre_4.sql" becomes
                    // 0.0.4.0.
                    this.m_Version = new Version("0.0." + build.ToString() + "." + revision.ToString());
                    break;
                case VersionDirectoryType.Post:
                    // Post scripts get the largest major and minor parts, so they sort after every
                    // normal version.
                    this.m_Version = new Version(int.MaxValue, int.MaxValue, build, revision);
                    break;
                default:
                    break;
            }
        }

        public static bool IsValidScript(FileInfo file, VersionDirectoryType type)
        {
            switch (type)
            {
                case VersionDirectoryType.Normal:
                    // Accepts the prefix, a number, an optional underscore with a second number
                    // and ".sql", case-insensitively: "ver_3.SQL" and "Ver_3_1.sql" pass,
                    // "Ver_3a.sql" fails.
                    return (Regex.Matches(file.Name, @"^Ver_\d+(_\d+)?\.sql$", RegexOptions.IgnoreCase).Count > 0);
                case VersionDirectoryType.Pre:
                    return (Regex.Matches(file.Name, @"^Pre_\d+(_\d+)?\.sql$", RegexOptions.IgnoreCase).Count > 0);
                case VersionDirectoryType.Post:
                    return (Regex.Matches(file.Name, @"^Post_\d+(_\d+)?\.sql$", RegexOptions.IgnoreCase).Count > 0);
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Analyserar innehållet i skriptet och avgör vilken skripttyp som används.
        /// </summary>
        public void AnalyseType()
        {
            // Kontrollera gamla ok och exe. Ingen ändring i typ pga detta!
            bool hasGotOldCommands = false;
            foreach (SqlStatement temp in this.Statements)
            {
                // Statements have already stripped the old markers from their text and keep them
                // only as flags, so the flags are checked here apart from the text search below.
                if (temp.IgnoreErrors || temp.RunExe)
                {
                    hasGotOldCommands = true;
                    break;
                }
            }

            StringBuilder sb = new StringBuilder();
            // Builds an alternation such as "(a)|(b)" from the old command strings, escaping '*'
            // so it matches literally; the trailing '|' is removed afterwards.
            foreach (string cmd in CydemexSpecialStrings.OldCommands)
            {
                sb.Append("(");
                sb.Append(cmd.Replace("*", @"\*"));
                sb.Append(")");
                sb.Append("|");
            }

            string pattern = sb.Remove(sb.Length - 1, 1).ToString();

            // A match in the raw text or any flagged statement marks the script with the
            // old-command type; otherwise it is plain TSQL.
            if (Regex.Matches(this.Text, pattern).Count > 0 || hasGotOldCommands)
                m_UpdateScriptType = UpdateScriptType.Cydemex;
            else
                m_UpdateScriptType = UpdateScriptType.TSQL;
        }

        public void Execute(IScriptEngine scriptEngine, ITransactedSqlExecuter sqlExecuter)
        {
            OnItemStarted();

            try
            {
                OnInfo(string.Empty);
                // Progress is reported before each statement as done/total, e.g. 4 statements
                // report 0, 0.25, 0.5 and 0.75; completion comes through OnItemFinished.
                float stmtsTotal = this.Statements.Count;
                float current = 0;
                foreach (SqlStatement stmt in this.Statements)
                {
                    // Cancellation is checked before each statement, so a running statement always
                    // completes; a script without a directory skips the check.
                    if (ParentDirectory != null && ParentDirectory.ParentScriptBase.ParentScriptEngine.CancelExecution)
                        break;

                    OnProgressUpdate(current / stmtsTotal);
                    current++;

                    // All statements share this executer and its transaction; a SqlException that
                    // the statement does not ignore reaches the catch below, is logged and stops
                    // the remaining statements.
                    stmt.Execute(sqlExecuter);
                }

                OnItemFinished();
            }
            catch (Exception e)
            {
                OnError("Fel vid exekvering av [{0}].", e, Name);
                throw e;
            }
        }

        public void ParseStatements()
        {
            string pattern = string.Empty;
            foreach (string s in CydemexSpecialStrings.StatementDelimiters)
            {
                // Each delimiter gives two alternatives: the delimiter followed directly by CR/LF
                // characters, or by whitespace and then a line break. Spaces in the pattern are
                // ignored under IgnorePatternWhitespace, and the trailing '|' is removed next.
                pattern += s + "[\\x0D\\x0A]+ |" + s + "\\s+[\r\n] |";
            }

            pattern = pattern.Remove(pattern.Length - 1, 1);
            string[] stmts = Regex.Split(this.Text, pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            foreach (string s in stmts)
            {
                // Blank pieces, e.g. between two consecutive delimiters, are dropped; each
                // statement keeps trimmed text, which StartLine later searches for in Text.
                if (!string.IsNullOrEmpty(s.Trim()))
                    this.Statements.Add(new SqlStatement(s.Trim(), this));
            }
        }


        #region Properties

        public List<SqlStatement> Statements
        {
            get { return m_Statements; }
        }

        public VersionDirectory Parent
        {
            get { return m_ParentDirectory; }
        }

        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(m_Text))
                {
                    try
                    {
                        // Laddar med ANSI / cp1252.
                        m_Text = System.IO.File.ReadAllText(m_File.FullName, Encoding.GetEncoding(1252));
                    }
                    catch (Exception e)
                    {
                        OnError("Kunde inte läsa in skript.", e);
                        m_Text = string.Empty;
                        throw e;
                    }
                }

                return m_Text;
            }
        }

        /// <summary>
        /// Indikerar ifall uppdateringsskriptet är en korrigering, alltså har en delversion skild från 0.
        /// </summary>
        public bool IsCorrection
        {
            // Revision is the second number in the file name, so "Ver_15_2.sql" is a correction
            // and "Ver_15.sql" is not.
            get { return (Version.Revision != 0); }
        }

        /// <summary>
        /// Indikerar typ av skript.
        /// </summary>
        public UpdateScriptType ScriptType
        {
            get
            {
                // Classification happens on first read only and inspects Statements, so
                // ParseStatements should have run before.
                if (m_UpdateScriptType == UpdateScriptType.Unknown)
                    AnalyseType();

                return m_UpdateScriptType;
            }
        }

        /// <summary>
        /// Versionen som detta objekt avser att öka aktuell version med. Villkor: Alla scriptfiler i samma versionskatalog får ha samma versionsnummer.
        /// </summary>
        public Version Version
        {
            get { return m_Version; }
        }

        public FileInfo File
        {
            get { return m_File; }
        }

        public VersionDirectory ParentDirectory
        {
            get { return m_ParentDirectory; }
            // The directory assigns itself here before calling Initialize.
            set { m_ParentDirectory = value; }
        }

        public override string Name
        {
            get
            {
                if (File != null)
                    return File.Name;
                else
                    return string.Empty;
            }
        }

        internal bool IgnoreErrorState
        {
            get { return m_IgnoreErrorState; }
            set { m_IgnoreErrorState = value; }
        }

        #endregion

        #region IComparable Members

        public int CompareTo(object obj)
        {
            // Compares by version against another executable or a bare Version; any other
            // argument, including null, throws.
            if (obj is ISqlExecutable)
                return this.Version.CompareTo((obj as ISqlExecutable).Version);
            else if (obj is Version)
                return this.Version.CompareTo((Version)obj);
            throw new ArgumentException("Fel objekttyper för jämförelse.");
        }

        #endregion
    }
}
