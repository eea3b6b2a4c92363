using System;
using System.Collections.Generic;
using System.IO;

namespace BeldaRen.AirStream.Framework
{
    public class IniSection
    {
        public IniSection(string name)
        {
            this.Name = name;
            // Keys compare without case, so "Port" and "port" are one key.
            this.Values = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        }

        public string Name { get; private set; }

        public Dictionary<string, string> Values { get; private set; }
    }

    public static class IniParser
    {
        /// <summary>
        /// Reads the sections of an INI file: "[name]" lines open a section, "key = value" lines fill it, and lines
        /// starting with ';' or '#' are comments. Keys before the first section go to a section with an empty name.
        /// </summary>
        public static IEnumerable<IniSection> Parse(string path)
        {
            var sections = new List<IniSection>();
            // The unnamed section is always first in the result, even when it holds no keys.
            var current = new IniSection("");
            sections.Add(current);

            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();

                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }

                // A section name seen twice gives two sections whose keys are not merged.
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    current = new IniSection(line.Substring(1, line.Length - 2).Trim());
                    sections.Add(current);
                    continue;
                }

                var equals = line.IndexOf('=');

                // A line without '=', or starting with it, is ignored. A repeated key keeps its
                // last value, and a value may itself contain '='.
                if (equals > 0)
                {
                    current.Values[line.Remove(equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }

            return sections;
        }
    }
}
