/*
 * Reads and rewrites a whole ini file as a list of lines on every call, keeping no state but the
 * path. FindKey finds a key's line inside a section, from the section header up to the next line
 * starting with "[", matching section and key without regard to case. IniReadValue returns the
 * text after that line's first '='. IniWriteValue replaces that line, or inserts a new one right
 * under the section header, first appending the header at the end of the file when the section is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ConfigurationManagement.TalmeNix
{
    /// <summary>
    /// Lectura y escritura de archivos ini ([sección] y llave=valor)
    /// </summary>
    public class IniFilesManager
    {
        private readonly string path;

        public IniFilesManager(string iniPath)
        {
            path = iniPath;
        }

        /// <summary>
        /// Valor de la llave en la sección; cadena vacía si no existe
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            // There is no existence check here, so a missing file makes ReadAllLines throw, while
            // IniWriteValue starts from an empty list.
            List<string> lines = File.ReadAllLines(path).ToList();
            int i = FindKey(lines, section, key);
            // Everything after the first '=' is the value, trimmed, so the line "Path = a=b" gives
            // "a=b".
            return i < 0 ? "" : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Escribe la llave en la sección, agregando la sección o la llave si no existen
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int i = FindKey(lines, section, key);
            if (i >= 0)
            {
                // The replaced line is written as key=value with no spaces, and the key's case
                // comes from the argument.
                lines[i] = key + "=" + value;
            }
            else
            {
                int start = lines.FindIndex(l => IsSection(l, section));
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }
                // The new key goes directly under the header, ahead of the keys already in the
                // section.
                lines.Insert(start + 1, key + "=" + value);
            }
            File.WriteAllLines(path, lines);
        }

        private static bool IsSection(string line, string section)
        {
            return line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            for (int i = lines.FindIndex(l => IsSection(l, section)) + 1; i > 0 && i < lines.Count && !lines[i].Trim().StartsWith("["); i++)
            {
                // Splitting into at most 2 parts keeps any later '=' in the value, and lines
                // without '=' give one part and are skipped.
                string[] pair = lines[i].Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
