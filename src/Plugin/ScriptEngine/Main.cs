/*
 * Runs a staged upgrade of a SQL Server database from a directory of update scripts. It reads the
 * released versions from an XML version file and the installed versions from the database.
 * CompareVersions rebuilds VersionMappings, the list of gaps between the two. Execute then works
 * on one open connection through backup, prerequisite checks, pre-processing, sync points, update
 * items, a version and checksum update, and post-processing. Each step that can commit takes the
 * transaction by ref and hands back its replacement. Lazily filled caches hold the server major
 * version, both version lists, the permission elevator and the sync manager, and Execute resets
 * some of them before each run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Cydemex.CydemexPS.Security;
using Cydemex.Script.Common;
using Plugin.ScriptEngine.Synchronisation;
using Plugin.ScriptEngine.Utilities;
using PluginInterface;
using ScriptEngineInterface;
using TaskStatus=ScriptEngineInterface.TaskStatus;
using Plugin.ScriptEngine;
using Plugin.ScriptEngine.Interfaces;
using SqlConnection=System.Data.SqlClient.SqlConnection;
using SqlConnectionStringBuilder=System.Data.SqlClient.SqlConnectionStringBuilder;
using SqlInfoMessageEventArgs=System.Data.SqlClient.SqlInfoMessageEventArgs;
using SqlInfoMessageEventHandler=System.Data.SqlClient.SqlInfoMessageEventHandler;
using SqlParameter=System.Data.SqlClient.SqlParameter;
using SqlTransaction=System.Data.SqlClient.SqlTransaction;


namespace Plugin.ScriptEngine
{
	/// <summary>
	/// Main plugin and script engine. Progress and errors go out through the Reportable On*
	/// methods, and each event subscription is also forwarded to the validator.
	/// </summary>
	public class Main:Reportable,IPlugin,IScriptEngine
	{
		/// <summary>
		/// XML shape of PostScriptingDefinition.xml in a version directory;
		/// GetPostScriptingFilesForVersion joins its Version attributes against script file names.
		/// </summary>
		[Serializable]
		public class PostScriptingDefinition
		{
			public List<Script> Scripts;

			public PostScriptingDefinition()
			{
				Scripts = new List<Script>();
			}
		}

		/// <summary>
		/// One listed script. Its Version attribute must equal the string GetVersionString extracts
		/// from a Ver_ file name for that file to be picked up.
		/// </summary>
		[Serializable]
		public class Script
		{
			private string _Version;

			public Script() { }

			public Script(String version)
			{
				Version = version;
			}

			[XmlAttributeAttribute()]
			public string Version
			{
				get { return _Version; }
				set { _Version = value; }
			}
		}

		/// <summary>
		/// Two statements that each add a nullable datetime column to BA_AGDAPS only when
		/// INFORMATION_SCHEMA does not list it yet, so UpgradeSqlServer can repeat them on every
		/// call. POST_TO_RUN is written by SetPostScriptFlag and read by
		/// ShouldExecutePostScriptsAgain.
		/// </summary>
		private static readonly string[] _InitializeStrings = new string[]{
			  string.Format(
				  "IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'BA_AGDAPS' AND COLUMN_NAME = '{0}')" +
				  "\r\n\t\t\t\tbegin" +
				  "\r\n\t\t\t\t\tALTER TABLE ALWAR.BA_AGDAPS ADD\t{0} datetime NULL" +
				  "\r\n\t\t\t\tend" +
				  "\r\n\t\t\t\t",
				  "POST_TO_RUN"
				  ),
			 string.Format(
				  "IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'BA_AGDAPS' AND COLUMN_NAME = '{0}')" +
				  "\r\n\t\t\t\tbegin" +
				  "\r\n\t\t\t\t\tALTER TABLE ALWAR.BA_AGDAPS ADD\t{0} datetime NULL" +
				  "\r\n\t\t\t\tend" +
				  "\r\n\t\t\t\t",
				  "POST_POST_RUNNING"
				  )
		};

		/// <summary>
		/// Set from outside while a run is in progress; the step methods check it between steps and
		/// mappings, and FinishTransaction rolls back instead of committing while it is true.
		/// </summary>
		private bool mCancelExecution;
		private bool mIsRunning;
		private IPluginHost mHost;
		private ReportGenerator mReport;
		private ScriptBase mScriptBase;
		private ScriptEngineSettings mSettings;
		private SyncManager mSyncmanager;
		private PrerequisitiesValidator mValidator;
		private PermissionElevator mPermissionElevator;
		private List<VersionMapping> mVersionMappings;
		private List<VersionItem> mDBVersions;
		private List<VersionItem> mCydemexVersions;
		/// <summary>
		/// Int32.MinValue means the server has not been asked yet; SqlMajorVersion fills it and
		/// ResetVersionCache puts the marker back.
		/// </summary>
		private int mSQLMajorVersion = Int32.MinValue;

		/// <summary>
		/// Helpers that only need this instance are built here. The sync manager and permission
		/// elevator are built on first use because they depend on the current settings.
		/// </summary>
		public Main()
		{
			mVersionMappings = new List<VersionMapping>();
			mScriptBase = new ScriptBase(this);
			mSettings = new ScriptEngineSettings(this);
			mValidator = new PrerequisitiesValidator(this);
			mReport = new ReportGenerator(this);
		}

		#region IPlugin Members
		public IPluginHost Host
		{
			get { return mHost; }
			set { mHost = value; }
		}

		public override string Name
		{
			get { return "Skriptmotorn"; }
		}

		public string Description
		{
			get { return "Funktioner för att hantera uppskriptning av Cydemex PS."; }
		}

		public string Author
		{
			get { return "Nils Berg"; }
		}

		public void Initialize()
		{

		}

		/// <summary>
		/// Clears the SqlServerInfoMessage subscribers and disposes the validator and sync manager,
		/// leaving their fields null.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			mSqlServerInfoMessage = null;

			if (mValidator != null)
			{
				mValidator.Dispose();
				mValidator = null;
			}
			if (mSyncmanager != null)
			{
				mSyncmanager.Dispose();
				mSyncmanager = null;
			}

		}

		/// <summary>
		/// Tar reda på pluginens version
		/// </summary>
		public string Version
		{
			// Reads the version of the assembly that contains this code, not that of the host
			// executable.
			get
			{
				Assembly assem = Assembly.GetExecutingAssembly();
				AssemblyName an = assem.GetName();

				return an.Version.ToString();
			}
		}

		public bool IsInPluginEnvironment
		{
			// True once the host has assigned itself, i.e. when running inside a plugin host.
			get { return Host != null; }
		}

		public PrerequisitiesValidator Validator
		{
			get { return mValidator; }
			set { mValidator = value; }
		}

		/// <summary>
		/// Skapas vid behov för den aktuella servern.
		/// </summary>
		private PermissionElevator PermissionElevator
		{
			// Built for Settings.Server with the current ElevationProvider. Execute nulls the
			// field first, so each run gets an elevator for its own server and provider.
			get
			{
				if (mPermissionElevator == null)
					mPermissionElevator = new PermissionElevator(Settings.Server, PermissionElevator.ViewServerStatePermission.General, provider);

				return mPermissionElevator;
			}
			set { mPermissionElevator = value; }
		}

        /// <summary>
        /// Null means the question has not been answered; the answer is kept so the dialog appears
        /// at most once until ResetVersionCache clears it.
        /// </summary>
        private bool? mCheckOtherConnection = null;
		public bool ValidateOtherConnections
		{
			get
			{
                // Three outcomes: with the setting off, false without a dialog; with internal
                // authorization, false without a dialog because of the short-circuit; otherwise
                // the user's Yes or No. Turning the setting off later overwrites a cached answer
                // with false.
                if (!Settings.CheckConnections)
                    mCheckOtherConnection = false;
				else if (Settings.CheckConnections && mCheckOtherConnection == null)
					mCheckOtherConnection = !Security.Instance.AuthorizedInternal &&
						MessageBox.Show("För att säkert kunna uppdatera databasen måste Cydemex PS kontrollera att det har exklusiv tillgång till databasen.\nKontrollen går att ignorera men om andra system är igång kan probem uppstå.\nVill du kontrollera om Cydemex PS har exklusiv tillgång till databasen?", "Kontroll av exklusiv tillgång till databasen.", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
						DialogResult.Yes;


				return (bool)mCheckOtherConnection;
			}
		}
		#endregion

        /// <summary>
        /// Null until first read; the result is kept for the lifetime of this instance and is not
        /// cleared by ResetVersionCache.
        /// </summary>
        private bool? mInCorrectCompatibilityMode;
		/// <summary>
		/// True if the database compatibility mode has to be changed.
		/// </summary>
		public bool InCorrectCompatibilityMode
		{
			get
			{
                // The first read opens a connection and can throw for unsupported servers, see
                // CheckCorrectCompat.
                if (mInCorrectCompatibilityMode == null)
					mInCorrectCompatibilityMode = !CheckCorrectCompat();
                return (bool)mInCorrectCompatibilityMode;
			}
		}

		/// <summary>
		/// Checks to determine if correct sql server compatibility mode is set
		/// </summary>
		/// <returns>True if compatibility mode is OK</returns>
		private bool CheckCorrectCompat()
		{
			using (SqlConnection conn = CreateConnection())
			{
				conn.Open();
				String current_majorver_string;

				//SQL Server 7.0 and 2000 are not supported
				using (System.Data.IDbCommand comm_prodversion = conn.CreateCommand())
				{
					comm_prodversion.CommandText = "SELECT SERVERPROPERTY('ProductVersion') AS VERSION";
					// ProductVersion has the form major.minor.build, so a 2000 server reports a
					// string containing 8.00. and is rejected.
					current_majorver_string = comm_prodversion.ExecuteScalar().ToString();

					//check for 7.0 and 2000 instances
					if (current_majorver_string.Contains("7.00.") || current_majorver_string.Contains("8.00."))
					{
						throw new Exception(
							 "Databasversionen stöds inte av CydemexServer. "
							 + "Konsultera den tekniska specifikationen för information om "
							 + "vilka SQL-servrar som stöds. Den tekniska specifikationen finner du på "
							 + "Cydemex PS installationsskiva.");
					}
				}

				//get current compatibility level for this db
				System.Data.IDbDataParameter pcurr_mode;
				using (System.Data.IDbCommand comm = conn.CreateCommand())
				{
					comm.CommandText = "sp_dbcmptlevel";
					comm.CommandType = System.Data.CommandType.StoredProcedure;
					pcurr_mode = comm.CreateParameter();
					pcurr_mode.ParameterName = "@dbname";
					pcurr_mode.Value = new SqlConnectionStringBuilder(conn.ConnectionString).InitialCatalog;
					comm.Parameters.Add(pcurr_mode);

					//ensure msg returned by sp can be picked up below
					String current_mode = null;
					// The handler keeps the last message raised on this connection; it goes away
					// with the connection at the end of the using block.
					conn.InfoMessage += delegate(object sender, System.Data.SqlClient.SqlInfoMessageEventArgs e) { current_mode = e.Message; };

					//execute the sp
					comm.ExecuteNonQuery();

					//check for correct compatibility mode
					if (string.Equals(current_mode, "The current compatibility level is 90."))
						return true;
				}
			}

			// Reached only when the message did not match, so an unreadable level counts as wrong.
			return false;
		}

		public Version CydemexPost
		{
			get
			{
				// Only the first version file entry's Post number is used. Major and minor are
				// int.MaxValue, so the version sorts above every real release. An empty list gives
				// 0.0.
				if (CydemexVersions.Count > 0)
				{
					return new Version(int.MaxValue, int.MaxValue, CydemexVersions[0].Post, 0);
				}
				return new Version();
			}
		}

		public Version CydemexPre
		{
			get
			{
				// Built as 0.0.Pre.0 so it sorts below every real release; only the first entry is
				// used.
				if (CydemexVersions.Count > 0)
				{
					return new Version(0, 0, CydemexVersions[0].Pre, 0);
				}
				return new Version();
			}
		}

		public List<VersionItem> CydemexVersions
		{
			get
			{
				// Read once from Settings.VersionFilePath and cached until CompareVersions or the
				// setter clears it. A read failure is reported and then rethrown.
				try
				{
					if (mCydemexVersions == null)
					{
						mCydemexVersions = VersionItem.ReadVersionFile(Settings.VersionFilePath);
					}
				}
				catch (Exception e)
				{
					OnError("Fel vid inläsning av versionsinformation från [{0}]", e, Settings.VersionFilePath);
					throw e;
				}
				return mCydemexVersions;
			}
			set { mCydemexVersions = value; }
		}

		public List<VersionItem> DbVersions
		{
			get
			{
				// The first read uses the finite-timeout connection string;
				// UpdateVersionInformation and CompareVersions replace the cache.
				if (mDBVersions == null)
					mDBVersions = Utils.GetVersionInformation(Settings.GetConnectionStringFiniteTimout(), false);
				return mDBVersions;
			}
			set { mDBVersions = value; }
		}
		public VersionItem DbVersion
		{
			// The last entry counts as the database's current version. An empty list makes the
			// index -1, and the list indexer throws ArgumentOutOfRangeException.
			get { return DbVersions[DbVersions.Count - 1]; }
		}

		/// <summary>
		/// hantera exepionar i anroparledet
		/// </summary>
		public int SqlMajorVersion
		{
			get
			{
				// Asked once per run through a fresh connection; exceptions reach the caller.
				if (mSQLMajorVersion == Int32.MinValue)
				{
					using (SqlConnection conn = CreateConnection())
					{
						conn.Open();
						mSQLMajorVersion = PermissionElevator.GetSqlMajorVersion(conn);
					}
				}
				return mSQLMajorVersion;
			}
		}

		public ReportGenerator Report
		{
			get { return mReport; }
			set { mReport = value; }
		}

		public ScriptBase ScriptBase
		{
			get { return mScriptBase; }
		}

		[System.ComponentModel.Browsable(false)]
		public ScriptEngineSettings Settings
		{
			get { return mSettings; }
			set { mSettings = value; }
		}

		public SyncManager Syncmanager
		{
			get
			{
				// Created on first use with the infinite-timeout connection string.
				// ResetVersionCache touches it, so the first Execute creates it.
				if (mSyncmanager == null)
				{
					mSyncmanager = new SyncManager(Settings.GetConnectionStringInfiniteTimout());
				}
				return mSyncmanager;
			}
			set { mSyncmanager = value; }
		}

		public List<VersionMapping> VersionMappings
		{
			get { return mVersionMappings; }
			set { mVersionMappings = value; }
		}

		public bool CancelExecution
		{
			get { return mCancelExecution; }
			set { mCancelExecution = value; }
		}

		public bool IsRunning
		{
			get { return mIsRunning; }
			set { mIsRunning = value; }
		}

        internal void FinishTransaction(SqlTransaction tran)
		{
            // Under simulation or after a cancel nothing is persisted. Callers in
            // CommitPerMajorItem mode still begin a new transaction afterwards, so later steps
            // keep running uncommitted.
            if (Settings.Simulate || this.CancelExecution)
			{
                tran.Rollback();
				return;
            }

            // A transaction the server has already ended (for example by a script error that
            // aborts it) makes Commit throw InvalidOperationException; that case is logged and not
            // rethrown. Any other failure of the commit reaches the caller.
            try
            {
                tran.Commit();
            }
            catch (InvalidOperationException)
            {
                OnInfo("Transaktion redan avslutad.");
            }
			// Also logged after the already-ended case above.
			OnInfo("Ändringar sparade till databasen.");
		}

		/// <summary>
		/// Returns an unopened connection; the caller must Open and dispose it.
		/// </summary>
		internal SqlConnection CreateConnection()
		{
			// Connect with the finite timeout and assure that the database exists.
			using (var s = new SqlConnection(Settings.GetConnectionStringFiniteTimout())) { s.Open(); }

			// return a connection with the infinite timeout
			return new SqlConnection(Settings.GetConnectionStringInfiniteTimout());
		}

		/// <summary>
		/// Acts only when a sync point exists for exactly this version, syncpoints are enabled and
		/// the server is not Version110. The returned transaction must replace the caller's,
		/// because the one passed in may have been committed.
		/// </summary>
		internal SqlTransaction SynchronizeToSyncPoint(SqlConnection conn, SqlTransaction tran, Version version)
		{
			if (Syncmanager.HasSyncpoint(version) &&
				Settings.ExecuteSyncpoints && DatabaseCommandHelper.GetSqlServerVersion(conn, tran) != Plugin.ScriptEngine.Utilities.EnumSqlServerVersion.Version110)
			{
				Version dbVersion = Utils.CydemexVersion(conn, tran);

				// A result of 1 means the database is already past this sync point, for example
				// database 14.2.500 against sync point 14.2.400, so nothing is synchronized.
				if (dbVersion.CompareTo(version) == 1)
				{
					OnWarn("Synkpunkt ignoreras, synkronisering endast tillåten för senaste versionen [{0}]", version);
					return tran;
				}

				// Under simulation the original transaction is returned untouched.
				if (Settings.Simulate)
				{
					OnInfo("Simulering är påslagen, synkronisering med databas utförs ej.");
				}
				else
				{
					OnInfo("Synkroniseringspunkt hittad vid [{0}] påbörjar synkronisering.", version);
					OnInfo("Databasändringar sparas, ändringar kan bara återställas till denna punkt nu.");
					
					// mark the post scripts to be run again and finish the current transaction
					// since Sqlserver has no way of committing parts of a transaction.
					SetPostScriptFlag(conn, tran);
					// From here until the next BeginTransaction no transaction is open on conn
					// while the sync manager works.
					FinishTransaction(tran);

					// Synchronize with the syncpoint
					SyncPoint currentSyncPoint = Syncmanager.FindSyncpoint(version);
					Syncmanager.SynchronizeDatabase(currentSyncPoint.Filename);

					// update the db with the version, Synchronize set the database to the syncpoints version
					tran = conn.BeginTransaction();
					// Records the sync point's version as synced with an empty checksum;
					// UpdateVersionInformation writes the real checksum later in the run.
					Utils.UpdateVersion(conn, tran, currentSyncPoint.Version, true, String.Empty);
					FinishTransaction(tran);

					// start a new transaction
					tran = conn.BeginTransaction();

					OnInfo("Synkronisering avslutad.");
				}
			}

			return tran;
		}

		/// <summary>
		/// Reads the version inside the current transaction. Only an unsynced version leads to a
		/// sync point lookup, and tran is passed by ref so Execute continues on whatever
		/// transaction the sync leaves open.
		/// </summary>
		private void DoSyncPointCheckIfRequired(SqlConnection conn, ref SqlTransaction tran)
		{
			OnInfo("Kontrollerar behov av synkronisering.");

			Version cydemexVersion = Utils.CydemexVersion(conn, tran);
			if (Utils.VersionIsSynced(conn, tran, cydemexVersion))
			{
				return;
			}

			OnWarn("Databasen är i version [{0}] men ej synkroniserad mot en leveransdatabas.", cydemexVersion);

			tran = SynchronizeToSyncPoint(conn, tran, cydemexVersion);
		}

		/// <summary>
		/// Probes in order: a path under the AGDAROOT environment variable, then the Install value
		/// under a current-user registry key, and finally the executable's folder. The last path is
		/// returned whether or not the file exists there. Any exception while probing, including a
		/// missing Install value whose ToString throws, ends in that fallback.
		/// </summary>
		public static string TryLocateVersionXML()
		{
			string suspect = String.Empty;
			string probablyPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
			probablyPath = System.IO.Path.Combine(probablyPath, "CydemexServerVersions.xml");
			try
			{
				suspect = System.Environment.GetEnvironmentVariable("AGDAROOT");
				suspect = suspect == null ? string.Empty : suspect;
				suspect = System.IO.Path.Combine(suspect, @"CydemexServer\Source\CydemexServer");
				suspect = System.IO.Path.Combine(suspect, @"CydemexServerVersions.xml");

				if (System.IO.File.Exists(suspect))
					return suspect;

				using (Microsoft.Win32.RegistryKey cydemexKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Cydemex Lön AB\Cydemex PS", false))
				if (cydemexKey != null)
				{
					suspect = cydemexKey.GetValue("Install").ToString();
					suspect = suspect == null ? string.Empty : suspect;
					suspect = System.IO.Path.Combine(suspect, @"CydemexServerVersions.xml");

					if (System.IO.File.Exists(suspect))
						return suspect;
				}

			}
			catch
			{
			}
			return probablyPath;
		}

		/// <summary>
		/// Matches on major and minor only and returns the first hit, so 14.2 finds 14.2.1234.0.
		/// Null when the version file has no such release.
		/// </summary>
		public Version GetReleaseVersion(int major, int minor)
		{
			foreach (VersionItem vi in CydemexVersions)
			{
				if (vi.Version.Major == major && vi.Version.Minor == minor)
					return vi.Version;
			}
			return null;
		}

		/// <summary>
		/// Same lookup over the database's version rows.
		/// </summary>
		public Version GetDbVersion(int major, int minor)
		{
			foreach (VersionItem vi in DbVersions)
			{
				if (vi.Version.Major == major && vi.Version.Minor == minor)
					return vi.Version;
			}
			return null;
		}

		internal bool HasReleaseVersion(int major, int minor)
		{
			return GetReleaseVersion(major, minor) != null;
		}

		/// <summary>
		/// Pre version for one release, 0.0.Pre.0, falling back to the first entry's CydemexPre
		/// when the release is absent.
		/// </summary>
		private Version MakeNotAlteredPreVersion(int major, int minor)
		{
			foreach (VersionItem vi in CydemexVersions)
			{
				if (vi.Version.Major == major && vi.Version.Minor == minor)
				{
					return new Version(0, 0, vi.Pre, 0);
				}
			}
			return CydemexPre;
		}

		/// <summary>
		/// Post counterpart, int.MaxValue.int.MaxValue.Post.0, falling back to CydemexPost.
		/// </summary>
		private Version MakeNotAlteredPostVersion(int major, int minor)
		{
			foreach (VersionItem vi in CydemexVersions)
			{
				if (vi.Version.Major == major && vi.Version.Minor == minor)
				{
					return new Version(int.MaxValue, int.MaxValue, vi.Post, 0);
				}
			}
			return CydemexPost;
		}

		/// <summary>
		/// True only when at least one mapping runs from a directory to the database and every such
		/// mapping's directory reports only corrections in its range. With no such mapping the
		/// answer is false, not true.
		/// </summary>
		public bool IsCorrection()
		{
			bool isCorrection = true;
			bool gotAtLeastOneDir = false;
			foreach (VersionMapping v in VersionMappings)
			{
				if (v.DifferenceDirection == VersionDifferenceDirection.VersionDirToDb)
				{
					gotAtLeastOneDir = true;

					Version DirToVersion = v.DirToVersion;
					Version dbVersion = GetReleaseVersion(DirToVersion.Major, DirToVersion.Minor);
					if (dbVersion != null)
					{
						DirToVersion = dbVersion;
					}
					isCorrection = isCorrection && v.VersionDir.AllCorrections(v.DirFromVersion, dbVersion);
				}
			}
			if (gotAtLeastOneDir)
			{
				return isCorrection;
			}
			return false;
		}

		private void PrepareAndExecutePre(SqlConnection conn, ref SqlTransaction tran)
		{
			// Skipped when disabled or cancelled; tran is passed by ref because the commit below
			// replaces it.
			if (!Settings.ExecutePre || CancelExecution)
				return;

			OnInfo("Förbehandling påbörjad från version [{0}] till [{1}].", this.ScriptBase.Pre.FromVersion.Build, CydemexPre.Build);
			// Runs the pre directory from its own FromVersion up to CydemexPre, which is below
			// every real release.
			this.ScriptBase.Pre.Execute(ref conn, ref tran, this.ScriptBase.Pre.FromVersion, CydemexPre);
			OnInfo("Förbehandling genomförd.");

			if (Settings.CommitPerMajorItem)
			{
				FinishTransaction(tran);

				tran = conn.BeginTransaction();
			}
		}

		/// <summary>
		/// Runs each mapping that goes from a directory to the database, in list order, on the
		/// shared transaction. A cancel stops before the next mapping.
		/// </summary>
		private void ExecuteUpdateItems(SqlConnection conn, ref SqlTransaction tran)
		{
			if (!Settings.ExecuteUpdates || CancelExecution)
				return;

			foreach (VersionMapping v in VersionMappings)
			{
				if (CancelExecution)
					break;
				if (v.DifferenceDirection == VersionDifferenceDirection.VersionDirToDb)
				{
					Version DirToVersion = v.DirToVersion;
					Version dbVersion = GetReleaseVersion(DirToVersion.Major, DirToVersion.Minor);
					if (dbVersion == null)
					{
						OnWarn("Hittade ingen agdaversion angiven i xml filen för version [{0}]", DirToVersion.Major + "." + DirToVersion.Minor);
					}
					else
					{
						// Example: a mapping that ends at sync point 14.2.300 while the release is
						// 14.2.500 runs only to 14.2.300; the next mapping starts after that
						// point.
						DirToVersion = dbVersion;
						// A mapping that ends at a sync point runs up to it; the next one goes on.
						if (v.DirToVersion.CompareTo(dbVersion) < 0)
							dbVersion = v.DirToVersion;
					}

					// The message is logged only for a rising range, but Execute on the directory
					// is called either way.
					if (v.DirFromVersion.CompareTo(dbVersion) < 0)
					{
						OnInfo("Påbörjar uppdateringsobjekt från version [{0}] till [{1}].", v.DirFromVersion, dbVersion);
					}
					v.VersionDir.Execute(ref conn, ref tran, v.DirFromVersion, dbVersion);
				}

				// For internal authorization, the post-scripting files of every mapping with a
				// directory are run, whatever its direction.
				if (Security.Instance.AuthorizedInternal && v.VersionDir != null)
				{
					OnInfo("Påbörjar efteruppdatering för {0}.", v.VersionDir.ToString());
					DoExecuteRerun(conn, ref tran, v);
				}
			}
			OnInfo("Uppdateringar genomförda.");

			if (Settings.CommitPerMajorItem)
			{
				FinishTransaction(tran);

				tran = conn.BeginTransaction();
			}

		}

		private void DoExecuteRerun(SqlConnection conn, ref SqlTransaction tran, VersionMapping v)
		{
			ExecuteRerun(conn, ref tran, v);
		}

		/// <summary>
		/// Uses its own connection with no transaction and no command timeout, so the columns exist
		/// before a run's transaction writes or reads them.
		/// </summary>
		private void UpgradeSqlServer()
		{
			using (SqlConnection conn = CreateConnection())
			{
				conn.Open();

				for (int i = 0; i < _InitializeStrings.Length; i++)
				{
					using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(_InitializeStrings[i], conn))
					{
						try
						{
							cmd.CommandTimeout = 0;
							cmd.ExecuteNonQuery();
						}
						finally
						{
							cmd.Dispose();
						}
					}
				}
			}
		}

		/// <summary>
		/// Each file listed for the mapping becomes an update item through the factory. It is tied
		/// to the mapping's directory, initialized, and executed on the caller's connection and
		/// transaction. A null connection runs nothing.
		/// </summary>
		public void ExecuteRerun(SqlConnection connection, ref SqlTransaction transaction, VersionMapping currentVersionMap)
		{
			if (connection != null)
			{
				List<FileInfo> files = GetPostScriptingFilesForVersion(currentVersionMap);

				foreach (FileInfo f in files)
				{
					IUpdateItem item = UpdateItemFactory.CreateItem(f, currentVersionMap.VersionDir);
					item.ParentDirectory = currentVersionMap.VersionDir;
					item.Initialize();

					TransactedSqlExecuter ts = new TransactedSqlExecuter(connection, transaction);

					item.Execute(this, ts);
				}
			}
		}

		/// <summary>
		/// Returns an empty list when the mapping has no directory or the directory has no
		/// PostScriptingDefinition.xml. Otherwise Ver_*.* files are inner-joined to the listed
		/// scripts by version string. A file matching two entries appears twice, and a file
		/// matching none is left out.
		/// </summary>
		List<FileInfo> GetPostScriptingFilesForVersion(VersionMapping versionMap)
		{
			List<FileInfo> returnValue = new List<FileInfo>();

			if (versionMap.VersionDir != null)
			{
				string postscriptPath = Path.Combine(versionMap.VersionDir.Dir.FullName, "PostScriptingDefinition.xml");

				if (File.Exists(postscriptPath))
				{
					XmlSerializer ser = new XmlSerializer(typeof (PostScriptingDefinition));
					PostScriptingDefinition def;
					using (XmlReader r = XmlReader.Create(postscriptPath))
						def = (PostScriptingDefinition) ser.Deserialize(r);

					var info = versionMap.VersionDir.Dir;

					FileInfo[] files = info.GetFiles("Ver_*.*");

					var result =
						from x in files
						join y in def.Scripts on GetVersionString(x.Name) equals y.Version
						select x;

					return result.ToList();
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Example: Ver_14.2.300_Fix.sql loses the prefix, is cut at its last underscore and gives
		/// 14.2.300. Ver_14.2.300.sql has no underscore, is cut at its last period and also gives
		/// 14.2.300. The regex allows only digits, underscores, periods and the pipe character, and
		/// anything else gives an empty string.
		/// </summary>
		string GetVersionString(string input)
		{
			// Assumes the name starts with Ver_, which the Ver_*.* file filter in the caller
			// ensures.
			input = input.Remove(0, "Ver_".Length);

			int firstUnderscoreIndex = input.LastIndexOf('_');

			if (firstUnderscoreIndex > 0)
			{
				input = input.Substring(0, firstUnderscoreIndex);
			}
			else
			{
				int firstPeriodIndex = input.LastIndexOf('.');
				if (firstPeriodIndex > 0)
				{
					input = input.Substring(0, firstPeriodIndex);
				}
			}

			System.Text.RegularExpressions.Regex e = new System.Text.RegularExpressions.Regex(@"^[0-9|_|\.]+$");
			bool res = e.IsMatch(input);

			if (!res)
				return string.Empty;

			return input;
		}

		/// <summary>
		/// Stamps POST_TO_RUN with the server time on every BA_AGDAPS row, inside the given
		/// transaction so it commits or rolls back with the work before it.
		/// </summary>
		void SetPostScriptFlag(SqlConnection connection, SqlTransaction transaction)
		{
			string res = string.Format("update BA_AGDAPS set {0}=getdate()", "POST_TO_RUN");

			using (System.Data.SqlClient.SqlCommand sc = new System.Data.SqlClient.SqlCommand(res, connection, transaction))
			{
				sc.CommandTimeout = 0;
				sc.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Runs when not cancelled and either the POST_TO_RUN check asks for a rerun or ExecutePost
		/// is on. Being the last step, it commits in CommitPerMajorItem mode without opening a new
		/// transaction.
		/// </summary>
		private void PrepareAndExecutePost(SqlConnection conn, ref SqlTransaction tran)
		{
			if (CancelExecution || (!ShouldExecutePostScriptsAgain(conn, tran) && !Settings.ExecutePost))
				return;

			OnInfo("Påbörjar efterbehandling från version [{0}] till [{1}].", this.ScriptBase.Post.FromVersion.Build, CydemexPost.Build);
			this.ScriptBase.Post.Execute(ref conn, ref tran, this.ScriptBase.Post.FromVersion, CydemexPost);
			OnInfo("Efterbehandling genomförd.");

			if (Settings.CommitPerMajorItem)
			{
				FinishTransaction(tran);
			}
		}

		/// <summary>
		/// Appends one base64 MD5 line per hashed file to hashes. Executables and DLLs are hashed
		/// from their version resource text, so a rebuild with the same version data keeps its
		/// checksum. Other files are hashed by content unless they are in the exception list. num
		/// counts every file, including excluded ones.
		/// </summary>
		public void CalculateVersionDirHashes(VersionDirectory vdir, StringBuilder hashes, MD5 md5, Version fromVersion, Version toVersion, ref int num, List<string> fileExceptionList)
		{
			// Sorted by name, so the checksum is the same on every file system.
			foreach (FileInfo f in vdir.Dir.GetFiles().OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase))
			{
				if (f.FullName.EndsWith("dll", StringComparison.InvariantCultureIgnoreCase)
					|| f.FullName.EndsWith("exe", StringComparison.InvariantCultureIgnoreCase))
				{
					System.Diagnostics.FileVersionInfo fi = System.Diagnostics.FileVersionInfo.GetVersionInfo(f.FullName);
					StringBuilder sb = new StringBuilder();

					sb.AppendLine(fi.CompanyName);
					sb.AppendLine(fi.FileVersion);
					sb.AppendLine(fi.ProductVersion);
					sb.AppendLine(fi.InternalName);

					// The four fields are hashed as UTF-16 text with a newline after each.
					byte[] fihash = md5.ComputeHash(Encoding.Unicode.GetBytes(sb.ToString()));
					string ret = Convert.ToBase64String(fihash);

					hashes.AppendLine(ret);
				}
				else
				{
					if (!Utils.IsInExceptionList(f.Name, fileExceptionList))
					{
						// FileShare.ReadWrite lets a file be hashed while another process holds it
						// open for writing.
						using (var s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							string ret = Convert.ToBase64String(md5.ComputeHash(s));
							hashes.AppendLine(ret);
						}
					}

				}

				num++;
			}
		}

		/// <summary>
		/// Hashes the directory whose FromVersion has the same major and minor as each release.
		/// Releases with no directory, no FromVersion or a major below 2006 are skipped. The
		/// exception list applies only inside internal domains.
		/// </summary>
		private void CalculateCydemexVersionHashes(StringBuilder hashes, MD5 md5, ref int num)
		{
			List<string> fileExceptionList = null;
			if (Security.Instance.CheckIsAuthorizedInInternalDomains())
			{
				fileExceptionList = Utils.InternalDomainFileExceptionList;
			}
            foreach (VersionItem vi in CydemexVersions)
            {
            	VersionDirectory vdir = FindVersionDirectory(vi.Version.Major, vi.Version.Minor);
            	if (vdir == null || vdir.FromVersion == null || vdir.FromVersion.Major < 2006)
					continue;

				OnDebug("Beräknar hashes för objekt mellan [{0}] och [{1}]", vdir.FromVersion, vi.Version);
				CalculateVersionDirHashes(vdir, hashes, md5, vdir.FromVersion, vi.Version, ref num, fileExceptionList);
            }
		}

		/// <summary>
		/// First directory whose FromVersion major and minor match; the ToVersion is not compared.
		/// </summary>
		private VersionDirectory FindVersionDirectory(int major, int minor)
		{
			foreach (VersionDirectory v in ScriptBase.VersionDirectories)
			{
				if (v.FromVersion.Major == major && v.FromVersion.Minor == minor)
					return v;
			}
			return null;
		}

		/// <summary>
		/// Calculates the hash for the scriptbase
		/// </summary>
		/// <returns>The calculated hash value</returns>
		public string CalculateCheckSum()
		{
			List<string> fileExceptionList = null;
			if (Security.Instance.CheckIsAuthorizedInInternalDomains())
			{
				fileExceptionList = Utils.InternalDomainFileExceptionList;
			}
			if (!ScriptBase.IsInitialized)
				return string.Empty;

			OnInfo("Beräknar checksumma för skriptbasen...");

			StringBuilder hashes = new StringBuilder();
			// One MD5 instance serves every file, since each ComputeHash call starts from a fresh
			// state.
			MD5 md5 = new MD5CryptoServiceProvider();

			int numPre = 0;
			CalculateVersionDirHashes(ScriptBase.Pre, hashes, md5, ScriptBase.Pre.FromVersion, CydemexPre, ref numPre, fileExceptionList);

			int numPost = 0;
			CalculateVersionDirHashes(ScriptBase.Post, hashes, md5, ScriptBase.Pre.ToVersion, CydemexPost, ref numPost, fileExceptionList);

			int numCydemex = 0;
			CalculateCydemexVersionHashes(hashes, md5, ref numCydemex);

			int numSync = 0;
			CalculateSyncPointHashes(hashes, md5, out numSync);

			ASCIIEncoding encoder = new ASCIIEncoding();
			string result = Convert.ToBase64String(md5.ComputeHash(encoder.GetBytes(hashes.ToString())));

			OnDebug("Hashvärde [{0}] beräknades på {1}st pre, {2}st post, {3}st objekt och {4}st synkpunkter.", result, numPre, numPost, numCydemex, numSync);

			return result;
		}

		/// <summary>
		/// One line per sync point in the sync manager's order; numSync is the sync point count.
		/// </summary>
		public void CalculateSyncPointHashes(StringBuilder hashes, MD5 md5, out int numSync)
		{
			numSync = Syncmanager.SyncPoints.Count;
			foreach (SyncPoint sp in Syncmanager.SyncPoints)
			{
				hashes.AppendLine(Convert.ToBase64String(md5.ComputeHash(Syncmanager.GetSyncPointStream(sp))));
			}
		}


		/// <summary>
		/// Tillåter subscribers att överskrida metoden som används för att elevera rättigheterna.
		/// </summary>
		private PasswordProviderDelegate provider;
		public PasswordProviderDelegate ElevationProvider
		{
			get { return provider; }
			set { provider = value; }
		}

		/// <summary>
		/// Grant the 'alwar' user the ability to query the sql schema
		/// </summary>
		private void Elevate(string dbUser)
		{
			if (SqlMajorVersion >= 9)
			{
				PermissionElevator.GrantViewServerStateToDbUser(dbUser);
				OnInfo("Elevering av rättigheter genomförd");
			}
		}

		/// <summary>
		/// Revoke the 'alwar' user's ability to query the sql schema
		/// </summary>
		private void Deelevate(string dbUser)
		{
			if (SqlMajorVersion >= 9)
			{
				PermissionElevator.DenyViewServerStateToDbUser(dbUser);
				OnInfo("Deelevering av rättigheter genomförd");
			}
		}

		/// <summary>
		/// True only on major version 10 or later with syncpoints enabled, and when some release
		/// range the database has not reached contains a sync point.
		/// </summary>
		bool NeedsSync()
		{
			if (SqlMajorVersion >= 10 && Settings.ExecuteSyncpoints)
			{
				foreach (VersionRange vj in VersionJumps)
				{
					if (vj.SyncPoints.Count > 0)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// One range per release whose version differs from what the database holds for the same
		/// major and minor. A missing database row counts as major.minor.0.0. Example: database
		/// 14.2.300 unsynced against release 14.2.500 gives a range 14.2.300 to 14.2.500 with the
		/// sync points in it. If that row is synced it becomes 14.3.300, which is above 14.2.500,
		/// so the range holds no sync points.
		/// </summary>
		private List<VersionRange> VersionJumps
		{
			get
			{
				List<VersionRange> jumps = new List<VersionRange>();

				for (int i = 0; i < CydemexVersions.Count; i++)
				{
					bool found = false;
					Version foundVersion = null;
					for (int dbIndex = 0; dbIndex < DbVersions.Count; dbIndex++)
					{
						if (DbVersions[dbIndex].Version.Major == CydemexVersions[i].Version.Major &&
							DbVersions[dbIndex].Version.Minor == CydemexVersions[i].Version.Minor)
						{
							foundVersion = DbVersions[dbIndex].Version;
							if (DbVersions[dbIndex].Synced)
								foundVersion = new Version(foundVersion.Major, foundVersion.Minor + 1, foundVersion.Build);
							found = true;
							break;
						}
					}

					if (foundVersion == null)
						foundVersion = new Version(CydemexVersions[i].Version.Major, CydemexVersions[i].Version.Minor, 0, 0);

					if (foundVersion != CydemexVersions[i].Version)
					{
						VersionRange vj = new VersionRange(
						   foundVersion,
						   CydemexVersions[i].Version,
						   Syncmanager.SyncPoints.FindAll(
                              delegate(SyncPoint suspect) { return (suspect.Version >= foundVersion && suspect.Version <= CydemexVersions[i].Version); }),
						   found);

						jumps.Add(vj);
					}
				}
				return jumps;
			}
		}

		/// <summary>
		/// Clears the server version and the connection-check answer and points the sync manager at
		/// the configured database. The version lists are not cleared here.
		/// </summary>
		private void ResetVersionCache()
		{
			mSQLMajorVersion = Int32.MinValue;
			mCheckOtherConnection = null;

			// The property creates the sync manager on a fresh Main.
			Syncmanager.SetCurrentDatabase(new SqlConnectionStringBuilder(Settings.GetConnectionStringInfiniteTimout()));
			Status = TaskStatus.NonInteractive;
		}
 
		/// <summary>
		/// Kör uppskriptning av databasen
		/// </summary>
		public bool Execute()
		{
			// Outside the try, so a failure here propagates before any rights are raised or a
			// report starts.
			UpgradeSqlServer();

			bool returnValue = true;

			bool deelevateAllowed = false;

			mPermissionElevator = null;

			ResetVersionCache();

			try
			{
				//dont do this method if the current compatibility level iswrong
				if (InCorrectCompatibilityMode)
					ChangeServerCompatibilityLevel();

				using (SqlConnection conn = CreateConnection())
				{
					conn.Open();

					// SYSTEM_USER, the login of this connection, is the principal that gets rights
					// granted and revoked.
					string dbUser = GetOriginalUser(conn);

					// Rights are raised only when the login lacks VIEW SERVER STATE and a sync or
					// the exclusive-connection check will need it; deelevateAllowed records that
					// this run granted them.
					if (!PermissionElevator.DbUserHasPermissionToViewServerState(dbUser, conn))
					{
						//elevate alwar to execute against dynamic management views
						if (NeedsSync() || ValidateOtherConnections)
						{
							Elevate(dbUser);
							deelevateAllowed = true;
						}
					}
				}

				IsRunning = true;
				CancelExecution = false;
				DateTime startTime = DateTime.Now;
				OnInfo("Uppdatering av databasen [{0}] påbörjad [{1}]", Settings.Database, startTime);

				SqlTransaction tran = null;
				// Kept open for the whole run and disposed in the inner finally; its server
				// messages are passed on to SqlServerInfoMessage subscribers.
				SqlConnection runConnection = CreateConnection();
				runConnection.Open();
				runConnection.InfoMessage += OnSqlServerInfoMessage;

				try
				{
					Report.Clear();
					Report.ConnectEvents();

					OnInfo("Rättning [{0}]", IsCorrection());

					// Runs before any transaction is begun, because SQL Server does not allow
					// BACKUP inside a user transaction.
					if (Settings.BackupDatabase)
						BackupDatabase(runConnection);

					tran = runConnection.BeginTransaction();

					// Kollar förutsättningar
					Validator.CheckPreRequisites(runConnection, tran);

					// exekverar förbehandling
					PrepareAndExecutePre(runConnection, ref tran);

					// Set before the sync step so the sync manager can raise rights the same way
					// as the elevator.
					Syncmanager.ElevationProvider = this.ElevationProvider;

					// exekverar eventuell synkning
					DoSyncPointCheckIfRequired(runConnection, ref tran);

					// exekverar skripten
					ExecuteUpdateItems(runConnection, ref tran);

					// sparar skriptbasens checksumma vid den senaste versionen
					UpdateVersionInformation(runConnection, tran);

					//kör efterbehandling
					PrepareAndExecutePost(runConnection, ref tran);

					// In CommitPerMajorItem mode the steps have already committed, so the single
					// commit happens only when neither commit setting is on.
					if (!Settings.CommitPerMajorItem && !Settings.CommitPerItem)
						FinishTransaction(tran);
					TimeSpan totalTime = DateTime.Now - startTime;

					if (CancelExecution)
					{
						OnError("Användaren avbröt exekvering av uppskriptning.");
					}
					else
					{
						OnInfo("Uppdatering av databasen avslutad korrekt.");
						OnInfo("Uppdateringen avslutades [{0}], total tid för uppdatering [{1}]", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), string.Format("{0:00}:{1:00}:{2:00}", totalTime.Hours, totalTime.Minutes, totalTime.Seconds));
					}

					runConnection.InfoMessage -= OnSqlServerInfoMessage;

					SaveReport();
					IsRunning = false;
					Report.DisconnectEvents();
					return !CancelExecution;

				}
				catch (Exception e)
				{
					//only rollback if we have a transaction to rollback
					if (Utils.GetTranCount(runConnection, tran) > 0)
					{
						OnError("Fel vid uppdatering, återställer transaktionsloggen. Var god vänta...");
						tran.Rollback();
						OnError("Transaktionsloggen återställd.");
					}

					runConnection.InfoMessage -= OnSqlServerInfoMessage;
					TimeSpan totalTime = DateTime.Now - startTime;
					OnError("Uppdateringen avslutades  [{0}], total tid för uppdatering [{1}]", e, DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
							string.Format("{0:00}:{1:00}:{2:00}", totalTime.Hours, totalTime.Minutes, totalTime.Seconds));
					OnError("Fel vid uppdatering, kontrollera loggen för detaljer.");

					SaveReport();
					Report.DisconnectEvents();
					IsRunning = false;
					returnValue = false;
				}
				finally
				{
					runConnection.Dispose();
				}
			}
			catch (ElevationException ee)
			{
				// Logged, and the outer finally still revokes rights before the exception leaves
				// the method.
				OnError("Elevering av rättigheter genomfördes inte");
				returnValue = false;
				throw ee;
			}
			finally
			{
				{
					try
					{
						// Revokes only what this run granted, and only when the permission is an
						// explicit grant. A failure here is logged and makes the result false
						// without throwing.
						if (deelevateAllowed)
						{
							using (SqlConnection conn = CreateConnection())
							{
								conn.Open();

								string dbUser = GetOriginalUser(conn);

								if (PermissionElevator.DbUserHasPermissionToViewServerStateExplicit(dbUser, conn))
								{
									Deelevate(dbUser);
								}
							}

							//allow to be called once only
							deelevateAllowed = false;
						}
					}
					catch (Exception e)
					{
						OnError("Fel vid reducering av behörighet", e);
						returnValue = false;
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Sets compatibility level 90 on the database named in the connection string's initial
		/// catalog, through its own connection.
		/// </summary>
		private void ChangeServerCompatibilityLevel()
		{
			//set sql server db to compatibility level
			using (SqlConnection conn = CreateConnection())
			{
				conn.Open();
				using (System.Data.SqlClient.SqlCommand comm = conn.CreateCommand())
				{
					comm.CommandText = "dbo.sp_dbcmptlevel";
					comm.CommandType = System.Data.CommandType.StoredProcedure;
					SqlParameter dbname = new SqlParameter("@dbname", new SqlConnectionStringBuilder(conn.ConnectionString).InitialCatalog);
					SqlParameter newmode = new SqlParameter("@new_cmptlevel", 90);
					comm.Parameters.Add(dbname);
					comm.Parameters.Add(newmode);

					comm.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// No timeout and no transaction; BackupDatabase uses it for statements that must run
		/// outside a transaction.
		/// </summary>
		private void ExecuteScript(SqlConnection conn, string scriptCode)
		{
			using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(scriptCode, conn))
			{
				command.CommandTimeout = 0;
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Despite its name, scriptCode is used as a device name; it returns true when
		/// master.dbo.sysdevices has at least one device with that name.
		/// </summary>
		private bool ExecuteScriptReturnBool(SqlConnection conn, string scriptCode)
		{
			System.Text.StringBuilder statement = new System.Text.StringBuilder();
			statement.AppendLine("select count(name) as antal from master.dbo.sysdevices where name = @NAME");
			using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(statement.ToString(), conn))
			{
				command.Parameters.AddWithValue("@NAME", scriptCode);
				command.CommandTimeout = 0;
				return Convert.ToInt32(command.ExecuteScalar()) > 0;
			}
		}

		private static string EscapeIdentifier(string value)
		{
			// Doubles closing brackets for use inside [ ], so a]b becomes a]]b; null gives an
			// empty string.
			return value == null ? string.Empty : value.Replace("]", "]]");
		}

		private static string EscapeLiteral(string value)
		{
			// Doubles single quotes for use inside a string literal, so it's becomes it''s; null
			// gives an empty string.
			return value == null ? string.Empty : value.Replace("'", "''");
		}

		/// <summary>
		/// Writes a full backup to BackupFile with _Data.bak appended, then a log backup to
		/// _Log.bak when the recovery model is full or bulk-logged. WITH FORMAT overwrites existing
		/// backup media at those paths. Errors are logged and rethrown, and Execute then reports
		/// the run as failed.
		/// </summary>
		private void BackupDatabase(SqlConnection conn)
		{
			OnInfo("Påbörjar säkerhetskopiering av databasen.");

			try
			{
				OnInfo("Säkerhetskopierar databasen. Detta steg kan ta lång tid beroende på databasens storlek.");

				//create the data backup statement
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				// Placeholders: {0} newline, {1} escaped database name, {2} escaped file prefix; a
				// prefix of D:\bk\db gives D:\bk\db_Data.bak.
				sb.AppendFormat("BACKUP DATABASE [{1}] TO DISK = '{2}_Data.bak'{0}", Environment.NewLine, EscapeIdentifier(Settings.Database), EscapeLiteral(Settings.BackupFile));
				sb.AppendFormat(" WITH FORMAT;");

				//execute the backup data statement
				ExecuteScript(conn, sb.ToString());

				OnInfo("Säkerhetskopiering av data klar, data sparad till [" + Settings.BackupFile + "_Data.bak]");
				if (DatabaseCommandHelper.IsFullOrBulkLogged(conn))
				{

					OnInfo("Säkerhetskopierar databasloggen. Detta steg kan ta lång tid beroende på loggens storlek.");

					//create the log backup statement
					sb = new System.Text.StringBuilder();
					sb.AppendFormat("BACKUP LOG [{1}]{0}", Environment.NewLine, EscapeIdentifier(Settings.Database));
					sb.AppendFormat("   TO DISK = '{2}_Log.bak'{0}", Environment.NewLine, Settings.Database, EscapeLiteral(Settings.BackupFile));
					sb.AppendFormat(" WITH FORMAT;");

					//execute the backup log statement
					ExecuteScript(conn, sb.ToString());

					OnInfo("Säkerhetskopiering av logg klar, logg sparad till [" + Settings.BackupFile + "_Log.bak]");
				}
			}
			catch (Exception e)
			{
				OnError(
					 "Fel vid säkerhetskopiering av databas. Kontrollera rättigheter för användaren alwar, samt ledigt diskutrymme på servern.",
					 e);
				throw;
			}
		}

		/// <summary>
		/// A failure to write the report only warns, so it never replaces the run's own result or
		/// exception.
		/// </summary>
		private void SaveReport()
		{
			try
			{
				if (Settings.AutoGenReport)
				{
					Report.GenerateReport(Settings.ReportPath);
				}
			}
			catch (Exception e)
			{
				OnWarn("Kunde inte spara rapport till [{0}]", e, Settings.ReportPath);
			}
		}

		/// <summary>
		/// Rereads the version rows inside the run's transaction so it sees this run's changes. It
		/// then writes the top version, its synced flag and a freshly computed checksum.
		/// </summary>
		private void UpdateVersionInformation(SqlConnection conn, SqlTransaction tran)
		{
			mDBVersions = Utils.GetVersionInformation(conn, tran, true);
			Utils.UpdateVersion(conn, tran, DbVersion.Version, DbVersion.Synced, CalculateCheckSum());
		}

		/// <summary>
		/// Tar reda på om man behöver uppdatera scriptet
		/// </summary>
		public bool CheckIfUpdateNecessary()
		{
			OnInfo("Undersöker versionsinformation...");
			Version dbTop = DbVersion.Version;
			Version cydemexTop = CydemexVersions[CydemexVersions.Count - 1].Version;
			Version cydemexBottom = CydemexVersions[0].Version;
			bool updateNeeded = false;

			Version dirVersion;
			foreach (VersionItem vi in DbVersions)
			{
				dirVersion = GetReleaseVersion(vi.Version.Major, vi.Version.Minor);
				if (dirVersion == null)
				{
					if (vi.Version >= cydemexBottom)
					{
						updateNeeded = true;
						break;
					}
				}
				else
				{
					if (vi.Version < dirVersion)
					{
						updateNeeded = true;
						break;
					}
				}
			}

			Version dbVersion;
			foreach (VersionItem vi in CydemexVersions)
			{
				dbVersion = GetDbVersion(vi.Version.Major, vi.Version.Minor);
				if (dbVersion == null)
				{
					updateNeeded = true;
					break;
				}
			}

			if (!updateNeeded)
			{
				UpgradeSqlServer();

				updateNeeded = ShouldExecutePostScriptsAgain();
			}


			return updateNeeded;
		}

		/// <summary>
		/// Overload for callers without a run: its own connection and no transaction.
		/// </summary>
		bool ShouldExecutePostScriptsAgain()
		{
			using (SqlConnection conn = CreateConnection())
			{
				conn.Open();

				return ShouldExecutePostScriptsAgain(conn, null);
			}
		}

		/// <summary>
		/// ExecuteScalar takes the first row's value; with no rows it returns null, and
		/// Convert.ToBoolean of null gives false.
		/// </summary>
		bool ShouldExecutePostScriptsAgain(SqlConnection connection, SqlTransaction transaction)
		{
			string res = string.Format("select RUN = case {0} when IsNull({0}, 0) then 1 else 0 end from BA_AGDAPS", "POST_TO_RUN");

			using (System.Data.SqlClient.SqlCommand sc = new System.Data.SqlClient.SqlCommand(res, connection, transaction))
			{
				sc.CommandTimeout = 0;
				return Convert.ToBoolean(sc.ExecuteScalar());
			}
		}

		/// <summary>
		/// Skriver info om vilken version som är högre
		/// </summary>
		private void DoCompareTopVersionsAndOutputInfo(Version db, Version cydemex)
		{
			if (db.CompareTo(cydemex) > 0)
			{
				OnInfo("Versionen i databasen är högre än skriptbasen.");

			}
			else if (db.CompareTo(cydemex) < 0)
			{
				OnInfo("Versionen i skriptbasen är högre än i databasen.");
			}
			else
			{
				OnInfo("Senaste versionen är samma både i databasen och i skriptbasen.");
			}
		}

		/// <summary>
		/// Kollar vilken version databasen anses befinna sig i
		/// </summary>
		public void CompareVersions()
		{
			Report.Clear();
			Report.ConnectEvents();
			OnInfo("Undersöker versionsinformation mellan databas och skriptbas.");

			try
			{
				mDBVersions = null;
				mCydemexVersions = null;

				//jämför sista versionen i db med sista i xml
				Version db = DbVersion.Version;
				Version cydemex = CydemexVersions[CydemexVersions.Count - 1].Version;

				DoCompareTopVersionsAndOutputInfo(db, cydemex);

				VersionMappings.Clear();

				//lista alla versioner som finns i db
				FillVersionMapList();

				//lista alla mappar som innehåller uppskriptningsfiler
				FillVersionMapListWithNonExistingVersionDirs();

				//skriv ut versionsskillnaden
				OutputVersionDifferences();
			}
			catch (Exception e)
			{
				OnError("Fel inträffade vid undersökning av versionsinformation mellan databas och skriptbas.", e);
				SaveReport();
			}
			finally
			{
				Report.DisconnectEvents();
			}
		}

		/// <summary>
		/// skriver ut versionsskillnaden
		/// </summary>
		private void OutputVersionDifferences()
		{
			OnInfo("Versionsjämförelse klar följande uppdateringar kommer att köras.");
			foreach (VersionMapping v in VersionMappings)
			{
				if (CancelExecution)
					break;
				if (v.DifferenceDirection == VersionDifferenceDirection.VersionDirToDb)
				{
					Version DirToVersion = v.DirToVersion;
					Version dbVersion = GetReleaseVersion(DirToVersion.Major, DirToVersion.Minor);
					if (dbVersion != null)
					{
						DirToVersion = dbVersion;
					}
					OnInfo("  [{0}] -> [{1}].", v.DirFromVersion, dbVersion);
				}
			}
		}

		/// <summary>
		/// Adds mappings for directories whose ToVersion major and minor have no database row,
		/// split at sync points. Example: a directory from 14.2.100 to 14.2.900 with sync points
		/// 14.2.300 and 14.2.600 gives 14.2.100 to 14.2.300, the next version to 14.2.600, and the
		/// next version to 14.2.900. When GetNextVersion returns null, no last mapping is added.
		/// </summary>
		private void FillVersionMapListWithNonExistingVersionDirs()
		{
			foreach (VersionDirectory dir in ScriptBase.VersionDirectories)
			{
				bool directoryExistInDB = false;
				foreach (VersionItem dbVersion in DbVersions)
				{
					Version v = dbVersion.Version;
					if (v.Major == dir.ToVersion.Major && v.Minor == dir.ToVersion.Minor)
					{
						directoryExistInDB = true;
						break;
					}
				}
				if (!directoryExistInDB)
				{
					List<SyncPoint> foundSyncPoints = GetSyncPointsInRange(dir.FromVersion, dir.ToVersion);

					// Sorted so each mapping covers from the previous sync point up to the next
					// one; the part past the last sync point gets a mapping of its own.
					foundSyncPoints.Sort();
					if (foundSyncPoints.Count == 0)
					{
						VersionMappings.Add(new VersionMapping(null, null, null, dir));
					}
					else
					{
						// Loop every SyncPoint and create VersionMappings for the parts between
						Version from = dir.FromVersion;
						foreach (SyncPoint sp in foundSyncPoints)
						{
							VersionMappings.Add(new VersionMapping(null, from, sp.Version, dir));
							from = Utils.GetNextVersion(dir, sp.Version);
						}
						if (from != null)
							VersionMappings.Add(new VersionMapping(null, from, dir.ToVersion, dir));
					}
				}
			}
		}

		/// <summary>
		/// One mapping per database version, tied to the first directory whose ToVersion has the
		/// same major and minor, or to no directory.
		/// </summary>
		private void FillVersionMapList()
		{
			foreach (VersionItem dbVersion in DbVersions)
			{
				Version v = dbVersion.Version;

				VersionMapping foundmap = null;
				foreach (VersionDirectory dir in ScriptBase.VersionDirectories)
				{
					if (v.Major == dir.ToVersion.Major && v.Minor == dir.ToVersion.Minor)
					{
						foundmap = new VersionMapping(v, null, null, dir);
						VersionMappings.Add(foundmap);
						break;
					}
				}
				if (foundmap == null)
				{
					foundmap = new VersionMapping(v, null, null, null);
					VersionMappings.Add(foundmap);
				}
			}
		}

		#region Subscribers Add/Remove methods
		/// <summary>
		/// Registrerar de subscribers som vill hålla reda på oförändrad progress fast att man lyssnar på reportern
		/// </summary>
		public override event ReportableEventHandler Info
		{
			// Each handler is added to both this instance and the validator, so it receives both
			// sources.
			add
			{
				base.Info += value;
				Validator.Info += value;
			}
			remove
			{
				base.Info -= value;
				Validator.Info -= value;
			}
		}

		/// <summary>
		/// Registrerar de subscribers som vill lyssna på progress eventet
		/// </summary>
		public override event ReportableEventHandler Debug
		{
			add
			{
				base.Debug += value;
				Validator.Debug += value;
			}
			remove
			{
				base.Debug -= value;
				Validator.Debug -= value;
			}
		}

		/// <summary>
		/// Registrerar de subscribers som vill hålla reda på progressbaren eventet
		/// </summary>
		public override event ReportableEventHandler Error
		{
			add
			{
				base.Error += value;
				Validator.Error += value;
			}
			remove
			{
				base.Error -= value;
				Validator.Error -= value;
			}
		}

		/// <summary>
		/// Subscriber export
		/// </summary>
		public override event ReportableEventHandler ItemFinished
		{
			add
			{
				base.ItemFinished += value;
				Validator.ItemFinished += value;
			}
			remove
			{
				base.ItemFinished -= value;
				Validator.ItemFinished -= value;
			}

		}

		public override event ReportableEventHandler ItemStarted
		{
			add
			{
				base.ItemStarted += value;
				Validator.ItemStarted += value;
			}
			remove
			{
				base.ItemStarted -= value;
				Validator.ItemStarted -= value;
			}

		}

		public override event ReportableEventHandler ProgressUpdate
		{
			add
			{
				base.ProgressUpdate += value;
				Validator.ProgressUpdate += value;
			}
			remove
			{
				base.ProgressUpdate -= value;
				Validator.ProgressUpdate -= value;
			}
		}
		public override event ReportableEventHandler Warn
		{
			add
			{
				base.Warn += value;
				Validator.Warn += value;
			}
			remove
			{
				base.Warn -= value;
				Validator.Warn -= value;
			}
		}
		#endregion

		/// <summary>
		/// Hitta alla synkpunkter som är mellan angiven from och to version.
		/// </summary>
		/// <param name="from">från version</param>
		/// <param name="to">till version, ska innehålla en build och ett revision nummer ej 0. ex. 13.1.2443.2345</param>
		/// <returns>Alla synkpunkter i en lista</returns>
		internal List<SyncPoint> GetSyncPointsInRange(Version from, Version to)
		{
			// Both ends inclusive, and results follow the sync manager's order; callers sort when
			// they need version order.
			List<SyncPoint> returnValue = new List<SyncPoint>();

			foreach (SyncPoint current in Syncmanager.SyncPoints)
			{
				if (current.Version.CompareTo(from) >= 0 && current.Version.CompareTo(to) <= 0)
					returnValue.Add(current);
			}
			return returnValue;
		}

		internal bool HasUnsyncedSyncPoint(VersionDirectory dir, List<SyncPoint> syncPointsUsed)
		{
			// True when some sync point within the directory's From to To range, both ends
			// inclusive, is missing from the used list.
			foreach (SyncPoint current in Syncmanager.SyncPoints)
			{
				if (current.Version.CompareTo(dir.FromVersion) >= 0 && current.Version.CompareTo(dir.ToVersion) <= 0 &&
					!syncPointsUsed.Contains(current))
					return true;
			}
			return false;
		}

		public object GetSetting(string name)
		{
			// Looks up a public settings property by exact, case-sensitive name; null when no
			// property matches.
			PropertyInfo[] infos = Settings.GetType().GetProperties();
			foreach (PropertyInfo pi in infos)
			{
				if (name.Equals(pi.Name))
				{
					return pi.GetValue(Settings, null);
				}
			}
			return null;
		}


		private static String GetOriginalUser(SqlConnection conn)
		{
			// SYSTEM_USER returns the login name of the connection.
			using (System.Data.SqlClient.SqlCommand comm = new System.Data.SqlClient.SqlCommand("select SYSTEM_USER", conn))
			{
				return comm.ExecuteScalar().ToString();
			}
		}

		private void OnSqlDebugHandler(object sender, SqlInfoMessageEventArgs e)
		{
			OnSqlServerInfoMessage(sender, e);
		}

		/// <summary>
		/// Backing delegate for SqlServerInfoMessage; Dispose sets it to null.
		/// </summary>
		private SqlInfoMessageEventHandler mSqlServerInfoMessage;

		public event SqlInfoMessageEventHandler SqlServerInfoMessage
		{
			add { mSqlServerInfoMessage += value; }
			remove { mSqlServerInfoMessage -= value; }
		}

		/// <summary>
		/// Handler attached to the run connection's InfoMessage during Execute; it does nothing
		/// when there are no subscribers.
		/// </summary>
		public virtual void OnSqlServerInfoMessage(object sender, SqlInfoMessageEventArgs ea)
		{
			if (mSqlServerInfoMessage != null)
				mSqlServerInfoMessage(sender, ea);
		}
	}
}
