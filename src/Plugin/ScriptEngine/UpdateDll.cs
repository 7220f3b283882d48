/*
 * Wraps an update DLL as an update item. The constructor calls Initialize, which finds the first
 * public, non-abstract type in the assembly that implements ISqlExecutable and creates an instance
 * of it. Name, Version, Execute, the reporting events, Status and Progress all forward to that
 * instance. IsValidDll checks a file in three steps before it is used: a name pattern for the
 * directory type, then the script attribute, then a runnable class. A file with no runnable class
 * makes Initialize throw IOException, so construction fails for it.
 */
namespace Plugin.ScriptEngine
{
    using System;
    using System.IO;
    using ScriptEngineInterface;
    using System.Text.RegularExpressions;
    using System.Reflection;
    using Plugin.ScriptEngine.Interfaces;
    using ScriptEngineInterface.Scriptengine;

    public class UpdateDll : Reportable, IUpdateItem, IComparable, ISqlExecutable, IReportable
    {
        private FileInfo m_file;

        /// <summary>
        /// Set by Initialize or the Instance setter. Each forwarding member below falls back to a
        /// default while it is null.
        /// </summary>
        private ISqlExecutable m_instance;

        private VersionDirectory mParent;

        public ISqlExecutable Instance
        {
            get { return this.m_instance; }
            set { this.m_instance = value; }
        }
        
        public UpdateDll(FileInfo file)
        {
            this.m_file = file;
            Initialize();
        }

        private static bool IsScriptDll(FileInfo file)
        {
			try
			{
				// Files that cannot be loaded or inspected as assemblies are treated as lacking the
				// CydemexPSScriptDLL attribute.
				return Assembly.LoadFrom(file.FullName).IsDefined(typeof(CydemexPSScriptDLL), true);
			}
			catch
			{
				return false;
			}
        }

