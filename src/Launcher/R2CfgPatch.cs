using System;
using System.Collections.Generic;
using System.IO;

namespace Launcher
{
    /// <summary>
    /// The game's R2.cfg: lines of "key=value", keys matched ignoring case. Comments, blanks and
    /// lines without '=' are kept as they are, and a save rewrites only the keys that changed.
    /// </summary>
    public sealed class R2CfgPatch
    {
        private List<string> _lines = new();
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
        // A list keeps the order of SetDirty calls, so appended keys come out in that order.
        private readonly List<string> _dirty = new();

        public static R2CfgPatch Load(string path)
        {
            var cfg = new R2CfgPatch();
            cfg._lines = new List<string>(File.ReadAllLines(path));
            foreach (var line in cfg._lines)
            {
                if (TrySplit(line, out var key, out var value))
                    cfg._values[key] = value;
            }
            return cfg;
        }

        public string Get(string key, string def)
            => _values.TryGetValue(key, out var value) ? value : def;

        /// <summary>
        /// A missing key or a value that is not a whole number gives def.
        /// </summary>
        public int GetInt(string key, int def)
            => int.TryParse(Get(key, ""), out int v) ? v : def;

        public void SetDirty(string key, string value)
        {
            value ??= "";
            if (_values.TryGetValue(key, out var old) && old == value) return;

            _values[key] = value;
            if (!IsDirty(key))
                _dirty.Add(key);
        }

        public void PatchSave(string path, bool createBackup, bool forceRewrite)
        {
            if (_dirty.Count == 0 && !forceRewrite) return;

            if (createBackup && File.Exists(path))
                File.Copy(path, path + ".bak", true);

            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var output = new List<string>(_lines.Count + _dirty.Count);
            foreach (var line in _lines)
            {
                if (TrySplit(line, out var key, out _) && IsDirty(key))
                {
                    output.Add(key + "=" + _values[key]);
                    written.Add(key);
                }
                else
                {
                    output.Add(line);
                }
            }

            // Keys the file did not have go at the end.
            foreach (var key in _dirty)
            {
                if (!written.Contains(key))
                    output.Add(key + "=" + _values[key]);
            }

            File.WriteAllLines(path, output);
            _lines = output;
            _dirty.Clear();
        }

        private bool IsDirty(string key)
            => _dirty.Exists(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));

        private static bool TrySplit(string line, out string key, out string value)
        {
            key = value = "";
            var t = line.Trim();
            if (t.StartsWith(";") || t.StartsWith("#") || t.StartsWith("//")) return false;

            int eq = t.IndexOf('=');
            if (eq <= 0) return false;

            key = t.Substring(0, eq).Trim();
            value = t.Substring(eq + 1).Trim();
            return key.Length > 0;
        }
    }
}
