using System;
using Plugin.ScriptEngine.Utilities;

namespace Plugin.ScriptEngine
{
    /// <summary>
    /// Anger vilken riktning som olikheter mellan två versioner av databastillstånd förhåller sig mellan versionsmapp och databas.
    /// </summary>
    public enum VersionDifferenceDirection
    {
        /// <summary>
        /// Versionsdifferensen beskriver situationen att databaslägesversionen är högre än ett givet versionsmapping. En omskriptning av databasen behöver INTE göras.
        /// </summary>
        DbToVersionDir,

        /// <summary>
        /// Versionsdifferensen beskriver situationen att databaslägesversionen är lägre än ett givet versionsmapping (IE versionsmappningens version är högre). IE denna situation indikerar att databasen behöver uppdateras.
        /// </summary>
        VersionDirToDb,

        /// <summary>
        /// Versionsdifferensen beskriver situationen att databaslägesversionen och värdet i versionsmappningen är lika. IE denna situation indikerar att databasen har ett oändrat tillstånd. En omskriptning av databasen behöver INTE göras.
        /// </summary>
        Equal
    }

    /// <summary>
    /// Representerar ett mappningsobjekt mellan versionsmappar och databasversion.
    /// </summary>
    public class VersionMapping
    {
        private Version m_DbVersion;
        private VersionDirectory m_VersionDir;
        private Version m_DirToVersion;
        private Version m_DirFromVersion;

        public VersionMapping(Version dbVersion, Version dirFromVersion, Version dirToVersion, VersionDirectory verDir)
        {
            m_DbVersion = dbVersion;
            m_VersionDir = verDir;
            m_DirToVersion = dirToVersion;
            m_DirFromVersion = dirFromVersion;
        }

        /// <summary>
        /// Create a new version with to version from the version directory (Last uppdate script)
        /// </summary>
        public Version DirToVersion
        {
            get
            {
                // An explicit to-version takes priority; otherwise the folder's highest script
                // version is used.
                return m_DirToVersion != null ? m_DirToVersion : this.VersionDir.ToVersion;
            }
        }
        /// <summary>
        /// Create a new version with from version of this mapping
        /// </summary>
        public Version DirFromVersion
        {
            get
            {
                // Without an explicit from-version this uses FromVersion, which in turn calls
                // DirToVersion.
                return m_DirFromVersion != null ? m_DirFromVersion : this.FromVersion;
            }
        }

        /// <summary>
        /// Hämtar den högsta versionsnivån i denna mappning, med omnämnt av eventuell saknad befintlig databasversion.
        /// </summary>
        public Version ToVersion
        {
            get
            {
                switch (this.DifferenceDirection)
                {
                    case VersionDifferenceDirection.VersionDirToDb:
                        return this.DirToVersion;

                    case VersionDifferenceDirection.DbToVersionDir:
                    case VersionDifferenceDirection.Equal:
                    default:
                        return this.DbVersion;
                }
            }
        }

        /// <summary>
        /// Hämtar den lägsta versionsnivån i denna mappning, med omnämnt av eventuell saknad befintlig databasversion.
        /// </summary>
        public Version FromVersion
        {
            get
            {
                if (DifferenceDirection == VersionDifferenceDirection.VersionDirToDb)
                    return HasDbVersion ? Utils.GetNextVersion(this.VersionDir, new Version(DirToVersion.Major, DirToVersion.Minor, DbVersion.Build, DbVersion.Revision)) : VersionDir.FromVersion;
                else if (DifferenceDirection == VersionDifferenceDirection.DbToVersionDir)
                    return HasVersionDir ? new Version(DbVersion.Major, DbVersion.Minor, DirToVersion.Build, DirToVersion.Revision) : new Version(0, 0, 0, 0);
                else
                    return this.DbVersion;
            }
        }

        /// <summary>
        /// Hämtar noden i mappningen som representerar aktuell databaskomponent.
        /// </summary>
        public Version DbVersion
        {
            get { return m_DbVersion; }
        }

