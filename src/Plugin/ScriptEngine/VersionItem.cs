using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Plugin.ScriptEngine
{
    /// <summary>
    /// En version: en rad i BA_DB_VERSION eller en leveransversion i versionsfilen med sina pre- och
    /// postnummer. Versionsfilen har ett element per version och den levererade checksumman på roten:
    /// &lt;Versions CheckSum="..."&gt;&lt;Version Version="2009.1.3.0" Pre="2" Post="1" /&gt;&lt;/Versions&gt;
    /// </summary>
    public class VersionItem : IComparable<VersionItem>
    {
        public VersionItem(Version version, bool synced, string checksum)
        {
            Version = version;
            Synced = synced;
            CheckSum = checksum;
        }

        public VersionItem(Version version, int pre, int post)
        {
            Version = version;
            Pre = pre;
            Post = post;
        }

        public Version Version { get; private set; }
        public bool Synced { get; private set; }
        public string CheckSum { get; private set; }
        public int Pre { get; private set; }
        public int Post { get; private set; }

        public int CompareTo(VersionItem other)
        {
            return Version.CompareTo(other.Version);
        }

        /// <summary>
        /// Läser leveransversionerna ur versionsfilen, sorterade från lägsta till högsta.
        /// </summary>
        public static List<VersionItem> ReadVersionFile(string path)
        {
            List<VersionItem> items = new List<VersionItem>();
            foreach (XmlElement e in Load(path).DocumentElement.SelectNodes("Version"))
            {
                items.Add(new VersionItem(new Version(e.GetAttribute("Version")),
                    int.Parse(e.GetAttribute("Pre"), CultureInfo.InvariantCulture),
                    int.Parse(e.GetAttribute("Post"), CultureInfo.InvariantCulture)));
            }
            items.Sort();
            return items;
        }

        public static string ReadVersionFileCheckSum(string path)
        {
            return Load(path).DocumentElement.GetAttribute("CheckSum");
        }

        private static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }
    }
}
