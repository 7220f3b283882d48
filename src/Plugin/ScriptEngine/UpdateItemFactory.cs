/*
 * Picks the update-item class for a script-base file from its extension and from that class's own
 * validity check for the directory type.
 */
using System;
using System.IO;
using Plugin.ScriptEngine.Interfaces;

namespace Plugin.ScriptEngine
{
    public class UpdateItemFactory
    {


        /// <summary>
        /// Skapar en skriptinstans av rätt typ
        /// </summary>
        /// <param name="file">Skript att använda vid skapande av instans</param>
        /// <param name="parent">Kataloginstans som objektet tillhör</param>
        public static IUpdateItem CreateItem(FileInfo file, VersionDirectory parent)
        {
            // Extensions are lower-cased first, so .SQL matches too. A file whose extension fits
            // but fails the check, or any other file, yields null, and callers must handle that.
            if (file.Extension.ToLower().Equals(".sql") && UpdateScript.IsValidScript(file, parent.DirType))
            {
                return new UpdateScript(file, parent);
            }
            else if (file.Extension.ToLower().Equals(".dll") && UpdateDll.IsValidDll(file, parent.DirType))
            {
                // UpdateDll is built from the file alone, without the parent directory.
                return new UpdateDll(file);
            }
            else if (file.Extension.ToLower().Equals(".ddpackage") && UpdateDatadefinition.IsValidDDPackage(file, parent.DirType))
            {
                return new UpdateDatadefinition(file, parent);
            }

            return null;
        }
        /// <summary>
        /// Applies the same extension and validity tests as CreateItem without building an item.
        /// The two must stay in step so that a file accepted here also gives a non-null item there.
        /// </summary>
        public static bool IsUpdateItem(FileInfo file, VersionDirectoryType type)
        {
            if (file.Extension.ToLower().Equals(".sql") && UpdateScript.IsValidScript(file, type))
            {
                return true;
            }
            else if (file.Extension.ToLower().Equals(".dll") && UpdateDll.IsValidDll(file, type))
            {
                return true;
            }
            else if (file.Extension.ToLower().Equals(".ddpackage", StringComparison.InvariantCultureIgnoreCase) && UpdateDatadefinition.IsValidDDPackage(file, type))
            {
                return true;
            }

            return false;
        }
    }
}
