/*
 * Reads and writes INI-style files as a case-insensitive map from section name to a key/value map,
 * and compares version strings. Load and Save round-trip that map but drop comments and blank
 * lines; Get and Set work on it in memory. NormalizeVer cuts raw version text to its first word,
 * and GetVer, VersionEquals and VersionCompare all go through it.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class SimpleIni
{
    public static Dictionary<string, Dictionary<string, string>> Load(string path)
    {
        var data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // A missing file yields an empty map rather than an error.
        if (!File.Exists(path)) return data;

        // Pairs before any header go into an unnamed section, which Save writes back as "[]".
        string currentSection = "";

        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                currentSection = line.Substring(1, line.Length - 2).Trim();
                if (!data.ContainsKey(currentSection))
                    data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            int idx = line.IndexOf('=');
            // Lines with no '=' or starting with '=' are skipped. Only the first '=' splits, so
            // "a=b=c" gives key "a" and value "b=c", and a repeated key keeps its last value.
            if (idx <= 0) continue;

            string key = line.Substring(0, idx).Trim();
            string value = line.Substring(idx + 1).Trim();

            if (!data.ContainsKey(currentSection))
                data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            data[currentSection][key] = value;
        }

        return data;
    }

    public static void Save(string path, Dictionary<string, Dictionary<string, string>> data)
    {
        // Overwrites the whole file, UTF-8 without a byte-order mark by StreamWriter's default.
        using var sw = new StreamWriter(path, false);

        foreach (var section in data)
        {
            sw.WriteLine("[" + section.Key + "]");
            foreach (var kv in section.Value)
                sw.WriteLine(kv.Key + "=" + kv.Value);
            sw.WriteLine();
        }
    }

    public static string Get(Dictionary<string, Dictionary<string, string>> data, string section, string key, string def = "")
    {
        if (data.TryGetValue(section, out var sec) && sec.TryGetValue(key, out var value))
            return value;
        return def;
    }

    public static void Set(Dictionary<string, Dictionary<string, string>> data, string section, string key, string value)
    {
        if (!data.ContainsKey(section))
            data[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        data[section][key] = value ?? "";
    }

    public static string NormalizeVer(string s)
    {
        // Null or blank gives "0"; "1.2.3 beta\r\n" gives "1.2.3" after the null-character,
        // line-break and space cuts below.
        if (string.IsNullOrWhiteSpace(s)) return "0";

        s = s.Replace("\0", "").Trim();

        // Trim does not count U+FEFF as white space, so a leading byte-order mark is removed here.
        if (s.Length > 0 && s[0] == '\uFEFF')
            s = s.TrimStart('\uFEFF');

        int cut = s.IndexOfAny(new[] { '\r', '\n' });
        if (cut >= 0) s = s.Substring(0, cut);

        // Splits on spaces only, so a tab stays part of the first word.
        string first = s.Split(' ')[0].Trim();
        return string.IsNullOrWhiteSpace(first) ? "0" : first;
    }

    public static string GetVer(Dictionary<string, Dictionary<string, string>> data, string section, string key, string def = "0")
        => NormalizeVer(Get(data, section, key, def));

    public static bool VersionEquals(string a, string b)
        => string.Equals(NormalizeVer(a), NormalizeVer(b), StringComparison.OrdinalIgnoreCase);

    public static int VersionCompare(string a, string b)
    {
        string na = NormalizeVer(a);
        string nb = NormalizeVer(b);

        // Numeric comparison only when both parse, so "1.10" is greater than "1.9"; a single part
        // such as "10" counts as "10.0". Otherwise ordinal text comparison ignoring case.
        if (Version.TryParse(na.Contains('.') ? na : na + ".0", out var va)
            && Version.TryParse(nb.Contains('.') ? nb : nb + ".0", out var vb))
            return va.CompareTo(vb);

        return string.Compare(na, nb, StringComparison.OrdinalIgnoreCase);
    }
}
