/*
 * Holds the parameters of one script-engine run and presents them for editing in a property grid:
 * connection details, backup choice, run settings, which object groups to execute and which
 * pre-run checks to make. Path and database values are stored raw and expanded on every read,
 * first replacing the date token and then environment variables. The database value also feeds a
 * default backup file name until a backup name is set explicitly. The connection string methods
 * and ValidateFilePaths read the expanded values, and the descriptor members hide three properties
 * from users who are not internally authorized.
 */
namespace Plugin.ScriptEngine
{
    using Cydemex.CydemexPS.Security;
    using PluginInterface.Batch;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data.SqlClient;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml.Serialization;

    /// <summary>
    /// Implementing ICustomTypeDescriptor lets the class decide which properties a designer such as
    /// PropertyGrid sees. The numeric prefixes on the Category names order the groups, since the
    /// grid sorts categories alphabetically.
    /// </summary>
    public class ScriptEngineSettings : TaskParametersBase, ICustomTypeDescriptor
    {
        private bool checkLastBackupDate = true;
        private bool checkOldCydemexScript;
        private bool commitPerItem;
        private bool executePost = true;
        private bool executePre = true;
        private bool executeSyncpoints = true;
        private Main scriptEngine;
        private bool backupDatabase;
        /// <summary>
        /// Becomes true the first time the BackupFile setter runs and is never cleared here. Once
        /// it is true, setting Database no longer rewrites backupFile.
        /// </summary>
        private bool backupFileIsUserSpecified;
        /// <summary>
        /// Used only until Database or BackupFile is assigned.
        /// </summary>
        private string backupFile = "Backup_Skriptmotorn";
        private bool checkOldVersionInfo = true;
        private bool checkConnections = true;
        private bool checkScriptBaseIntegrity = true;
        private bool checkVersionGaps = true;
        private bool commitPerMajorItem;
        private bool validateCheckSum = true;
        private string database = string.Empty;
        private bool autoGenReport;
        private string password = string.Empty;
        private string reportPath = @"c:\Program\Cydemex Lön AB\CydemexPS\Uppdateringsrapport.html";
        private string runFilter = string.Empty;
        private string scriptBasePath = @"c:\Program\Cydemex Lön AB\CydemexPS\Script_MSSQL";
        private bool simulate;
        private string server = @"localhost";
        private bool updateInfo = true;
        private string username = "sa";
        private string versionFilePath = @"c:\Program\Cydemex Lön AB\CydemexPS\CydemexServerVersions.xml";
        private bool executeUpdates = true;

        /// <summary>
        /// Used when the settings belong to an engine instance. The parameterless constructor below
        /// leaves ScriptEngine null until the property is set, and it also serves XmlSerializer,
        /// which needs such a constructor.
        /// </summary>
        public ScriptEngineSettings(Main scriptEngine)
        {
            this.scriptEngine = scriptEngine;
        }

        public ScriptEngineSettings()
        {
        }

        /// <summary>
        /// The engine reference is neither shown in the grid nor written out by XML serialization.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Main ScriptEngine
        {
            get
            {
                return this.scriptEngine;
            }
            set
            {
                this.scriptEngine = value;
            }
        }

        [DisplayName("Spara efter varje objekt")]
        [Description("Sparar ändringar till databasen efter varje enskilt objekt. VARNING: Detta val gör att databasen kan hamna i ett felaktigt mellanläge och SKA endast användas av utvecklare.")]
        [Category("3. Inställningar")]
        public bool CommitPerItem
        {
            get
            {
                return this.commitPerItem;
            }
            set
            {
                this.commitPerItem = value;
            }
        }

        [DisplayName("Spara efter varje huvudobjekt")]
        [Category("3. Inställningar")]
        [Description("Sparar ändringar till databasen efter förbehandling, efterbehandling och vid synkroniseringspunkter. Vid fel återställs databasen till läget vid den senast sparade punkten.")]
        public bool CommitPerMajorItem
        {
            get
            {
                return this.commitPerMajorItem;
            }
            set
            {
                this.commitPerMajorItem = value;
            }
        }

