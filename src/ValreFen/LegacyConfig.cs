/*
 * Parses the file into a case-insensitive dictionary keyed as section/name. The typed Read
 * overloads parse the stored string, with the number overloads using invariant culture, and return
 * the fallback when the key is missing or unparsable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ValreFen {
    // Reads the entries of a plugin's .cfg file without binding them.
    internal sealed class LegacyConfig
    {
        private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

        internal bool Found { get; private set; }

        internal LegacyConfig(string pluginId)
        {
            try
            {
                // Entries before any header get an empty section, so their key is "/name".
                var section = "";
                foreach (var raw in File.ReadLines(Path.Combine(Paths.ConfigPath, pluginId + ".cfg")))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] == '[' && line.EndsWith("]", StringComparison.Ordinal))
                        section = line.Substring(1, line.Length - 2).Trim();
                    else if (line.IndexOf('=') is var split and > 0)
                        values[Key(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
                Found = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Clearing drops entries read before the failure, so a partly read file behaves
                // like a missing one: Found stays false and every Read returns its fallback.
                values.Clear();
            }
        }

        private static string Key(string section, string name) => section + "/" + name;
        internal string Read(string section, string name, string fallback) =>
            values.TryGetValue(Key(section, name), out var value) ? value : fallback;
        internal bool Read(string section, string name, bool fallback) =>
            bool.TryParse(Read(section, name, ""), out var value) ? value : fallback;
        internal int Read(string section, string name, int fallback) =>
            int.TryParse(Read(section, name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
        /// <summary>
        /// NaN and infinities also fall back, and NumberStyles.Float does not allow thousands
        /// separators, so "1,5" falls back.
        /// </summary>
        internal float Read(string section, string name, float fallback) =>
            float.TryParse(Read(section, name, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !float.IsNaN(value) && !float.IsInfinity(value)
                ? value : fallback;
    }
}
