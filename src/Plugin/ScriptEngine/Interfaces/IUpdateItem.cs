using System;
using System.IO;
using ScriptEngineInterface;

namespace Plugin.ScriptEngine.Interfaces
{
    /// <summary>
    /// Representerar ett körningsobjekt som kan köras mot skriptinterfacet och kommunicera med datakatalogmotorn.
    /// </summary>
    public interface IUpdateItem : IComparable, ISqlExecutable,IReportable
    {
        /// <summary>
        /// Initierar uppdateringsobjektet med de systemobjekt i plugin som behövs för kommunikation med plugins.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Anger content åt initieringsvariablerna för detta objekt.
        /// </summary>
        VersionDirectory ParentDirectory
        {
            get;
            set;
        }

        /// <summary>
        /// Anger filobjektet som content för detta objekt.
        /// </summary>
        FileInfo File
        {
            get;
        }

        /// <summary>
        /// Indikerar om detta skriptobjekt avser att korrigera tidigare skriptning.
        /// </summary>
        bool IsCorrection
        {
            get;
        }
    }
}
