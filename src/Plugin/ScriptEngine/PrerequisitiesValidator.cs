/*
 * Runs the checks that must pass before an upgrade run starts: checks on the database, on the
 * script base on disk and on the version lists held by Main. CheckPreRequisites is the public
 * entry point. It calls each check that its setting enables, in a fixed order, and the first check
 * that fails throws, which stops the rest. Most checks first report every problem through OnWarn
 * and then throw one summary exception, so the log holds the details and the exception holds the
 * verdict. Only the connection check uses the caller's connection and transaction; the backup
 * check opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ScriptEngineInterface;
using System.IO;
using System.Data;
using Plugin.ScriptEngine.Interfaces;
using Plugin.ScriptEngine.Utilities;
using System.Data.SqlClient;

namespace Plugin.ScriptEngine
{
    public class PrerequisitiesValidator : Reportable
    {
        /// <summary>
        /// The Main instance that all state is read through: settings, script base, version lists
        /// and mappings. It must be set before any check runs.
        /// </summary>
        private Main _scriptEngine;

        /// <summary>
        /// Constructor taking initial values for properties
        /// </summary>
        /// <param name="ScriptEngine">Reference to base class instance.</param>
        public PrerequisitiesValidator(Main ScriptEngine)
        {
            _scriptEngine = ScriptEngine;
        }

        public override string Name
        {
            get { return "Validerare"; }
        }

        public ScriptBase ScriptBase
        { 
            get { return this.ScriptEngine.ScriptBase; }
        }

        public Main ScriptEngine
        {
            get { return _scriptEngine; }
            set { _scriptEngine = value; }
        }

        public ScriptEngineSettings Settings
        {
            get { return this.ScriptEngine.Settings; }
        }

        /// <summary>
        /// Runs the stored procedure inside the caller's transaction only when object_id finds it,
        /// so a database without the procedure is not an error. The 5-second timeout makes a
        /// blocked call fail quickly instead of holding up the run.
        /// </summary>
        private void PreRequisiteSettings(SqlConnection activeConnection, SqlTransaction transaction)
        {

            using (SqlCommand command = new SqlCommand("if object_id('spiSkriptMotorLasMekanism') is not null exec spiSkriptMotorLasMekanism"
                                        , activeConnection
                                        , transaction))
            {
                command.CommandTimeout = 5;
                command.ExecuteNonQuery();
            }
        
        }


        /// <summary>
        /// Method for verifying that a database looks as expected
        /// </summary>
        public void CheckPreRequisites( SqlConnection connection, SqlTransaction transaction )
        {
            OnInfo("Kontrollerar krav inför uppskriptning.");

            // The checks run in this order, and each is skipped when its setting is off. A thrown
            // exception skips all later checks, so, for example, a checksum mismatch means the
            // backup date is never read.
            try
            {
                // The connection check needs both the setting and Main's ValidateOtherConnections
                // to be true.
                if (this.ScriptEngine.Settings.CheckConnections && this.ScriptEngine.ValidateOtherConnections)
                    CheckConnection(connection, transaction);
				
                if (this.ScriptEngine.Settings.CheckVersionGaps)
                    CheckVersioningGaps();
				
                if (this.ScriptEngine.Settings.CheckOldCydemexScripts)
                    CheckOldCydemexScripts();
				
                if ( this.ScriptEngine.Settings.CheckOldVersionInfo )
                    ValidateOldData();
				
                if (this.ScriptEngine.Settings.CheckScriptBaseIntegrity)
                    ValidateScriptBaseIntegrity();

                if ( this.ScriptEngine.Settings.ValidateCheckSum )
                    CheckChecksum();

                if( Settings.CheckLastBackupDate )
                    CheckLastBackupDate( 1 );

            }
            catch (Exception exception)
            {
                // Logged here and rethrown with a bare throw, so the caller still receives the
                // original exception and its stack.
                this.OnError(exception.Message, exception);
                throw;
            }

            this.OnInfo("Krav uppfyllda.");
        }

        /// <summary>
        /// Compares the checksum Main computes over the update files with the value stored in the
        /// version file. Any mismatch throws at once; no warning is logged first, so the exception
        /// text is the only report.
        /// </summary>
        private void CheckChecksum()
        {
            // check if all is good
            bool checkSumIsValid = ScriptEngine.CalculateCheckSum()
                    .Equals(VersionItem.ReadVersionFileCheckSum( this.Settings.VersionFilePath ));

            // Distribution checksum have to be correct
            if( !checkSumIsValid )
                throw new Exception("Checksumman stämmer inte, dina uppdateringsfiler skiljer sig från vad som levererats från Cydemex.");
        }

        /// <summary>
        /// Returns false at the first mapping whose script-base directory still has to be applied
        /// to the database (VersionDirToDb) but whose from major.minor is not a release version in
        /// Main. Equal mappings that have no release version are skipped, and Equal mappings that
        /// have one fall through without effect, so only VersionDirToDb mappings can fail. Example:
        /// a directory from 2011.1 that is ahead of the database, while 2011.1 is not a release
        /// version, gives a warning and false.
        /// </summary>
        private bool CheckVersionMappings()
        {
            bool result = true;
            foreach (VersionMapping versionMapping in ScriptEngine.VersionMappings)
            {
                // only control version mapping where there is a real database version or if there is an owerride in the server versions file
                if (versionMapping.DifferenceDirection == VersionDifferenceDirection.Equal
                    && !ScriptEngine.HasReleaseVersion(versionMapping.DbVersion.Major, versionMapping.DbVersion.Minor))
                    continue;


                if (versionMapping.DifferenceDirection == VersionDifferenceDirection.VersionDirToDb
                    && !ScriptEngine.HasReleaseVersion(versionMapping.DirFromVersion.Major, versionMapping.DirFromVersion.Minor))
                {

                    this.OnWarn("Det finns versioner i skriptbasen som behöver uppdateras men de är ej med i CydemexServerversions.xml");
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks for script-base directories whose FromVersion has the item's major.minor, and
        /// judges the item by the last such directory. A ToVersion above the item's version warns
        /// that the extra items will not run and fails; an equal one passes; a lower one fails.
        /// Example: item 2010.1.5.0 passes with a directory from 2010.1 to 2010.1.5.0, and fails
        /// with one ending at 2010.1.4.0 or when no directory starts at 2010.1. Every failure also
        /// warns that update items are missing.
        /// </summary>
        private bool ValidateVersionItemInScriptBaseDirs(VersionItem cydemexServerVersionInfo)
        {
            bool result = false;
            foreach (VersionDirectory scriptBaseDir in this.ScriptBase.VersionDirectories)
            {
                if( scriptBaseDir.FromVersion.Major == cydemexServerVersionInfo.Version.Major
                    && scriptBaseDir.FromVersion.Minor == cydemexServerVersionInfo.Version.Minor
                    )
                {
                    if( scriptBaseDir.ToVersion.CompareTo(cydemexServerVersionInfo.Version) > 0 )
                    {
                        this.OnWarn("Det finns fler uppdateringsobjekt i versionsmapp [{0}] än CydemexServerVersions.xml anger, dessa kommer ej att exekveras.", scriptBaseDir.Name);
                        result = false;
                    }
                    else if (scriptBaseDir.ToVersion.CompareTo(cydemexServerVersionInfo.Version) == 0)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }

                }
            }

            if( !result )
            {
                this.OnWarn("Saknar uppdateringsobjekt för att kunna uppdatera version [{0}]", cydemexServerVersionInfo.Version);
            }
            return result;        
        }

        /// <summary>
        /// Combines the mapping check with a check for each required version in Main's
        /// CydemexVersions, and throws once at the end if anything failed.
        /// </summary>
        private void ValidateScriptBaseIntegrity()
        {
            this.OnInfo("Kontrollerar skriptbasens integritet.");

            bool valid = CheckVersionMappings();


            Version preTo = this.ScriptBase.Pre.ToVersion;
            Version postTo = this.ScriptBase.Post.ToVersion;

            foreach (VersionItem cydemexServerVersionInfo in this.ScriptEngine.CydemexVersions)
            {
                
                // The Pre and Post directories must reach at least the build that each required
                // version demands. For example, a Post directory ending at build 7 fails an item
                // that requires Post 9, and the loop stops at once.
                if (preTo.Build < cydemexServerVersionInfo.Pre
                    || postTo.Build < cydemexServerVersionInfo.Post)
                {
                    this.OnWarn("Förbehandlings (t.o.m. v{0}) eller efterbehandlingsobjekt (t.o.m. v{1}) som krävs saknas.", cydemexServerVersionInfo.Pre, cydemexServerVersionInfo.Post);
                    valid = false;
                    break;
                }
                
                // Because && short-circuits, once valid is false (including from
                // CheckVersionMappings) no directory check runs, and the loop ends after the first
                // item.
                valid = valid && ValidateVersionItemInScriptBaseDirs(cydemexServerVersionInfo);

                // exit for loop if no longer true and some version item dir is missing (more versionItems will not matter...)
                if( !valid )
                    break;
            }

            if( !valid )
            {
                throw new Exception("Det finns felaktigheter bland skriptbasens objekt, uppskriptningen kan ej fortsätta.");
            }
        }

        /// <summary>
        /// Walks the database's version history in the order Main supplies it. Between neighbouring
        /// entries the major may stay the same or rise by one, and the minor may move by at most
        /// one either way. A larger jump, such as 2008.1 to 2010.1, warns and ends the walk. Each
        /// entry visited must also pass HasMajorMinor and have minor 1 or 2; a failure there makes
        /// the method throw after the walk.
        /// </summary>
        private void ValidateOldData()
        {
            this.OnInfo("Kontrollerar tidigare versionsnummer.");
            Version previous = null;
            bool error = false;
            foreach (VersionItem dbVersion in ScriptEngine.DbVersions)
            {
                Version versionNr = dbVersion.Version;

                if (previous != null)
                {
                    int dMinor = versionNr.Minor - previous.Minor;
                    int dMajor = versionNr.Major - previous.Major;
                    if (dMajor != 1 && dMajor != 0)
                    {
                        this.OnWarn("Databasversionerna innehåller felaktigheter vid [{0}] och [{1}]. Observera att den nya skriptmotorn fungerar endast från och med en databas korrekt skriptad till version 2007.1.9.0.", previous, versionNr);
                        break;
                    }


                    if(dMinor != 0 && dMinor !=-1 && dMinor != 1)
                    {
                        this.OnWarn("Databasversionerna innehåller felaktigheter vid [{0}] och [{1}]. Observera att den nya skriptmotorn fungerar endast från och med en databas korrekt skriptad till version 2007.1.9.0.", previous, versionNr);
                        break;
                    }
                }

                // error never resets once set, and through || it also skips further HasMajorMinor
                // calls and their warnings.
                error = error || !this.HasMajorMinor(versionNr, ScriptEngine.CydemexVersions);

                bool isBetweenBuilds = dbVersion.Version.Minor == 1 || dbVersion.Version.Minor == 2;
                error = error || !isBetweenBuilds;

                previous = versionNr;
            }

            if (error)
            {
                throw new Exception("Det finns felaktigheter bland databasversionerna, uppskriptningen kan ej fortsätta.");
            }
        }


        /// <summary>
        /// Accepts any version with a major below 2009, and every 2009 version except 2009.2,
        /// without further checks. Any other version must match an accepted entry with the same
        /// major.minor and be no higher than it. For example, 2010.1.9.0 passes against 2010.1.12.0
        /// but fails, with a warning, against 2010.1.5.0. The first entry with the same major.minor
        /// decides. When no entry matches, the version is accepted only if Main lists it as a
        /// release version.
        /// </summary>
        private bool HasMajorMinor(Version version, List<VersionItem> cydemexAccepteredVersions)
        {
            if (version.Major <= 2009)
            {
                if (version.Major != 2009 || version.Minor != 2)
                {
                    return true;
                }
            }
            foreach (VersionItem dbVersion in cydemexAccepteredVersions)
            {
                if (version.Major == dbVersion.Version.Major
                    && version.Minor == dbVersion.Version.Minor
                    && version.CompareTo(dbVersion.Version) <= 0)
                {
                    return true;
                }

                if (version.Major == dbVersion.Version.Major
                    && version.Minor == dbVersion.Version.Minor
                    && version.CompareTo(dbVersion.Version) > 0)
				{
                    this.OnWarn("Version [{0}] i databasen är högre än [{1}] angiven i versionsfilen.", version, dbVersion.Version);
					return false;
				}
            }

            if (!ScriptEngine.HasReleaseVersion(version.Major, version.Minor))
            {
                this.OnWarn("Version [{0}] i databasen har ingen motsvarande definition i CydemexServerVersions.xml.", version.Major + "." + version.Minor);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks for numbering gaps in the Pre directory up to Main's CydemexPre, in the Post
        /// directory up to CydemexPost, and in each mapped version directory across its own range.
        /// Once a gap is found, the || skips all later directories, so only the first gap is warned
        /// about before the throw.
        /// </summary>
        private void CheckVersioningGaps()
        {
            this.OnInfo("Kontrollerar uppdateringsobjektens löpnummer.");
            bool error = this.CheckGapsInVersionedItems(this.ScriptBase.Pre, ScriptBase.Pre.FromVersion, ScriptEngine.CydemexPre);
            error = error || this.CheckGapsInVersionedItems(this.ScriptBase.Post, ScriptBase.Post.FromVersion, ScriptEngine.CydemexPost);

            foreach (VersionMapping map in ScriptEngine.VersionMappings)
            {
                if (!map.HasVersionDir)
                    continue;

                VersionDirectory updateDir = map.VersionDir;
                error = error || this.CheckGapsInVersionedItems(updateDir, updateDir.FromVersion, updateDir.ToVersion);

                if (error)
                    break;
            }

            if (error)
            {
                throw new Exception("Det saknas uppdateringsobjekt, uppskriptningen kan ej fortsätta.");
            }
        }

        /// <summary>
        /// Compares each item with the one before it, in the order GetUpdateItems yields them.
        /// Within a build the revision must rise by exactly one; across builds the build must rise
        /// by exactly one, with any revision. Examples: 5.0 then 5.1 passes, 5.0 then 5.2 is a gap,
        /// 5.1 then 6.0 passes, 5.0 then 7.0 is a gap, and a falling build is a gap. Returns true
        /// at the first gap, and false when there are zero or one items.
        /// </summary>
        private bool CheckGapsInVersionedItems(VersionDirectory parentDir, Version versionFrom, Version versionTo)
        {
            Version previousVersion = null;

            foreach (IUpdateItem updateItem in parentDir.UpdateItems.GetUpdateItems(versionFrom, versionTo))
            {
                if (previousVersion == null)
                {
                    previousVersion = updateItem.Version;
                    continue;
                }
                int indicator = updateItem.Version.Build - previousVersion.Build;
                int revisionInd = updateItem.Version.Revision- previousVersion.Revision;

                if (indicator == 0 && revisionInd != 1 )
				{
                    this.OnWarn("Det finns ett versionsgap mellan version [{0}] och [{1}] i skriptbasen.", previousVersion, updateItem.Version);
					return true;
				}
                else
                if (indicator != 0 && indicator != 1)
                {
                    this.OnWarn("Det finns ett versionsgap mellan version [{0}] och [{1}] i skriptbasen.", previousVersion, updateItem.Version);
                    return true;
                }
                previousVersion = updateItem.Version;
            }

            return false;
        }

        /// <summary>
        /// Lists all sessions and flags each one that meets every condition: it is not this
        /// session, it is on the configured database, its host name does not start with this
        /// machine's name (ignoring case), and its SPID is above 50. Every flagged session is
        /// warned about before the single exception, so the log names all of them.
        /// </summary>
        private void CheckConnection( SqlConnection connection, SqlTransaction transaction)
        {
            this.OnInfo("Kontrollerar aktiva inloggningar mot SQL servern.");

            
            List<ActiveDbConnection> logins = ActiveDbConnection.GetActiveUsers( connection, transaction );
            int currentSPID = ActiveDbConnection.GetCurrentSPID( connection, transaction );

            bool warnings = false;

            foreach (ActiveDbConnection login in logins)
            {
                if (login.SPID != currentSPID
                    && login.Database.Equals(this.Settings.Database)
                    && !login.Host.StartsWith( System.Environment.MachineName, StringComparison.CurrentCultureIgnoreCase )
                    && login.SPID > 50
                    )
                {
                    warnings = true;
                    this.OnWarn("Användaren [{0}] är inloggad från datorn [{1}] med programmet [{2}] och kan orsaka problem vid uppdateringen.", login.Login, login.Host, login.ProgramName);
                }
            }

            if (warnings)
            {
                throw new Exception("Det finns andra användare inloggade mot databasen, skriptningen kan inte påbörjas.");
            }
        }

        /// <summary>
        /// Pre and Post are always scanned, but mapped version directories are scanned only when
        /// they start at major 2008 or later. The first failure ends the scan through || and the
        /// break.
        /// </summary>
        private void CheckOldCydemexScripts()
        {
            this.OnInfo("Kontrollerar så att inga skript av äldre typ existerar.");
            bool error = CheckOldCydemexScripts(this.ScriptBase.Pre, ScriptBase.Pre.FromVersion, ScriptEngine.CydemexPre);
            error = error || CheckOldCydemexScripts(this.ScriptBase.Post, ScriptBase.Post.FromVersion, ScriptEngine.CydemexPost);

            foreach (VersionMapping map in ScriptEngine.VersionMappings)
            {
                if (!map.HasVersionDir)
                    continue;

                VersionDirectory updateDir = map.VersionDir;
                if( map.VersionDir.FromVersion.Major >= 2008 )
                    error = error || CheckOldCydemexScripts(updateDir, updateDir.FromVersion, updateDir.ToVersion);

                if (error)
                    break;
            }

            if (error)
            {
                throw new Exception("Det finns skript av äldre typ som ej är kompitabla med den nya skriptmotorn, uppskriptningen kan ej fortsätta.");
            }
        }

        /// <summary>
        /// Returns true at the first UpdateScript whose ScriptType is Cydemex; items of any other
        /// class are never flagged here.
        /// </summary>
        private bool CheckOldCydemexScripts(VersionDirectory parentDir, Version versionFrom, Version versionTo)
        {
            foreach (IUpdateItem updateItem in parentDir.UpdateItems.GetUpdateItems(versionFrom, versionTo))
            {
                if( updateItem is UpdateScript )
                {
                    UpdateScript script = (UpdateScript) updateItem;

                    if( script.ScriptType == UpdateScriptType.Cydemex )
                    {
                        this.OnWarn("Skriptet [{0}] är av äldre typ vilket ej får förekomma from v2008.1.", script.File.FullName);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Used by both backup checks. It only writes the two warnings; the caller throws
        /// afterwards.
        /// </summary>
        private void warnAboutLastBackupDate( int maxDaysOld )
        {
            #region Warning log
            OnWarn("Uppskriptningen kräver att det finns en säkerhetskopia av databasen som inte är äldre än {0} dagar.", maxDaysOld);
            OnWarn("Säkerhetskopia kan tas vid uppskriptning med Systemhanteraren genom att slå på parametern \"Säkerhetskopiera\" samt ange en sökväg till filerna.");
            #endregion
        }

        /// <summary>
        /// Reads the finish time of the newest backup of the configured database from
        /// msdb.dbo.backupset (top 1, newest first). The full backup is always checked, and a log
        /// backup is also required when DatabaseCommandHelper reports the database as full or
        /// bulk-logged. With maxDaysOld 1, the limit is a one-day TimeSpan.
        /// </summary>
        private void CheckLastBackupDate(int maxDaysOld)
        {
            this.OnInfo("Kontrollerar senaste datum för säkerhetskopia.");
            TimeSpan maxDaysOldTime = new TimeSpan(maxDaysOld, 0, 0, 0);

            StringBuilder sql = new StringBuilder(200);

            sql.AppendFormat("select top 1 backup_finish_date from msdb.dbo.backupset {0}", Environment.NewLine);
            sql.AppendFormat("where database_name = @dbName and type = @backupType{0}", Environment.NewLine);
            sql.AppendFormat("order by backup_finish_date desc{0}", Environment.NewLine);

            // This is a separate connection, not the transaction passed to CheckPreRequisites. It
            // is closed when the check ends.
            SqlConnection connection = this.ScriptEngine.CreateConnection();

            if (connection.State == ConnectionState.Closed)
                connection.Open();

            using (connection)
            using (SqlCommand command = new SqlCommand(sql.ToString(), connection))
            {
                // A timeout of 0 means no limit, so a slow msdb query waits instead of failing.
                command.CommandTimeout = 0;
                command.Prepare();

                // Check for last valid full backup date
                ReadLastDatabaseBackupDate(maxDaysOld, maxDaysOldTime, command);
                // The log check is reached only after the full-backup check has passed, because
                // that check throws on failure.
                if( DatabaseCommandHelper.IsFullOrBulkLogged(connection) )
                    // Check for last valid log backup date
                    ReadLastDatabaseBackupLogDate(maxDaysOld, maxDaysOldTime, command);

            }
        }

        /// <summary>
        /// Fails when no full backup exists at all, or when the newest one finished more than
        /// maxDaysOldTime before the current local time. Example with one day: a backup that
        /// finished 30 hours ago gives 30 h &gt; 24 h and throws, while one from 20 hours ago
        /// passes.
        /// </summary>
        private void ReadLastDatabaseBackupDate(int maxDaysOld, TimeSpan maxDaysOldTime, SqlCommand command)
        {
            // Clearing first lets the same command be reused by the log check without duplicate
            // parameter names.
            command.Parameters.Clear();
            command.Parameters.Add(new SqlParameter("@dbName", this.Settings.Database));
            command.Parameters.Add(new SqlParameter("@backupType", "D"));    // 'D' = database - full backup(including data)

            DateTime backupDatetime;
            using (SqlDataReader dataReader = command.ExecuteReader())
            {
                if( !dataReader.HasRows )
                {
                    warnAboutLastBackupDate( maxDaysOld );
                    throw new Exception("Kunde inte hitta någon säkerhetskopia av databasen.");
                }
                // Read moves onto the single row so that GetDateTime can read it; HasRows alone
                // does not advance the reader.
                dataReader.Read();

                backupDatetime = dataReader.GetDateTime(0);
            }


            if (DateTime.Now - backupDatetime > maxDaysOldTime)
            {
                warnAboutLastBackupDate( maxDaysOld );

                string error = string.Format("Senaste säkerhetskopian av databasen togs [{0}] och är äldre än {1} dagar."
                    , backupDatetime.ToString("yyyy-MM-dd HH:mm")
                    , maxDaysOld );

                throw new Exception(error);
            }
        }


        /// <summary>
        /// Applies the same rule as ReadLastDatabaseBackupDate to the newest transaction log
        /// backup.
        /// </summary>
        private void ReadLastDatabaseBackupLogDate(int maxDaysOld, TimeSpan maxDaysOldTime, SqlCommand command)
        {
            command.Parameters.Clear();
            command.Parameters.Add(new SqlParameter("@dbName", this.Settings.Database));
            command.Parameters.Add(new SqlParameter("@backupType", "L"));    // CHAR(1) 'L' = log - transactional log backup

            DateTime backupDatetime;
            using (SqlDataReader dataReader = command.ExecuteReader())
            {
                if (!dataReader.HasRows)
                {
                    warnAboutLastBackupDate(maxDaysOld);
                    throw new Exception("Kunde inte hitta någon säkerhetskopia av databasens loggfil.");
                }
                dataReader.Read();
                backupDatetime = dataReader.GetDateTime(0);
            }



            if (DateTime.Now - backupDatetime > maxDaysOldTime)
            {
                warnAboutLastBackupDate(maxDaysOld);

                string error = string.Format("Senaste säkerhetskopian av databasens loggfil togs [{0}] och är äldre än {1} dagar."
                    , backupDatetime.ToString("yyyy-MM-dd HH:mm")
                    , maxDaysOld);

                throw new Exception(error);
            }
        }

    }
}