        /// <summary>
        /// Hämtar klasstypen som ska exekveras
        /// </summary>
        /// <param name="file">DLL:en som ska undersökas</param>
        /// <returns>Klasstypen som ska exekveras</returns>
        private static Type GetRunningClass(FileInfo file)
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(file.FullName);
                // Returns the first matching type in the order GetTypes yields them, so a DLL with
                // several such classes has only one of them run.
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsPublic && !type.IsAbstract)
                    {

                        // The interface is looked up by its full name with case ignored, not by
                        // type identity.
                        Type iSqlExec = type.GetInterface(typeof(ISqlExecutable).FullName, true);

                        if (iSqlExec != null)
                        {

                            return type;
                        }
                    }
                }
                return null;
            }
            
            catch(ReflectionTypeLoadException e)
            {
                // A type-load failure reaches the caller, while any other failure, such as a file
                // that is not an assembly, gives null.
                throw e;
                
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Example: in a Normal folder "Ver_560_1.dll" and "ver_560.DLL" pass the name check,
        /// "Pre_560.dll" passes only in a Pre folder, and any other directory type never passes.
        /// </summary>
        public static bool IsValidDll(FileInfo file, VersionDirectoryType type)
        {
            bool nameOk = false;
            if (type == VersionDirectoryType.Normal)
            {
                nameOk = Regex.Matches(file.Name, "^Ver_\\d+(_\\d+)?\\.dll$", RegexOptions.IgnoreCase).Count > 0;
            }
            else if (type == VersionDirectoryType.Pre)
            {
                nameOk = Regex.Matches(file.Name, "^Pre_\\d+(_\\d+)?\\.dll$", RegexOptions.IgnoreCase).Count > 0;
            }
            else if (type == VersionDirectoryType.Post)
            {
                nameOk = Regex.Matches(file.Name, "^Post_\\d+(_\\d+)?\\.dll$", RegexOptions.IgnoreCase).Count > 0;
            }
            else
            {
                nameOk = false;
            }

			// The assembly is loaded only when the name check passed.
			nameOk = nameOk && IsScriptDll(file);

            // Short-circuit evaluation means GetRunningClass runs only when both earlier checks
            // passed.
            return nameOk && GetRunningClass(file) != null;
        }

        public void Execute(IScriptEngine scriptEngine, ITransactedSqlExecuter sqlExecuter)
        {
            try
            {
                // With no instance, the call does nothing.
                if (m_instance != null)
                {
                    m_instance.Execute(scriptEngine, sqlExecuter);
                }
            }
            catch (Exception ex)
            {
                // The failure is reported through OnError with the item's name, then rethrown so
                // the caller still sees it.
                this.OnError("Fel vid exekvering av [{0}].", ex,this.Name);
                throw ex;
            }
        }

        public override string Name
        {
            get
            {
                if (m_instance != null)
                {
                    return m_instance.Name;
                }
                return string.Empty;
            }
        }

        public Version Version
        {
            get
            {
                if (m_instance != null)
                {
                    return m_instance.Version;
                }
                return null;
            }
        }

        public FileInfo File
        {
            get { return this.m_file; }
        }

        public bool IsCorrection
        {
            get
            {
                // Any fourth version part other than 0 marks a correction; a three-part version
                // has Revision -1, so it also counts.
                return Version.Revision != 0;
            }
        }

        public VersionDirectory ParentDirectory
        {
            get
            {
                return mParent;
            }
            set
            {
                this.mParent = value;
            }
        }

        /// <summary>
        /// Does nothing once an instance exists. Otherwise it finds the runnable class, reports an
        /// error and throws when there is none, and then creates the instance.
        /// </summary>
        public void Initialize()
        {
            if (m_instance == null)
            {
                Type type = GetRunningClass(m_file);
                if (type == null)
                {
                    OnError("Felaktigt uppdateringsobjekt i skriptbasen: [{0}] är ej giltigt. Uppskriptningen avbryts", null, m_file.Name);
                    throw new IOException("Felaktigt uppdateringsobjekt [" + m_file.FullName + "]");
                }
                Assembly assembly = Assembly.LoadFrom(File.FullName);

                // The type is fetched from the loaded assembly by name and created through
                // Activator, which needs a public parameterless constructor.
                this.m_instance = (ISqlExecutable)Activator.CreateInstance(assembly.GetType(type.ToString()));
            }
        }


        #region IComparable Members

        /// <summary>
        /// Compares by Version against another executable item or a bare Version; any other
        /// argument, null included, throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is ISqlExecutable)
            {
                return this.Version.CompareTo(((ISqlExecutable)obj).Version);
            }
            if (obj is Version)
            {
                return this.Version.CompareTo(obj as Version);
            }

            throw new ArgumentException("Fel objekttyper för jämförelse.");
        }

        #endregion

        #region IReportable Members

        /// <summary>
        /// Each accessor attaches a handler to the instance's event or detaches it, so the instance
        /// raises it. While no instance exists, the handler is dropped without being kept.
        /// </summary>
        public event ScriptEngineInterface.ReportableEventHandler ItemFinished
        {
            add { if (m_instance != null) m_instance.ItemFinished += value; }
            remove { if (m_instance != null) m_instance.ItemFinished -= value; }
        }

        public event ScriptEngineInterface.ReportableEventHandler ItemStarted
        {
            add { if (m_instance != null) m_instance.ItemStarted += value; }
            remove { if (m_instance != null) m_instance.ItemStarted -= value; }
        }

        public event ScriptEngineInterface.ReportableEventHandler Info
        {
            add { if (m_instance != null) m_instance.Info += value; }
            remove { if (m_instance != null)  m_instance.Info -= value; }
        }

        public event ScriptEngineInterface.ReportableEventHandler Error
        {
            add { if (m_instance != null) m_instance.Error += value; }
            remove { if (m_instance != null)  m_instance.Error -= value; }
        }

        public event ScriptEngineInterface.ReportableEventHandler Debug
        {
            add { if (m_instance != null) m_instance.Debug += value; }
            remove { if (m_instance != null)  m_instance.Debug -= value; }
        }

        public event ScriptEngineInterface.ReportableEventHandler ProgressUpdate
        {
            add { if (m_instance != null)  m_instance.ProgressUpdate += value; }
            remove { if (m_instance != null) m_instance.ProgressUpdate -= value; }
        }

        public event ScriptEngineInterface.ReportableEventHandler Warn
        {
            add { if (m_instance != null) m_instance.Warn += value; }
            remove { if (m_instance != null)  m_instance.Warn -= value; }
        }

        public ScriptEngineInterface.TaskStatus Status
        {
            // Without an instance, Status reads NotInitialized and Progress reads 0, and both
            // setters are ignored.
            get { if (m_instance != null) return m_instance.Status; return ScriptEngineInterface.TaskStatus.NotInitialized; }
            set { if (m_instance != null) m_instance.Status = value; }
        }

        public float Progress
        {
            get
            {
                if (m_instance != null)
                {
                    return m_instance.Progress;
                }
                return 0;
            }
            set
            {
                if (m_instance != null)
                    m_instance.Progress = value;
            }
        }

        #endregion
    }
}
