using System;
using System.Collections;
using System.IO;

namespace DotNetAgent.Util
{
    /// <summary>
    ///     Reads a key=value property file. Blank lines and lines starting with # are skipped,
    ///     keys and values are trimmed.
    /// </summary>
    public class PropertyFileReader
    {
        /// <summary>
        ///     The key/value table; its indexer gives null for a missing key.
        /// </summary>
        public Hashtable Properties { get; private set; }

        public static PropertyFileReader ReadFromFile(String path)
        {
            PropertyFileReader reader = new PropertyFileReader();
            reader.Properties = new Hashtable();
            foreach (String line in File.ReadAllLines(path))
            {
                String entry = line.Trim();
                int separator = entry.IndexOf('=');
                if (entry.Length == 0 || entry.StartsWith("#") || separator < 0)
                    continue;
                reader.Properties[entry.Substring(0, separator).Trim()] = entry.Substring(separator + 1).Trim();
            }
            return reader;
        }

        public String GetStringProperty(String name)
        {
            return (String)Properties[name];
        }

        public int GetIntProperty(String name)
        {
            return Convert.ToInt32(Properties[name]);
        }
    }
}
