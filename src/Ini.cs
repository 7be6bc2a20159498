/*
 * Reads an INI-style file once into a single case-insensitive map keyed by section and key, then
 * answers every lookup from that map, falling back to a default the caller supplies.
 */
using System;
using System.Collections.Generic;

namespace Updater
{
    public class Ini
    {
        /// <summary>
        /// Each key is section + "\n" + key, so the ignore-case comparer makes section and key
        /// names case-insensitive together; lines that come before any [header] go under the empty
        /// section.
        /// </summary>
        private Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Ini(string filename)
        {
            if (!System.IO.File.Exists(filename))
                return; //No ini file: every value is its default

            string section = "";
            foreach (string rawline in System.IO.File.ReadAllLines(filename))
            {
                string line = rawline.Trim();
                if ((line.Length == 0) || line.StartsWith(";"))
                    continue;

                // Only the first '=' splits a line, so "URL=a=b" stores "a=b". A line that starts
                // with '=' (pos 0) is skipped, and a repeated key keeps its last value.
                int pos = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (pos > 0)
                {
                    values[section + "\n" + line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
            }
        }

        public string GetString(string section, string key, string defaultValue)
        {
            string value;
            if (values.TryGetValue(section + "\n" + key, out value))
                return value;
            return defaultValue;
        }
    }
}