        /// <summary>
        /// Hämtar noden i mappningen som representerar aktuell katalogkomponent.
        /// </summary>
        public VersionDirectory VersionDir
        {
            get { return m_VersionDir; }
        }

        /// <summary>
        /// Anger hur den semantiska innebörden i skillnaden mellan katalogversion och databasversion.
        /// </summary>
        public VersionDifferenceDirection DifferenceDirection
        {
            get { return this.GetDifferenceDirection(); }
        }

        /// <summary>
        /// Hämtar en indikering ifall aktuell mappning har en giltig databasversionsnod.
        /// </summary>
        public bool HasDbVersion
        {
            get { return this.DbVersion != null; }
        }

        /// <summary>
        /// Hämtar en indikering ifall aktuell mappning har en katalogsektion.
        /// </summary>
        public bool HasVersionDir
        {
            get { return this.VersionDir != null; }
        }

        /// <summary>
        /// Indikerar ifall specificerat mappningsobjekt har en effektiv ändring mellan version och objektet representerar en fysik sektion i både databasläge och versionsläge. Alltså HasDbVersion && HasVersionDir.
        /// </summary>
        public bool HasDifference
        {
            get
            {
                // A side that is missing always counts as a difference.
                if (this.DbVersion == null || this.VersionDir == null)
                    return true;

                return (this.DbVersion.CompareTo(this.DirToVersion) != 0);
            }
        }

        /// <summary>
        /// Räknar ut längden mellan två uppdateringsnivåer.
        /// </summary>
        public Version GetDifference()
        {
            if (this.DbVersion == null || this.VersionDir == null)
                return null;

            int major = Math.Abs(DirToVersion.Major - DbVersion.Major);
            int minor = Math.Abs(DirToVersion.Minor - DbVersion.Minor);
            int build = Math.Abs(DirToVersion.Build - DbVersion.Build);
            int revision = Math.Abs(DirToVersion.Revision - DbVersion.Revision);

            return new Version(major, minor, build, revision);
        }

        /// <summary>
        /// Hämta den semantiska innebörden i ändringen vid versionsjämförelse.
        /// </summary>
        private VersionDifferenceDirection GetDifferenceDirection()
        {
            // If neither side is present, the comparison below throws on a null DbVersion.
            if (HasDbVersion && !HasVersionDir)
                return VersionDifferenceDirection.DbToVersionDir;
            else if (!HasDbVersion && HasVersionDir)
                return VersionDifferenceDirection.VersionDirToDb;

            if (this.DbVersion.CompareTo(this.DirToVersion) < 0)
                return VersionDifferenceDirection.VersionDirToDb;
            else if (this.DbVersion.CompareTo(this.DirToVersion) > 0)
                return VersionDifferenceDirection.DbToVersionDir;
            return VersionDifferenceDirection.Equal;

        }

        private string GetDirectionHelper()
        {
            if (this.DifferenceDirection == VersionDifferenceDirection.DbToVersionDir)
                return "=>";
            else if (this.DifferenceDirection == VersionDifferenceDirection.VersionDirToDb)
                return "<=";
            else
                return "<=>";
        }

        public override string ToString()
        {
            return this.ToVersion.ToString();
        }

        /// <summary>
        /// Returnerar en sträng som anger aktuell riktning mellan från databasen till katalogen.
        /// </summary>
        public string GetDirectionAsString()
        {
            switch (this.DifferenceDirection)
            {
                case VersionDifferenceDirection.VersionDirToDb:
                    return "Databasen behöver updateras.";

                case VersionDifferenceDirection.Equal:
                    return "Databasen och versionsmappen har samma version.";

                case VersionDifferenceDirection.DbToVersionDir:
                    return "Databasen har högre version än versionsmappen.";

                default:
                    return "Okänd mappningsstatus.";
            }
        }
    }
}
