/*
 * Finds files below a directory whose extension appears in the synchronized SearchExtensions list,
 * and walks subdirectories depth-first through recursive calls when Recursive is true, which the
 * constructor sets by default.
 */
namespace Plugin.ScriptEngine{

	using System;
	using System.IO;
	using System.Collections;

	public class FileSearch {

		private bool m_recursive;
		private ArrayList m_extensions;

		public ArrayList SearchExtensions {
			get {return this.m_extensions;}
		}

		public bool Recursive {
			get {return this.m_recursive;}
			set {this.m_recursive = value;}
		}

		public FileSearch () {
			this.m_extensions = ArrayList.Synchronized (new ArrayList ());
			this.m_recursive = true;
		}

		public FileInfo[] Search (string path) {
			DirectoryInfo dir = new DirectoryInfo (path);
			ArrayList result = new ArrayList ();
			foreach (FileInfo file in dir.GetFiles ()) {
				// FileInfo.Extension includes the leading dot and is lowercased here, so an entry
				// must look like ".sql" to match, and an empty list matches nothing.
				if (this.m_extensions.Contains (file.Extension.ToLower ())) {
					result.Add (file);
				}
			}
			if (this.m_recursive) {
				foreach (DirectoryInfo subDir in dir.GetDirectories ()) {
					result.AddRange (this.Search (subDir.FullName));
				}
			}
			return (FileInfo[])result.ToArray (typeof(FileInfo));
		}
	}
}
