using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ScriptEngineInterface;
using Plugin.ScriptEngine.Utilities;
using System.Data.SqlClient;

namespace Plugin.ScriptEngine
{
    /// <summary>
    /// Represents one SQL-statement.
    /// </summary>
    public class SqlStatement : Reportable
    {
        private UpdateScript m_Parent;
        private bool m_IgnoreErrors;
        private bool m_RunExe;
        private string m_OriginalText;
        private string m_PreparedText;
        private string m_ExeName;
        private int m_EndLine = -1;
        private int m_StartLine = -1;

        /// <summary>
        /// Parsing runs in the constructor, so PreparedText already holds the trimmed, marker-free
        /// and, when errors are ignored, XACT_ABORT-wrapped SQL once construction returns.
        /// </summary>
        public SqlStatement(string stmt, UpdateScript script)
        {
            m_OriginalText = m_PreparedText = stmt;
            m_Parent = script;
            ParseStatement();
        }

        /// <summary>
        /// Identifierar om det finns speciellt commando för ignorering av fel.
        /// </summary>
        private void CheckForIgnore()
        {
            // The search uses a comment-free copy, so a *OK* inside a block comment or a dash
            // comment does not switch on error ignoring.
            string temp = GetWithoutComments();

            // The *OK* search is case-sensitive, but the replace below ignores case; both match
            // the literal *OK* text.
            if (Regex.Matches(temp, @"\*OK\*").Count > 0)
            {
                m_IgnoreErrors = true;
                // Remove it from statement or it will raise an sql exception.
                m_PreparedText = Regex.Replace(this.PreparedText, @"\*OK\*", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant).Trim();
            }

            // Old ok command
            if (Regex.Matches(this.PreparedText, "--OK").Count > 0)
            {
                m_IgnoreErrors = true;
                m_PreparedText = Regex.Replace(this.PreparedText, "--OK", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant).Trim();
            }
        }

        /// <summary>
        /// Identifierar om det finns speciellt commando för exekvering av executable.
        /// </summary>
        private void CheckForRunExecutableCommand()
        {
            // Only the *EXE* form is searched with comments removed; --EXE is searched in the
            // prepared text because the marker is a comment.
            string temp = GetWithoutComments();

            // Cydemex exe
            Match m = Regex.Match(temp, @"\*EXE\*.*");
            if (m.Success)
            {
                m_RunExe = true;
                // Everything after *EXE* up to the end of the line, trimmed, becomes the
                // executable name; "*EXE* tool.exe" gives "tool.exe".
                m_ExeName = m.ToString().Substring("*EXE*".Length).Trim();
            }

            m = Regex.Match(this.PreparedText, "--EXE.*");
            if (m.Success)
            {
                m_RunExe = true;
                // The --EXE form is not trimmed here; GetExeName trims it when the path is built.
                m_ExeName = m.ToString().Substring("--EXE".Length);
            }
        }

        private bool Shell(string exe, string args)
        {
            Process process = new Process();
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.FileName = exe;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.Arguments = args;

            if (!process.Start())
                throw new System.Exception("Kunde inte köra fil [" + exe + "]");

            return true;
        }

        /// <summary>
        /// Förbereder sql-frågan:
        /// 1. Blanktecken och semikolon före/efter tas bort.
        /// 2. Speciella cydemex-kommandon identifieras.
        /// 3. Om fel ska ignoreras omges frågan av SET XACT_ABORT OFF/ON.
        /// </summary>
        private void ParseStatement()
        {
            // Trimming comes first so that the marker checks and the line wrapping below work on
            // the text without outer whitespace and semicolons.
            RemoveTrailersBlanks();
            CheckForIgnore();
            CheckForRunExecutableCommand();

            StringBuilder sb = new StringBuilder();
            // Error ignoring is a switch for one statement: XACT_ABORT is turned off before it and
            // back on after it.
            if (m_IgnoreErrors)
                sb.AppendLine("SET XACT_ABORT OFF");
            sb.AppendLine(m_PreparedText);
            if (m_IgnoreErrors)
                sb.AppendLine("SET XACT_ABORT ON");

            m_PreparedText = sb.ToString();
        }


        /// <summary>
        /// 336:
        /// /*[\d\D]*?\*/: All comments in multiple rows containing *, IE: /* 
        /// --.*[\n\r]:    All comments beginning with '--'
        /// </summary>
        /// <returns></returns>
        private string GetWithoutComments()
        {
            string regexp = string.Format(@"/\*[\d\D]*?\*/|--.*([\n\r]|$)");
            return Regex.Replace(this.PreparedText, regexp, string.Empty, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant).Trim();
        }


        /// <summary>
        /// Plockar bort alla blanktecken i början och slutet av aktuell sql-fråga.
        /// </summary>
        private void RemoveTrailersBlanks()
        {
            // Whitespace, then semicolons, then whitespace again, so " SELECT 1; " ends as "SELECT
            // 1".
            m_PreparedText = PreparedText.Trim();
            m_PreparedText = PreparedText.Trim(';');
            m_PreparedText = PreparedText.Trim();
        }

        private String GetExeName()
        {
            // The executable is looked up two directory levels above the script's own folder.
            var path = Path.GetDirectoryName(ParentScript.File.FullName) + "\\..\\..";
            return Path.Combine(path.Trim(), m_ExeName.Trim());
        }




        /// <summary>
        /// A lone SET XACT_ABORT OFF statement starts an error-ignoring run for the rest of the
        /// script, and SET XACT_ABORT ON ends it. The state lives on the parent script, so it
        /// carries across statements.
        /// </summary>
        private void SetIgnoreState()
        {
            if (IsIgnoreErrorStart)
                ParentScript.IgnoreErrorState = true;
            if (IsIgnoreErrorEnd)
                ParentScript.IgnoreErrorState = false;
        }
        #region Public