        [DisplayName("Simulera")]
        [Category("3. Inställningar")]
        [Description("Kör uppdateringsprocessen men sparar aldrig ändringar till databasen. Kan användas för att säkert testköra om en uppdatering av den nya versionen går igenom utan problem. OBSERVERA att vid en simulering kan ingen synkroniseringspunkt testköras!")]
        public bool Simulate
        {
            get
            {
                return this.simulate;
            }
            set
            {
                this.simulate = value;
            }
        }

        [Category("3. Inställningar")]
        [DisplayName("Sökväg till skriptmapp")]
        [Description("Anger sökvägen till mappen som innehåller alla för/efterbehandlingsfiler samt uppdateringsfiler.")]
        public string ScriptBasePath
        {
            get
            {
                // Replaces the date token before expanding environment variables, and does so on
                // every read. The field keeps the unexpanded text, so when the value contains
                // either token, the value read back differs from the value that was set.
                return Environment.ExpandEnvironmentVariables(Utilities.Utils.ReplaceDateToken(this.scriptBasePath));
            }
            set
            {
                this.scriptBasePath = value;
            }
        }

        [Description("Anger sökvägen till xml filen som definierar hur långt de olika versionerna ska vara skriptade.")]
        [Category("3. Inställningar")]
        [DisplayName("Sökväg till versionsfil")]
        public string VersionFilePath
        {
            get
            {
                // Expanded the same way as ScriptBasePath. ValidateFilePaths checks the expanded
                // result with File.Exists.
                return Environment.ExpandEnvironmentVariables(Utilities.Utils.ReplaceDateToken(this.versionFilePath));
            }
            set
            {
                this.versionFilePath = value;
            }
        }

        [Description("Genererar och sparar en rapport automatiskt efter det att uppdateringsprocessen körts.")]
        [DisplayName("Autogenerera rapport")]
        [Category("3. Inställningar")]
        public bool AutoGenReport
        {
            get
            {
                return this.autoGenReport;
            }
            set
            {
                this.autoGenReport = value;
            }
        }

        [Description("Anger sökvägen till var den automatgenererade rapporten ska sparas.")]
        [Category("3. Inställningar")]
        [DisplayName("Sökväg till rapport")]
        public string ReportPath
        {
            get
            {
                // Expanded the same way. ValidateFilePaths checks only the folder part of the
                // result, and only when AutoGenReport is on.
                return Environment.ExpandEnvironmentVariables(Utilities.Utils.ReplaceDateToken(this.reportPath));
            }
            set
            {
                this.reportPath = value;
            }
        }

        [DisplayName("Server")]
        [Description("Anger vilken server databasen ligger på.")]
        [Category("1. Anslutning")]
        public string Server
        {
            get
            {
                return server;
            }
            set
            {
                server = value;
            }
        }

        [Description("Anger vilken databas som skall uppdateras.")]
        [Category("1. Anslutning")]
        [DisplayName("Databas")]
        public string Database
        {
            get
            {
                // Expanded on read like the paths, so GetConnectionStringGeneric puts the expanded
                // name into InitialCatalog.
                return Environment.ExpandEnvironmentVariables(Utilities.Utils.ReplaceDateToken(database));
            }
            set
            {
                // Until BackupFile has been set, each assignment rebuilds the backup name from the
                // date of the assignment in yyyy-MM-dd form, an underscore and the raw value
                // before expansion. For example, a value of Payroll gives that date followed by
                // _Payroll.
                if (!this.backupFileIsUserSpecified)
                    this.backupFile = DateTime.Now.ToString("yyyy-MM-dd_") + value;
                database = value;
            }
        }

        [Description("Användarnamn med behörighet att exekvera mot databasen.")]
        [Category("1. Anslutning")]
        [DisplayName("Användarnamn")]
        public string Username
        {
            get
            {
                return username;
            }
            set
            {
                username = value;
            }
        }

