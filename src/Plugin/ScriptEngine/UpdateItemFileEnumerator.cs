/*
 * Enumerates the files in one directory that qualify as update items for the owning version
 * directory's type. The constructor collects .dll, .sql and .ddpackage files through FileSearch
 * once. MoveNext then steps through that array, skipping each file that
 * UpdateItemFactory.IsUpdateItem rejects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace Plugin.ScriptEngine
{
    public class UpdateItemFileEnumerator : IEnumerator<FileInfo>
    {
        #region IEnumerator Members
        private FileInfo[] _files;
        private int _position;
        private VersionDirectory _parent;

        public UpdateItemFileEnumerator(DirectoryInfo dir, VersionDirectory parent)
        {
            FileSearch search = new FileSearch();
            search.SearchExtensions.Add(".dll");
            search.SearchExtensions.Add(".sql");
            search.SearchExtensions.Add(".ddpackage");

            // The file array is fixed for the enumerator's lifetime; files added to the directory
            // later are not seen, even after Reset.
            _files = search.Search(dir.FullName);
            _position = -1;
            _parent = parent;

        }

        #endregion

        #region IEnumerable<FileInfo> Members

        /// <summary>
        /// Returns itself, so every foreach over the same instance shares one position; call Reset
        /// before a second pass.
        /// </summary>
        public IEnumerator<FileInfo> GetEnumerator()
        {
            return this;
        }

        #endregion

        #region IEnumerator<FileInfo> Members

        public FileInfo Current
        {
            get
            {
                // Throws before the first MoveNext and after enumeration has ended.
                if (_position < 0 || _position == _files.Length)
                    throw new InvalidOperationException();
                else
                    return _files[_position];
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            
        }

        #endregion

        #region IEnumerator Members

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            // Skips rejected files until one passes or the array runs out. _position then rests at
            // _files.Length, so further calls keep returning false.
            while (_position < _files.Length)
            {
                _position++;
                if (_position < _files.Length)
                {
                    try
                    {
                        bool isValidItemType = UpdateItemFactory.IsUpdateItem(_files[_position], _parent.DirType);
                        if (isValidItemType)
                            return true;
                    }
                    catch (System.Reflection.ReflectionTypeLoadException)
                    {
                        // A type-load failure while checking a file aborts the whole enumeration
                        // as an IOException naming that file.
                        throw new IOException(string.Format("Felaktigt uppdateringsobjekt i skriptbasen: [{0}] kan inte laddas för verifiering. Uppskriptningen avbryts", _files[_position].FullName ));
                        
                    }
                }
            }
            return false;
        }

        public void Reset()
        {
            _position = -1;
        }

        #endregion

    }
}
