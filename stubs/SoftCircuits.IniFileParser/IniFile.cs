// Stand-in for SoftCircuits.IniFileParser.IniFile (not served by the registry): reads and writes
// "[section]" / "key=value" INI files, with the members d-Viewer (001) and d-converter (003) call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SoftCircuits.IniFileParser
{
    public class IniFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _sectionOrder = new();

        /// <summary>Reads the file; a missing file throws, as reading it does.</summary>
        public void Load(string filename)
        {
            _sections.Clear();
            _sectionOrder.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(filename, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }

                if (line[0] == '[' && line[^1] == ']')
                {
                    section = line[1..^1].Trim();
                    GetSection(section);
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }

                GetSection(section)[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public void Save(string filename)
        {
            var sb = new StringBuilder();
            foreach (string section in _sectionOrder)
            {
                var values = _sections[section];
                if (values.Count == 0)
                {
                    continue;
                }

                if (section.Length > 0)
                {
                    sb.Append('[').Append(section).AppendLine("]");
                }

                foreach (var kv in values)
                {
                    sb.Append(kv.Key).Append('=').AppendLine(kv.Value);
                }

                sb.AppendLine();
            }

            File.WriteAllText(filename, sb.ToString(), Encoding.UTF8);
        }

        public string GetSetting(string section, string setting, string defaultValue = null)
        {
            return _sections.TryGetValue(section, out var values) && values.TryGetValue(setting, out string value)
                ? value
                : defaultValue;
        }

        public bool GetSetting(string section, string setting, bool defaultValue)
        {
            string value = GetSetting(section, setting, (string)null);
            if (value == null)
            {
                return defaultValue;
            }

            if (bool.TryParse(value, out bool b))
            {
                return b;
            }

            return int.TryParse(value, out int i) ? i != 0 : defaultValue;
        }

        public void SetSetting(string section, string setting, string value)
        {
            GetSection(section)[setting] = value ?? string.Empty;
        }

        private Dictionary<string, string> GetSection(string section)
        {
            if (!_sections.TryGetValue(section, out var values))
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _sections.Add(section, values);
                _sectionOrder.Add(section);
            }

            return values;
        }
    }
}
