/*
 * Represents one version directory (Pre, Post or an x.y folder), gathers its update items and runs
 * them against a shared connection and transaction. InitUpdateItems must run first: it enumerates
 * the files, optionally narrows them by a run filter, creates each item, sets its ParentDirectory,
 * initializes it and sorts the list. Execute then walks the items of a requested range and can
 * replace the caller's transaction through its ref parameter when committing per item, around a
 * specially named item, or when synchronizing. FromVersion and ToVersion derive the directory's
 * bounds from the items' versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ScriptEngineInterface;
using Plugin.ScriptEngine.Interfaces;
using System.Data.SqlClient;
using Plugin.ScriptEngine.Utilities;
using Cydemex.Script.Common;

namespace Plugin.ScriptEngine
{
    public enum VersionDirectoryType
    {
        /// <summary>
        /// Objektet är katalogen Pre.
        /// </summary>
        Pre,
        /// <summary>
        /// Objektet är en vanlig katalog med version X.Y.
        /// </summary>
        Normal,
        /// <summary>
        /// Objektet är katalogen Post
        /// </summary>
        Post
    }

    /// <summary>
    /// Representerar en katalog som innehåller scriptfiler med version X.Y .
    /// </summary>
    public class VersionDirectory : Reportable
    {
        #region Private

        /// <summary>
        /// Both bounds are recomputed by FromVersion and ToVersion on each read; InitUpdateItems
        /// sets them to null.
        /// </summary>
        private Version m_FromVersion = new Version(0, 0, 0, 0);
        private Version m_ToVersion = new Version(0, 0, 0, 0);
        private DirectoryInfo m_Dir;
        private VersionDirectoryType m_DirType;
        private UpdateItemList m_UpdateItems;
        private ScriptBase m_ParentScript;
        /// <summary>
        /// Trimmed run filter entries, built on first use; later changes to the settings' filter
        /// are not seen.
        /// </summary>
        private List<string> m_FilterItems;
        #endregion


        public VersionDirectory(DirectoryInfo dir, ScriptBase parent)
        {
            m_Dir = dir;
            m_ParentScript = parent;
            m_UpdateItems = new UpdateItemList();
            m_DirType = VersionDirectoryType.Normal;
        }

        public VersionDirectory(DirectoryInfo dir, ScriptBase parent, VersionDirectoryType type)
        {
            m_Dir = dir;
            m_ParentScript = parent;
            m_UpdateItems = new UpdateItemList();
            m_DirType = type;

        }

        #region Metoder
        /// <summary>
        /// Räknar hur många updateitems som finns med uppdateringsnumret "from" till och med "to" i katalogen.
        /// </summary>
        internal int CountUpdateItems(Version from, Version to)
        {
            int count = 0;
            // Enumerates the same range as Execute, so the progress total covers that range before
            // the run filter is applied.
            foreach (IUpdateItem scriptFile in this.UpdateItems.GetUpdateItems(from, to))
            {
                count++;
            }
            return count;
        }

        public static bool IsValidVersionDirName(string name, VersionDirectoryType type)
        {
            switch (type)
            {
                // Requires digits, a dot and digits, e.g. "3.2" or "10.14"; "3.2.1" and "v3.2"
                // fail.
                case VersionDirectoryType.Normal:
                    /*
                    024: Version directories with x.y notation REQUIRED!
                    */
                    return (Regex.Matches(name, @"^\d+\.\d+$").Count > 0);
                case VersionDirectoryType.Pre:
                    // Case-insensitive, so "pre" and "PRE" also qualify.
                    return (String.Compare(name, "Pre", true) == 0);
                case VersionDirectoryType.Post:
                    return (String.Compare(name, "Post", true) == 0);
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Connection and transaction are passed by ref because this method may finish the current
        /// transaction and begin a new one; the caller must go on with the values left in them.
        /// </summary>
        public void Execute(ref SqlConnection connection, ref SqlTransaction transaction, Version from, Version to)
        {
            try
            {
                OnItemStarted();
                // At least 1, so the progress division never divides by zero when the range is
                // empty.
                float totalItems = Math.Max(this.CountUpdateItems(from, to), 1);
                float currentItem = 0;

                foreach (IUpdateItem scriptFile in this.UpdateItems.GetUpdateItems(from, to))
                {
                    // Checked before each item, so the item already running always completes.
                    if (ParentScriptBase.ParentScriptEngine.CancelExecution)
                        break;

                    // Case: #77 check if the item is accepted to run or not as defined in filter
                    if (!AcceptedOnFilter(scriptFile))
                        continue;

                    // For normal directories the file path and version are recorded inside the
                    // current transaction before the script runs.
                    if (DirType == VersionDirectoryType.Normal && scriptFile is UpdateScript)
                    {
                        Utils.SetVersionFileName(connection, transaction, ((UpdateScript)scriptFile).File.FullName, scriptFile.Version);
                    }

                    TransactedSqlExecuter sqlExecuter = new TransactedSqlExecuter(connection, transaction);

                    // An item with exactly this name runs outside the shared transaction: the
                    // current one is finished first and a new one begins afterwards, so its work
                    // is not rolled back with later items.
                    if (scriptFile.Name == "Indexombyggnad")
                    {
                        this.ParentScriptBase.ParentScriptEngine.FinishTransaction(transaction);
                        scriptFile.Execute(ParentScriptBase.ParentScriptEngine, sqlExecuter);
                        transaction = connection.BeginTransaction();
                    }
                    else
                    {
                        scriptFile.Execute(ParentScriptBase.ParentScriptEngine, sqlExecuter);
                    }

                    // A committed or rolled-back SqlTransaction reports a null Connection, so this
                    // catches an item that ended the transaction on its own.
                    if (transaction.Connection == null || transaction.Connection != connection)
                        throw new Exception(string.Format("Ett uppdateringsobjekt har avslutat aktuell transaktion utan att kasta ett exception till skriptmotorn. Detta är felaktigt beteende varför skriptningen terminerar. Aktuellt skript är {0}, fil {1}", scriptFile.Name, scriptFile.File.FullName));

                    // The stored database version advances after each normal item within the same
                    // transaction, so it is committed together with that item's changes.
                    if (DirType == VersionDirectoryType.Normal) //not for Pre and Post
                        Utils.UpdateVersion(connection, transaction, scriptFile.Version, false, string.Empty);

                    // With CommitPerItem every item is committed on its own and a fresh
                    // transaction starts for the next one.
                    if (ParentScriptBase.ParentScriptEngine.Settings.CommitPerItem)
                    {
                        this.ParentScriptBase.ParentScriptEngine.FinishTransaction(transaction);
                        transaction = connection.BeginTransaction();
                    }

                    //Update the main transaction because we might have saved the transaction above
                    transaction = this.ParentScriptBase.ParentScriptEngine.SynchronizeToSyncPoint(connection, transaction, scriptFile.Version);
 
                    // Reports items started/total, e.g. 3 items give 0, 1/3 and 2/3; items skipped
                    // by the filter do not advance it.
                    float percentDoneInDir = currentItem / totalItems;
                    OnProgressUpdate(percentDoneInDir);
                    currentItem++;
                }
                OnItemFinished();
            }
            catch (Exception ex)
            {
                // Pre and Post versions have fixed major and minor parts, so only their Build
                // numbers are logged for them.
                if (DirType == VersionDirectoryType.Normal)
                    OnError("Fel vid exekvering av skriptmapp [{0}], version {1}-{2}.", ex, Name, from, to);
                else
                    OnError("Fel vid exekvering av skriptmapp [{0}], version {1}-{2}.", ex, Name, from.Build, to.Build);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

 


        public bool InitUpdateItems(string RunFilter)
        {
            OnInfo("Söker efter uppdateringsobjekt i [{0}]", m_Dir.Name);
            // The properties recompute both bounds from the items.
            m_FromVersion = null;
            m_ToVersion = null;

            this.UpdateItems.Clear();
            bool hasUpdateItems = false;

            UpdateItemFileEnumerator scriptFiles = new UpdateItemFileEnumerator(m_Dir, this);

            foreach (FileInfo verScriptFile in scriptFiles)
            {
            // Here the filter is matched as a case-insensitive suffix of "dir\file" built with
            // Path.Combine, so "Ver_15.sql" and "3.2\Ver_15.sql" both keep "3.2\Ver_15.sql";
            // Execute applies the settings filter again with exact matching.
            if (RunFilter != null)
                { //avoid loading updateitems not part of RunFilter
                if (!Path.Combine(m_Dir.Name, verScriptFile.Name).EndsWith(RunFilter, StringComparison.InvariantCultureIgnoreCase))
                    continue;
                }

                // The factory may return null for files it does not turn into items; those files
                // are skipped.
                IUpdateItem item = UpdateItemFactory.CreateItem(verScriptFile, this);
                if (item != null)
                {
                    hasUpdateItems = true;
                    m_UpdateItems.Add(item);
                    // Must precede Initialize, which reads the directory's type and name to derive
                    // the item's version.
                    item.ParentDirectory = this;
                    item.Initialize();
                }
            }

            // Items are IComparable; scripts compare by version.
            this.UpdateItems.Sort();
            var f = this.FromVersion;
            var t = this.ToVersion;

            return hasUpdateItems;
        }

        public override string ToString()
        {
            return Name;
        }

        #endregion


        #region Properties
        /// <summary>
        /// Anger vilken typ av versionsmapp detta objekt representerar.
        /// </summary>
        public VersionDirectoryType DirType
        {
            get { return m_DirType; }
            set { m_DirType = value; }
        }

        /// <summary>
        /// Den katalog som detta objekt innehåller filer ifrån.
        /// </summary>
        public DirectoryInfo Dir
        {
            get { return m_Dir; }
        }

        /// <summary>
        /// Lista med assemblies som skall köras i denna katalog.
        /// </summary>
        public UpdateItemList UpdateItems
        {
            get { return m_UpdateItems; }
        }

        /// <summary>
        /// Hämtar den lägsta versionen av uppdateringsobjekten i denna katalog.
        /// </summary>
        public Version FromVersion
        {
            get
            {
                if (this.UpdateItems.Count > 0)
                {
                    IUpdateItem lowestItem = this.UpdateItems[0];

                    foreach (IUpdateItem item in this.UpdateItems)
                    {
                        if (item.Version.CompareTo(lowestItem.Version) < 0)
                            lowestItem = item;
                    }
                    if (DirType == VersionDirectoryType.Normal)
                        m_FromVersion = new Version(Dir.Name + "." + lowestItem.Version.Build.ToString() + "." + lowestItem.Version.Revision.ToString());
                    else if (DirType == VersionDirectoryType.Pre)
                        m_FromVersion = new Version(String.Format("{0}.{1}.{2}.{3}", "0", "0", lowestItem.Version.Build.ToString(), lowestItem.Version.Revision.ToString()));
                    else if (DirType == VersionDirectoryType.Post)
                        m_FromVersion = new Version(String.Format("{0}.{1}.{2}.{3}", Int32.MaxValue, Int32.MaxValue, lowestItem.Version.Build.ToString(), lowestItem.Version.Revision.ToString()));

                    return m_FromVersion;
                }
                else
                {
                    return new Version(0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// Hämtar den högsta versionen av uppdateringsobjekten i denna katalog.
        /// </summary>
        public Version ToVersion
        {
            get
            {
                if (this.UpdateItems.Count > 0)
                {
                    IUpdateItem highestItem = this.UpdateItems[0];
                    foreach (IUpdateItem item in this.UpdateItems)
                    {
                        if (item.Version.CompareTo(highestItem.Version) > 0)
                            highestItem = item;
                    }
                    // Same rebuild as FromVersion, using the highest item instead.
                    if (DirType == VersionDirectoryType.Normal)
                        m_ToVersion = new Version(Dir.Name + "." + highestItem.Version.Build.ToString() + "." + highestItem.Version.Revision.ToString());
                    else if (DirType == VersionDirectoryType.Pre)
                        m_ToVersion = new Version(String.Format("{0}.{1}.{2}.{3}", "0", "0", highestItem.Version.Build.ToString(), highestItem.Version.Revision.ToString()));
                    else if (DirType == VersionDirectoryType.Post)
                        m_ToVersion = new Version(String.Format("{0}.{1}.{2}.{3}", Int32.MaxValue, Int32.MaxValue, highestItem.Version.Build.ToString(), highestItem.Version.Revision.ToString()));


                    return m_ToVersion;
                }
                else
                {
                    return new Version(0, 0, 0, 0);
                }
            }
        }

        public ScriptBase ParentScriptBase
        {
            get { return m_ParentScript; }
        }

        public override string Name
        {
            get
            {
                return Dir.Name;
            }
        }

        public bool HasFilter
        {
            get
            {
                // Read from the engine settings on every call.
                return !string.IsNullOrEmpty(this.ParentScriptBase.ParentScriptEngine.Settings.RunFilter);
            }
        }

        private bool AcceptedOnFilter(IUpdateItem item)
        {
            if (!this.HasFilter)
                return true;

            //Create item cache
            if (m_FilterItems == null)
                m_FilterItems = new
                    List<string>(ParentScriptBase.ParentScriptEngine.Settings.RunFilter.Split(
                    new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()));

            // Exact, case-sensitive match against "dir\file": filter "3.2\Ver_15.sql,
            // 3.2\Ver_16.sql" accepts only those two files of directory "3.2".
            string path = this.Dir.Name + '\\' + item.File.Name;
            return m_FilterItems.Contains(path);
        }

        #endregion


        /// <summary>
        /// Kontrollerar om mellan angiven from-to version enbart finns uppdateringsobjekt som är korrigeringar (alltså måste ha två delversioner).
        /// </summary>
        internal bool AllCorrections(Version from, Version to)
        {
            // An empty range returns true.
            bool result = true;
            foreach (IUpdateItem scriptFile in this.UpdateItems.GetUpdateItems(from, to))
            {
                result = result && scriptFile.IsCorrection;
            }

            return result;
        }
    }
}
