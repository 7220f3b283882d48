using System;
using System.IO;

namespace Plugin.ScriptEngine.Synchronisation
{
    /// <summary>
    /// En synkroniseringspunkt: en ögonblicksbild av leveransdatabasens tabeller och kolumner i den
    /// version som filnamnet anger, t.ex. 2009.1.3.0.snp.
    /// </summary>
    public class SyncPoint : IComparable<SyncPoint>
    {
        public const string Extension = ".snp";

        public SyncPoint(string filename)
        {
            Filename = filename;
            Version = new Version(Path.GetFileNameWithoutExtension(filename));
        }

        public Version Version { get; private set; }
        public string Filename { get; private set; }

        public int CompareTo(SyncPoint other)
        {
            return Version.CompareTo(other.Version);
        }
    }
}