        [Category("1. Anslutning")]
        [Description("Lösenord för databasanvändaren.")]
        [DisplayName("Lösenord")]
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                password = value;
            }
        }

        [DisplayName("Efterbehandling")]
        [Description("Anger om efterbehandling skall köras. Efterbehandling genererar om dynamisk information i databasen såsom behörighetsinformation och triggers så att de stämmer överens med den senaste informationen i databasen.")]
        [Category("4. Objekt att exekvera")]
        public bool ExecutePost
        {
            get
            {
                return this.executePost;
            }
            set
            {
                this.executePost = value;
            }
        }

        [Category("4. Objekt att exekvera")]
        [DisplayName("Förbehandling")]
        [Description("Anger om förbehandling skall köras. Förbehandlingen städar upp eventuell förekomst av felaktig data i databasen, deaktiverar triggers inför uppdateringen m.m.")]
        public bool ExecutePre
        {
            get
            {
                return this.executePre;
            }
            set
            {
                this.executePre = value;
            }
        }

        [Description("Anger om uppdateringsobjekten (skript && dll'er) skall köras. Versionen i databasen kontrolleras och endast de uppdateringobjekt som inte redan blivit exekverade kommer att köras.")]
        [Category("4. Objekt att exekvera")]
        [DisplayName("Uppdateringsobjekt")]
        public bool ExecuteUpdates
        {
            get
            {
                return executeUpdates;
            }
            set
            {
                executeUpdates = value;
            }
        }

        [Description("Anger om synkroniseringspunkter skall användas. VARNING! Stäng inte av dessa om du inte har speciella skäl. Synkroniseringspunkter används för att garantera att databasens läge är detsamma som leveransbasens i olika steg.")]
        [Category("4. Objekt att exekvera")]
        [DisplayName("Synkroniseringspunkter")]
        public bool ExecuteSyncpoints
        {
            get
            {
                return this.executeSyncpoints;
            }
            set
            {
                this.executeSyncpoints = value;
            }
        }

        [DisplayName("Körningsfilter")]
        [Category("4. Objekt att exekvera")]
        [Description("Anger namnen på de objekt som ska köras, ange som en kommaseparerad lista. Exempel: Pre\\Pre_1.sql, 2007.2\\Ver_13.dll osv")]
        public string RunFilter
        {
            get
            {
                return runFilter;
            }
            set
            {
                runFilter = value;
            }
        }

        [Description("Kontrollerar om datbasens tidigare versioner är korrekt. Den nya databasen fungerar enbart från och med en korrekt uppskriptad bas till version 2007.1.9.0.")]
        [DisplayName("Kontrollera versioner")]
        [Category("5. Kontroller")]
        public bool CheckOldVersionInfo
        {
            get
            {
                return checkOldVersionInfo;
            }
            set
            {
                checkOldVersionInfo = value;
            }
        }

        [DisplayName("Kontrollera aktiva anslutningar")]
        [Category("5. Kontroller")]
        [Description("Kontrollerar om det finns andra användare anslutna till databasen, om så är fallet så avbryts uppskriptningen.")]
        public bool CheckConnections
        {
            get
            {
                return this.checkConnections;
            }
            set
            {
                this.checkConnections = value;
            }
        }

        [DisplayName("Kontrollera skriptbasens integritet")]
        [Category("5. Kontroller")]
        [Description("Kontrollerar om skriptbasen innehåller alla nödvändiga objekt för att uppdatera databasen till versionen angiven i CydemexServerVersions.xml.")]
        public bool CheckScriptBaseIntegrity
        {
            get
            {
                return this.checkScriptBaseIntegrity;
            }
            set
            {
                this.checkScriptBaseIntegrity = value;
            }
        }

        [Description("Kontrollerar så att det inte finns hopp mellan versionerna i skriptbasen. Exempelvis ska inte version 1 följas av version 3.")]
        [DisplayName("Kontrollera löpnummerordning")]
        [Category("5. Kontroller")]
        public bool CheckVersionGaps
        {
            get
            {
                return this.checkVersionGaps;
            }
            set
            {
                this.checkVersionGaps = value;
            }
        }

        [Category("5. Kontroller")]
        [Description("Beräknar en checksumma på de uppdateringsobjekt som kommer att användas och jämför denna checksumman mot den medlevererade checksumman för att garantera att det är korrekt uppsättning objekt som körs.")]
        [DisplayName("Kontrollera checksumma")]
        public bool ValidateCheckSum
        {
            get
            {
                return this.validateCheckSum;
            }
            set
            {
                this.validateCheckSum = value;
            }
        }

        [Description("Kontrollerar så att inga gamla skript med specialkommandon existerar i skriptmappar efter 2007.2.")]
        [Category("5. Kontroller")]
        [DisplayName("Kontrollera gamla skript")]
        public bool CheckOldCydemexScripts
        {
            get
            {
                return this.checkOldCydemexScript;
            }
            set
            {
                this.checkOldCydemexScript = value;
            }
        }

        [Description("Kontrollerar så att det finns en ny säkerhetskopia gjord på databasen innan uppdateringen påbörjas.")]
        [DisplayName("Kontrollera senaste säkerhetskopia")]
        [Category("5. Kontroller")]
        public bool CheckLastBackupDate
        {
            get
            {
                return this.checkLastBackupDate;
            }
            set
            {
                this.checkLastBackupDate = value;
            }
        }

        [Description("Anger om en säkerhetskopia ska tas på databasen innan uppskriptningen påbörjas. Observera att detta steg kan ta lång tid och kräver diskutrymme på sql servern.")]
        [DisplayName("Säkerhetskopiera")]
        [Category("2. Säkerhetskopiera")]
        public bool BackupDatabase
        {
            get
            {
                return this.backupDatabase;
            }
            set
            {
                this.backupDatabase = value;
            }
        }

        [Category("2. Säkerhetskopiera")]
        [Description("Sökväg till fil att spara som backup på sql servern. Sql servern måste ha rättigheter att skriva filen. Ange utan ändelse.")]
        [DisplayName("Filnamn")]
        public string BackupFile
        {
            get
            {
                // Returned as stored, with no date-token or environment expansion, unlike the path
                // properties.
                return this.backupFile;
            }
            set
            {
                // Marks the name as chosen by the user so that later Database assignments keep it,
                // whatever value is given here.
                this.backupFileIsUserSpecified = true;
                backupFile = value;
            }
        }

        #region If it ain't built its Broken...

        private SqlConnectionStringBuilder GetConnectionStringGeneric()
        {
            // Shared base for both connection strings. It reads the public properties, so Database
            // arrives expanded. With Pooling off, each open creates a new physical connection.
            // PersistSecurityInfo keeps the password in the connection string of an open
            // connection.
            return new SqlConnectionStringBuilder
            {
                ApplicationName = "Skriptmotorn",
                PacketSize = 4096,
                UserID = Username,
                DataSource = Server,
                PersistSecurityInfo = true,
                InitialCatalog = Database,
                Password = Password,
                Pooling = false
            };
        }

        public string GetConnectionStringFiniteTimout()
        {
            // Keeps the builder's default connect timeout.
            return GetConnectionStringGeneric().ConnectionString;
        }

        public string GetConnectionStringInfiniteTimout()
        {
            SqlConnectionStringBuilder connectionStringBuilder = GetConnectionStringGeneric();
            // Zero makes opening the connection wait without limit.
            connectionStringBuilder.ConnectTimeout = 0;
            return connectionStringBuilder.ConnectionString;
        }

        public virtual bool Validate()
        {
            // Overridable entry point that here only checks file paths.
            return ValidateFilePaths();
        }

        public virtual bool ValidateFilePaths()
        {
            // Each check below runs only while valid is still true. So at most one property is
            // reported: the first to fail, in the order report path, script base path, version
            // file.
            bool valid = true;
            string invalidProperty = string.Empty;
            string filePath;

            if (valid)
            {
                filePath = FixPath(ReportPath);
                // The report path names a file, so FixPath reduces it to its folder. For the
                // default .html path, that is the folder holding the report. Only that folder must
                // exist, and only when a report is to be generated.
                if (AutoGenReport && !Directory.Exists(filePath))
                {
                    invalidProperty = GetDisplayName(GetType().GetProperty("ReportPath"));

                    valid = false;
                }
            }

            if (valid)
            {
                // The script base is a folder. FixPath appends a directory separator so its last
                // segment is kept instead of being treated as a file name.
                filePath = FixPath(ScriptBasePath);
                if (!Directory.Exists(filePath))
                {
                    invalidProperty = GetDisplayName(GetType().GetProperty("ScriptBasePath"));

                    valid = false;
                }
            }

            // The version file is checked as a file after expansion, with no FixPath step.
            if (valid && !File.Exists(VersionFilePath))
            {
                invalidProperty = GetDisplayName(GetType().GetProperty("VersionFilePath"));

                valid = false;
            }

            if (!valid)
            {
                // Shows a modal dialog naming the failing property by its display name, and blocks
                // until the user closes it.
                MessageBox.Show(string.Format("Egenskap: {0}.", invalidProperty), "Felaktig sökväg!");
            }

            return valid;
        }

        /// <summary>
        /// Returns the folder part of a path. A path with no extension and no trailing separator is
        /// treated as a folder: c:\Data\Scripts becomes c:\Data\Scripts\ and then c:\Data\Scripts,
        /// while c:\Data\report.html gives c:\Data.
        /// </summary>
        private static string FixPath(string filePath)
        {
            if (Path.GetExtension(filePath) == string.Empty && !filePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                filePath += Path.DirectorySeparatorChar;

            string dir = Path.GetDirectoryName(filePath);
            // GetDirectoryName gives null for a root such as c:\, and in that case the input
            // itself is returned.
            if (string.IsNullOrEmpty(dir))
                dir = filePath;

            return dir;
        }

        private static string GetDisplayName(PropertyInfo property)
        {
            // Looks only at attributes declared directly on the property, since inherit is false.
            // With no DisplayName attribute, the code name is returned instead.
            DisplayNameAttribute[] dna = property.GetCustomAttributes(typeof(DisplayNameAttribute), false) as DisplayNameAttribute[];
            if (dna.Length > 0)
                return dna[0].DisplayName;
            return property.Name;
        }

        #endregion

        #region ICustomTypeDescriptor Members

        public AttributeCollection GetAttributes()
        {
            // Each member of this region forwards to TypeDescriptor with noCustomTypeDesc set to
            // true. This makes it use the default reflection-based description instead of calling
            // back into these methods.
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public PropertyDescriptorCollection GetProperties()
        {
            // This overload returns every property unfiltered. The hiding happens only in the
            // overload that takes attributes.
            return TypeDescriptor.GetProperties(this, true);
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attrs)
        {
            // Properties are first filtered by the requested attributes, for example Browsable,
            // before the authorization check.
            PropertyDescriptorCollection propColl = TypeDescriptor.GetProperties(this, attrs, true);

            bool authorized = false;
            // Read on every call, so a change in authorization takes effect the next time the grid
            // asks for properties.
            authorized = Security.Instance.AuthorizedInternal;

            if (authorized)
            {
                return propColl;
            }
            else
            {

                // Matched by code name, case-sensitively, against PropertyDescriptor.Name; display
                // names play no part here.
                List<string> hiddenPropertiesWhenNotAuthrozied = new List<string>();
                hiddenPropertiesWhenNotAuthrozied.Add("CommitPerItem");
                hiddenPropertiesWhenNotAuthrozied.Add("RunFilter");
                hiddenPropertiesWhenNotAuthrozied.Add("CheckOldCydemexScripts");


                // The array is sized for exactly three removals, so each listed name must match
                // one descriptor in propColl. For example, if propColl held 25 descriptors, the
                // array would hold 22 and j would finish at 22.
                PropertyDescriptor[] allowedPropDesc = new PropertyDescriptor[propColl.Count - hiddenPropertiesWhenNotAuthrozied.Count];
                int j = 0;
                foreach (PropertyDescriptor propDesc in propColl)
                {
                    if (authorized || !hiddenPropertiesWhenNotAuthrozied.Contains(propDesc.Name))
                    {
                        allowedPropDesc[j] = propDesc;
                        j++;
                    }
                }

                // The new collection keeps the original order of the remaining descriptors.
                return new PropertyDescriptorCollection(allowedPropDesc);
            }
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Every descriptor is resolved against this same instance, so grid edits land on this
            // object.
            return this;
        }

        #endregion
    }
}
