namespace Plugin.ScriptEngine
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using ScriptEngineInterface;
    using Microsoft.Win32;
    using Plugin.ScriptEngine.Interfaces;

	/// <summary>
	/// Holds the script base folder: its valid version directories, optional Pre and Post
	/// directories, and the lowest and highest versions.
	/// </summary>
	public class ScriptBase : Reportable
    {
		private DirectoryInfo m_targetPath;

        private List<VersionDirectory> m_versionDirs;

		private Version m_fromVersion = null;
		private VersionDirectory m_pre;
		private Version m_toVersion = null;
		private VersionDirectory m_post;

		private bool m_initialized = false;

        private Main mParent;

        /// <summary>
        /// Konstruerar ett scriptbasobjekt
        /// </summary>
        /// <param name="parent"></param>
        public ScriptBase(Main parent)
        {
            m_versionDirs = new List<VersionDirectory>();
            m_initialized = false;
            this.mParent = parent;
        }

        /// <summary>
        /// Initierar scriptbasens sökvägar och skriptobjekt.
        /// För pre och post-skript anropas <code>InitializePrePost</code>
        /// </summary>
        /// <param name="path">Sökvägen till scriptbasen.</param>
		public bool InitScriptBase(string path)
		{
			this.OnItemStarted();
		    // An invalid path leaves the earlier state in place and returns false.
		    if (ValidateScriptBase(path))
		    {
		        this.InitializeVersionDirectories(path);
                this.InitializePrePost();
				OnInfo("Skriptbas initierad, {0} skript i {1} versionsmappar funna.",GetNumberOfScripts(), VersionDirectories.Count);
				OnItemFinished();
                return true;
			}
            OnWarn("Mappen [{0}] är en ogiltig skriptbas.", path);
			OnItemFinished();
            return false;
		}

        /// <summary>
        /// Avgör huruvida skriptbasen är giltig.
        /// </summary>
        /// <param name="path">Sökvägen till skriptbasen</param>
        /// <returns>True om skriptbasen är giltig</returns>
        public static bool ValidateScriptBase(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Kollar som standard via registret och söker efter giltig Script_MSSQL-mapp.
        /// </summary>
        /// <returns>En sträng med standardplatsen för Script_MSSQL</returns>
        public static string TryLocateScriptBaseDir()
        {
            string result = string.Empty;
            string exe = Path.GetDirectoryName(Application.ExecutablePath);
            try
            {
                //1.Kolla i registret
                using (RegistryKey cydemexKey = Registry.CurrentUser.OpenSubKey(@"Software\Cydemex Lön AB\Cydemex PS", false))
                if (cydemexKey != null)
                {
                    result = Convert.ToString(cydemexKey.GetValue("Install"));
                    result = Path.Combine(result, "Script_MSSQL");
                    if (ValidateScriptBase(result))
                    {
                        return result;
                    }
                }

                //2.Kolla i env
                result = Environment.GetEnvironmentVariable("AGDAROOT") ?? string.Empty;
                result = Path.Combine(result, "CydemexPS\\Program");
                result = Path.Combine(result, "Script_MSSQL");
                if (ValidateScriptBase(result))
                {
                    return result;
                }

                //3.kolla användarmappen
                result = Directory.GetCurrentDirectory();
                result = Path.Combine(result, "Script_MSSQL");
                if (ValidateScriptBase(result))
                {
                    return result;
                }
            }
            catch
            {
                // When no candidate is found, the folder of the running executable is the
                // fallback.
                return exe;
            }
            return exe;
        }


		/// <summary>
		/// Initierar förbehandlings- och efterbehandlingsobjekt.
		/// </summary>
		public void InitializePrePost()
		{
			this.InitializePrePost(null);
		}

        /// <summary>
        /// The Pre and Post folders are null when they are absent. HasPre and HasPost report this,
        /// and m_targetPath must already be set.
        /// </summary>
        public void InitializePrePost(string RunFilter)
        {
            string pre = Path.Combine(this.m_targetPath.FullName, "Pre");
            string post = Path.Combine(this.m_targetPath.FullName, "Post");
            this.m_pre = null;
            this.m_post = null;

            if (Directory.Exists(pre))
            {
                OnInfo("Initierar förbehandling.");
                this.m_pre = new VersionDirectory(new DirectoryInfo(pre), this, VersionDirectoryType.Pre);
                this.m_pre.InitUpdateItems(RunFilter);
            }

            if (Directory.Exists(post))
            {
                OnInfo("Initierar efterbehandling.");
                this.m_post = new VersionDirectory(new DirectoryInfo(post), this, VersionDirectoryType.Post);
                this.m_post.InitUpdateItems(RunFilter);
            }
        }

        /// <summary>
        /// Initierar Versionsmapparna i skriptbasen.
        /// </summary>
        public void InitializeVersionDirectories(string path)
        {
            InitializeVersionDirectories(null, path);
        }
        
        /// <summary>
        /// Initierar versionsmapparna i skriptbasen.
        /// </summary>
		public void InitializeVersionDirectories(string RunFilter, string path)
		{
		    OnInfo("Initierar versionsmappar.");
            // The cached version range is cleared so it is worked out again from the new
            // directories.
            this.m_fromVersion = null;
            this.m_toVersion = null;
		    this.m_versionDirs = new List<VersionDirectory>();
			if (ValidateScriptBase(path))
            {
                this.m_targetPath = new DirectoryInfo(path);
			} else
			{
				// An invalid path leaves m_initialized unchanged.
				return;
			}
			// Progress is counted over the valid version folders, the ones that advance it.
			float count = this.BaseDir.GetDirectories().Count(d => VersionDirectory.IsValidVersionDirName(d.Name, VersionDirectoryType.Normal));
			float	counter = 0;
			// Sorted by name, so the folders keep the same order on every file system.
			foreach (DirectoryInfo current in BaseDir.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
			{
				if (VersionDirectory.IsValidVersionDirName(current.Name, VersionDirectoryType.Normal))
				{
					VersionDirectory d = new VersionDirectory(current, this);
					//Är scriptet inte tomt är/ven inte mappen tom.
					if (d.InitUpdateItems(RunFilter))
					{

						// Only directories whose InitUpdateItems returns true are kept.
						this.m_versionDirs.Add(d);
					}
					counter++;
					this.OnProgressUpdate(counter / count);
				} else
				{
					// Pre and Post are handled separately and are skipped here without a warning.
					if (!current.Name.Equals("Pre") && !current.Name.Equals("Post"))
					{
						this.OnWarn("Hoppar över mapp [{0}] i skriptbasen eftersom den är ogiltig.", current.Name);
					}
				}
			}
			this.m_initialized = true;
            this.OnInfo("Versionsmappar initierade.");
        }

	    /// <summary>
        /// Hämtar antalet Skriptfiler i scriptbasen.
        /// </summary>
        /// <returns>Antalet skript.</returns>
		public int GetNumberOfScripts()
		{
			int i = 0;

			foreach (VersionDirectory current in this.VersionDirectories)
			{
				i += current.UpdateItems.Count;
			}
			return i;
		}

        /// <summary>
        /// Hämtar antalet individuella Sql-satser i skriptbasen.
        /// </summary>
        /// <returns>Totalt antal Sql-satser i skriptbasen.</returns>
		public int GetNumberOfStatements()
		{
			int i = 0;

			foreach (VersionDirectory current in this.VersionDirectories)
			{
                foreach (UpdateScript uc in current.UpdateItems.OfType<UpdateScript>())
                {
                    i += uc.Statements.Count;
                }
			}
            return i;
		}

		public override string Name
		{
            get { return "Skriptbas"; }
		}

        public Main ParentScriptEngine
        {
            get
            {
                return mParent;
            }
        }

        public bool IsInitialized
        {
            get
            {
                return m_initialized;
            }
        }

		public DirectoryInfo BaseDir
		{
            get { return this.m_targetPath; }
		}

        public List<VersionDirectory> VersionDirectories
		{
            get { return this.m_versionDirs; }
		}

		public Version FromVersion
		{
			get
			{
				// The result is cached until the directories are initialized again.
				if (this.m_fromVersion == null && VersionDirectories.Count > 0)
				{
					Version lowest = this.VersionDirectories[0].FromVersion;
					foreach (VersionDirectory current in this.VersionDirectories)
					{
						if (current.FromVersion.CompareTo(lowest) < 0)
						{
							lowest = current.FromVersion;
						}
					}
					this.m_fromVersion = lowest;
				}
				return this.m_fromVersion;
			}
		}

		public Version ToVersion
		{
			get
			{
				if (this.m_toVersion == null && VersionDirectories.Count > 0)
				{
					Version highest = this.VersionDirectories[0].ToVersion;
					foreach (VersionDirectory current in this.VersionDirectories)
					{
						if (current.ToVersion.CompareTo(highest) > 0)
						{
							highest = current.ToVersion;
						}
					}
					this.m_toVersion = highest;
				}
				return this.m_toVersion;
			}
		}

        /// <summary>
        /// Förbehandlingsobjektet.
        /// </summary>
		public VersionDirectory Pre
		{
			get { return this.m_pre; }
            set { this.m_pre = value; }
		}

        /// <summary>
        /// Efterbehandlingsobjektet
        /// </summary>
		public VersionDirectory Post
		{
			get { return this.m_post; }
            set { this.m_post = value; }
		}

        /// <summary>
        /// Anger huruvida förbehandling kommer att göras för kommande uppskriptning.
        /// </summary>
        public bool HasPre
        {
            get { return this.m_pre != null; }
        }

        /// <summary>
        /// Anger huruvida efterbehandling kommer att göras.
        /// </summary>
        public bool HasPost
        {
            get { return this.m_post != null; }
        }
	}
}
