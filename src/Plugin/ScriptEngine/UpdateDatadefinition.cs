/*
 * Represents one data-definition package file in a script-base version directory as an update
 * item. After construction, Initialize derives the item's Version from the file name and the
 * directory. Execute reads the whole file into memory and hands it to DatadefinitionExport's
 * ImportPackage through the caller's SQL executer. Text and ScriptType read and classify the file
 * lazily and cache the result, and items compare by Version.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using ScriptEngineInterface;
namespace Plugin.ScriptEngine
{
    public class UpdateDatadefinition : Reportable, Interfaces.IUpdateItem
    {
        private FileInfo _file;
        private VersionDirectory _parent;
        private List<SqlStatement> _statements;
        private Version _version;
        private UpdateScriptType _type;
        private string _cachedscriptsource;
        private bool _ignoreErrors;
        /// <summary>
        /// Set to the same file as _file in the constructor; Execute reads the package from this
        /// one.
        /// </summary>
        private FileInfo importFile;

        private FileInfo ImportFile
        {
            get { return importFile; }
            set { importFile = value; }
        }

        /// <summary>
        /// Version starts as 0.0 and ScriptType as Unknown until Initialize and ScriptType fill
        /// them in.
        /// </summary>
        public UpdateDatadefinition(FileInfo fi, VersionDirectory parent)
        {
            _type = UpdateScriptType.Unknown;
            _file = fi;
            _version = new Version();
            _statements = new List<SqlStatement>();
            _parent = parent;
            ImportFile = fi;
        }
        /// <summary>
        /// Must be called after construction and before Version is used; without it, Version stays
        /// 0.0.
        /// </summary>
        public void Initialize()
        {
            FillValues();
        }

        private void FillValues()
        {
            if (IsValidDDPackage(_file, ParentDirectory.DirType))
            {
                // Takes every run of digits in the file name. The first run becomes build and the
                // second becomes revision, and any later runs are ignored. For "ver_12_3_x.ddpackage"
                // that gives 12 and 3.
                string searchExpression = @"(\d+)";
                MatchCollection matches = Regex.Matches(_file.Name, searchExpression, RegexOptions.IgnoreCase);
                int build = 0;
                int revision = 0;

                if (matches.Count > 0)
                {
                    build = Int32.Parse(matches[0].Value);
                }
                if (matches.Count > 1)
                {
                    revision = Int32.Parse(matches[1].Value);
                }

                if(ParentDirectory.DirType == VersionDirectoryType.Normal )
                {
                    // Normal directories prefix the directory name: a directory named 2010.1 with
                    // the file ver_12_3_x.ddpackage gives 2010.1.12.3.
                    _version = new Version( Parent.Dir.Name + "." + build.ToString() + "." + revision.ToString());      
                }
                else if(ParentDirectory.DirType ==  VersionDirectoryType.Pre)
                {
                    // Pre items get major and minor 0, so they compare below any normal version.
                    _version = new Version( "0.0." + build.ToString() + "." + revision.ToString());      
                }
                else if(ParentDirectory.DirType == VersionDirectoryType.Post)
                {
                    // Post items get int.MaxValue for major and minor, so they compare above any
                    // normal version.
                    _version = new Version( int.MaxValue, int.MaxValue, build, revision);      
                }
            }
        }


        /// <summary>
        /// Only Normal directories accept packages. The name must start with ver_, then digits and
        /// an underscore, and end in .ddpackage, ignoring case. For example, Ver_12_x.ddpackage
        /// passes, ver_12.ddpackage fails because no underscore follows the digits, and any package
        /// in a Pre or Post directory fails.
        /// </summary>
        public static bool IsValidDDPackage(FileInfo file, VersionDirectoryType type)
        {
            bool isValid = false;
            if (type == VersionDirectoryType.Normal)
                isValid = Regex.Matches(file.Name, @"^ver_[0-9]+_.*\.ddpackage$", RegexOptions.IgnoreCase).Count > 0;

            return isValid;
        }

        /// <summary>
        /// A script is classed as Cydemex if any statement ignores errors or runs an exe, or if
        /// the text contains an old command. Otherwise it is TSQL.
        /// </summary>
        public void AnalyseType()
        {
            bool isCydemex = false;
            foreach (SqlStatement statement in Statements)
            {
                if (statement.IgnoreErrors || statement.RunExe)
                {
                    isCydemex = true;
                    break;
                }
            }

            // Builds the pattern (\*OK\*)|(\*EXE\*) from OldCommands by escaping the stars, then
            // drops the trailing |.
            StringBuilder sB = new StringBuilder();
            foreach (string s in CydemexSpecialStrings.OldCommands)
            {
                sB.Append("(");
                sB.Append(s.Replace("*", @"\*"));
                sB.Append(")");
                sB.Append("|");
            }
            string searchFor = sB.Remove(sB.Length - 1, 1).ToString();
            
            // Text reads the file on first use, so this line can throw if the file cannot be read.
            if (Regex.Matches(Text, searchFor).Count > 0 || isCydemex)
            {
                _type = UpdateScriptType.Cydemex;
            }
            else
            {
                _type = UpdateScriptType.TSQL;
            }
        }



        /// <summary>
        /// Executes the update item against the database.
        /// </summary>
        /// <param name="scriptEngine">The ScriptEngine instance the method is called from.</param>
        /// <param name="sqlExecuter">The database connection to execute the script on.</param>
        public void Execute(IScriptEngine scriptEngine, ITransactedSqlExecuter sqlExecuter)
        {
            OnItemStarted();
            try
            {
                OnInfo(string.Empty);
                // The executer is passed on as ISqlExecuter; the as cast gives null if it does not
                // implement that interface.
                DatadefinitionExport.DataDefinitionFunctions functions = new DatadefinitionExport.DataDefinitionFunctions( (sqlExecuter as ISqlExecuter) );
                using (FileStream tmpReadStream = new FileStream(ImportFile.FullName, FileMode.Open, FileAccess.Read))
                {
                    // The whole package is read into a buffer sized from the stream length before
                    // import starts.
                    byte[] buffer = new Byte[tmpReadStream.Length];
                    tmpReadStream.Read(buffer, 0, (int)tmpReadStream.Length);
                    MemoryStream memStream = new System.IO.MemoryStream(buffer);
                    functions.ImportPackage(memStream, true, true);
                }
                OnItemFinished();
            }
            catch (Exception e)
            {
                // Logs with the item name and rethrows so the engine sees the failure;
                // OnItemFinished is not raised in this case.
                OnError("Fel vid exekvering av [{0}].",e, this.Name);
                throw e;
            }

        }


        public List<SqlStatement> Statements
        {
            get { return _statements; }
        }

        public VersionDirectory Parent
        {
            get { return _parent; }
        }

        public string Text
        {
            get
            {
                // Cached after the first read. An empty file is read again on each access, because
                // an empty string counts as not cached.
                if (string.IsNullOrEmpty(_cachedscriptsource))
                {
                    try
                    {
                        // Decoded with the Windows code page 1252.
                        _cachedscriptsource = System.IO.File.ReadAllText(this._file.FullName, Encoding.GetEncoding(1252));
                    }
                    catch (Exception e)
                    {
                        OnError("Kunde inte läsa in skript.", e);
                        _cachedscriptsource = string.Empty;
                        throw e;
                    }
                }
                return _cachedscriptsource;
            }
        }

        public bool IsCorrection
        {
            // Any nonzero revision marks a correction: 2010.1.12.3 is one, 2010.1.12.0 is not.
            get { return this.Version.Revision != 0; }
        }

        public UpdateScriptType ScriptType
        {
            get
            {
                // Analysed once on first access, then kept in _type.
                if (_type == UpdateScriptType.Unknown)
                    AnalyseType();

                return _type;
            }
        }

        public Version Version
        {
            get { return _version; }
        }

        /// <summary>
        /// fullname på scriptet
        /// </summary>
        public FileInfo File
        {
            get { return _file; }
        }

        public VersionDirectory ParentDirectory
        {
            get { return _parent; }
            set { _parent = value; }
        }

        public override string Name
        {
            get
            {
                string scriptName = this.File.Name;                
                // Strips the version prefix and the extension: Ver_12_3_Tables.ddpackage becomes
                // Tables.
                scriptName = Regex.Replace(scriptName, "^Ver(_\\d+)+_", string.Empty, RegexOptions.IgnoreCase);
                scriptName = Regex.Replace(scriptName, @"\.ddpackage$", string.Empty, RegexOptions.IgnoreCase);
                
                if (File != null)
                {
                    return scriptName;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Always maps filename from .ddpackage to .ddp when returning
        /// </summary>
        public string FileName
        {
            get 
            {
                // Removes "_" plus Name, then swaps the ten-character .ddpackage extension for
                // .ddp: Ver_12_3_Tables.ddpackage becomes Ver_12_3.ddp.
                string shortName = File.Name.Replace("_" + Name, @"");
                return shortName.Remove(shortName.Length - ".ddpackage".Length) + ".ddp";
            }
        }


        internal bool IgnoreErrorState
        {
            get { return _ignoreErrors; }
            set { _ignoreErrors = value; }
        }
        #region IComparable Members

        /// <summary>
        /// Compares against another executable or a bare Version by Version alone; any other
        /// argument throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is ISqlExecutable)
            {
                return Version.CompareTo((obj as ISqlExecutable).Version);
            }
            else if (obj is Version)
            {
                return Version.CompareTo(obj as Version);
            }

            throw new ArgumentException("Fel objekttyper för jämförelse.");
        }

        #endregion
    }
}
