// Stand-in for Org.Mentalis.Files.IniReader (not served as a package): reads a Windows-style .ini
// file ([section], key=value, ';' comments; names case-insensitive) the way the Win32 profile
// calls the original used did. Only the members the tuning-file readers call.
using System;
using System.Collections.Generic;
using System.IO;

namespace Org.Mentalis.Files
{
    public class IniReader
    {
        private Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniReader(string file)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(file);
            }
            catch (Exception)
            {
                // Like the profile calls: a missing file reads as empty.
                return;
            }
            Dictionary<string, string> section = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[name] = section;
                    }
                }
                else if (section != null && !line.StartsWith(";") && line.Contains("="))
                {
                    string key = line.Substring(0, line.IndexOf('=')).Trim();
                    string value = line.Substring(line.IndexOf('=') + 1).Trim();
                    if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                    {
                        value = value.Substring(1, value.Length - 2);
                    }
                    // The first of two equal keys wins.
                    if (!section.ContainsKey(key)) section[key] = value;
                }
            }
        }

        /// <summary>
        /// "" when the section or key is missing.
        /// </summary>
        public string ReadString(string section, string key)
        {
            Dictionary<string, string> values;
            string value;
            if (sections.TryGetValue(section, out values) && values.TryGetValue(key, out value))
            {
                return value;
            }
            return "";
        }

        /// <summary>
        /// The default value when the key is missing or is not a whole number.
        /// </summary>
        public int ReadInteger(string section, string key, int defVal)
        {
            int value;
            return int.TryParse(ReadString(section, key), out value) ? value : defVal;
        }
    }
}