        /// <summary>
        /// Is this statement a start of a ignore all errors commands sequence.
        /// </summary>
        public bool IsIgnoreErrorStart { get { return this.PreparedText.Trim().Equals("SET XACT_ABORT OFF", StringComparison.CurrentCultureIgnoreCase); } }

        /// <summary>
        /// Is this statement a end of a ignore all errors commands sequence.
        /// </summary>
        public bool IsIgnoreErrorEnd { get { return this.PreparedText.Trim().Equals("SET XACT_ABORT ON", StringComparison.CurrentCultureIgnoreCase); } }

        /// <summary>
        /// Utför statementet med hjälp av angiven MinSql-instans.
        /// </summary>
        public void Execute(ITransactedSqlExecuter sqlExecuter)
        {
            OnItemStarted();

            Guid g = Guid.NewGuid();
            // The first 32 characters of the GUID string keep the savepoint name within SQL Server's
            // limit of 32 characters.
            string guid = g.ToString().Substring(0, 32);

            try
            {
                // Statements with an exe marker are only logged and never run, and so they send no
                // progress or finished event.
                if (RunExe)
                {
                    OnDebug("Statement {0} försöker köra filen [{1}], föråldrat kommando, ignoreras.", Name, GetExeName());
                }
                else if (PreparedText.Trim().Length > 0)
                {
                    // The ignore state is updated before the savepoint check, so the SET
                    // XACT_ABORT OFF statement is itself run under a savepoint.
                    SetIgnoreState();
                    if (IgnoreErrors || ParentScript.IgnoreErrorState)
                    {
                        OnDebug("{0}, skapar återställningspunkt [{1}].", Name, guid);
                        // A savepoint is set only when errors may be ignored, so a failure can be
                        // rolled back to it without ending the outer transaction.
                        sqlExecuter.SaveTransaction(guid);
                    }

                    sqlExecuter.ExecSQL(PreparedText, 0);

                    OnProgressUpdate(1f);
                    OnItemFinished();
                }
            }
            catch (SqlException e)
            {
                if (IgnoreErrors || ParentScript.IgnoreErrorState)
                {
                    // A rollback to a savepoint needs an open transaction; if the error has
                    // already ended it, the error is passed on.
                    if (Utils.GetTranCount(sqlExecuter.SqlConnection, sqlExecuter.SqlTransaction) > 0)
                    {
                        OnDebug("{0}, återställer återställningspunkt [{1}].", Name, guid);
                        sqlExecuter.RollbackTransaction(guid);
                    }
                    else
                    {
                        OnError("Ingen transaktion att rulla tillbaka vid återställningsförsök.");
                        throw e;
                    }
                    OnWarn("Fel ignorerat av {0}", e, Name);
                }
                else
                {
                    OnError("Fel i statment [{0}] för sql frågan{1}--SQL START:{1}{2}{1}--SQL SLUT.", e, Name, Environment.NewLine, PreparedText);
                    throw e;
                }
            }
        }

        public override string Name
        {
            get
            {
                return string.Format("{0} ({1}-{2})", ParentScript.File.Name, StartLine, EndLine);
            }
        }

        public override string ToString()
        {
            string temp = string.Empty;

            if (!IsNonQuery)
                temp += "Statement är en fråga. ";

            if (IsIgnoreErrorStart)
                temp += "Start: Ignorerara fel. ";

            if (IgnoreErrors)
                temp += "Ignorerar fel. ";

            if (IsIgnoreErrorEnd)
                temp += "Slut: Ignorerara fel. ";

            if (RunExe)
                temp += "Kör exe fil. ";

            return temp.Trim();
        }

        public int StartLine
        {
            get
            {
                // Computed once and cached; -1 marks "not yet computed". The count is 1-based:
                // text with two newlines before the statement gives line 3.
                if (m_StartLine < 0)
                {
                    string txt = ParentScript.Text;
                    // Uses the first place the original text appears in the script, so a statement
                    // repeated word for word gets the line of its first copy.
                    int pos = txt.IndexOf(OriginalText);
                    txt = txt.Substring(0, pos);
                    m_StartLine = Regex.Matches(txt, Environment.NewLine).Count + 1;
                }
                return m_StartLine;
            }
        }

        public int EndLine
        {
            get
            {
                if (m_EndLine < 0)
                    m_EndLine = StartLine + Regex.Matches(OriginalText, Environment.NewLine).Count;
                return m_EndLine;
            }
        }

        /// <summary>
        /// Sql-skriptet som detta commandanrop ingår i.
        /// </summary>
        public UpdateScript ParentScript
        {
            get { return m_Parent; }
        }

        /// <summary>
        /// Kör exe-filen som finns specificerad i denna sql fråga
        /// </summary>
        public bool RunExe
        {
            get
            {
                return m_RunExe;
            }
            set
            {
                m_RunExe = value;
            }
        }

        /// <summary>
        /// Ignorera fel i nedkommande commando. Commandot exekveras i statementet.
        /// </summary>
        public bool IgnoreErrors { get { return m_IgnoreErrors; } }

        /// <summary>
        /// Indikerar om SQL-kommandot är en icke frågande instruktion mot databasen, ex INSERT.
        /// </summary>
        public bool IsNonQuery { get { return !GetWithoutComments().Trim().StartsWith("SELECT", StringComparison.InvariantCultureIgnoreCase); } }


        /// <summary>
        /// Den sql som skickas till sql-servern.
        /// </summary>
        public string PreparedText { get { return m_PreparedText; } }

        /// <summary>
        /// Ursprunglig text som definerats i skript.
        /// </summary>
        public string OriginalText { get { return m_OriginalText; } }

        #endregion
    }
}
