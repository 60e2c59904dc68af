/*
 * Keeps the launcher's UI language as one of three codes, swaps the matching string resource
 * dictionary into the running application, and saves the choice as a Language line in Launcher.ini
 * next to the executable. Init reads the file and applies the language without writing it back,
 * while later SetLanguage calls save unless save is false. Only one language dictionary stays
 * merged at a time, and it is found again through a marker key stored inside it. File errors while
 * reading or writing are swallowed, so a missing or locked ini falls back to KR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace LauncerR2
{
    public static class LanguageManager
    {
        // ---------- ini ----------
        private const string IniFileName = "Launcher.ini";
        private const string IniKey = "Language";
        private static readonly string IniPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IniFileName);

        /// <summary>
        /// Key stored inside each language dictionary this class creates, so the next switch can
        /// find and remove it among the other merged dictionaries.
        /// </summary>
        private const string LangDictTag = "__LANG_DICT__";

        public static string CurrentLang { get; private set; } = "KR";

        // ============================================================
        // Инициализация: читает язык из ini и применяет без сохранения
        // ============================================================
        public static void Init()
        {
            // An empty value such as "Language=" returns an empty string, not null, so it passes
            // through here and SetLanguage turns it into KR.
            string lang = ReadIniLang() ?? "KR";
            SetLanguage(lang, save: false);
        }

        // ============================================================
        // Смена языка. Если save=true — сохраняет в ini
        // ============================================================
        public static void SetLanguage(string lang, bool save = true)
        {
            // Only upper-cased, not trimmed: "ru" becomes RU, while "EN" or " RU" is outside the
            // set and becomes KR.
            lang = (lang ?? "KR").ToUpperInvariant();
            if (lang != "KR" && lang != "RU" && lang != "CN")
                lang = "KR";

            CurrentLang = lang;

            Uri uri = lang switch
            {
                "RU" => new Uri("languages/Strings.ru.xaml", UriKind.Relative),
                "CN" => new Uri("languages/Strings.zh.xaml", UriKind.Relative),
                _ => new Uri("languages/Strings.ko.xaml", UriKind.Relative)
            };

            var dict = new ResourceDictionary { Source = uri };
            dict[LangDictTag] = true;

            var app = Application.Current;
            // CurrentLang has already changed at this point; without an Application the method
            // returns before touching resources or the ini, even when save is true.
            if (app == null) return;

            var merged = app.Resources.MergedDictionaries;
            // Removing the previous language dictionary before adding the new one keeps repeated
            // switches from stacking dictionaries, and without the marker key it could not be told
            // apart from other merged dictionaries.
            var old = merged.FirstOrDefault(d => d.Contains(LangDictTag));
            if (old != null)
                merged.Remove(old);
            merged.Add(dict);

            // debug
            try
            {
                // Appends one line per call to lang_debug.txt in the base directory; failures are
                // ignored so the log can't stop the switch.
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang_debug.txt"),
                    $"SetLanguage: {lang}  {DateTime.Now:HH:mm:ss}\n");
            }
            catch { /* ignore */ }

            if (save)
                WriteIniLang(lang);
        }

        // ============================================================
        // Чтение / запись ini
        // ============================================================
        private static string? ReadIniLang()
        {
            try
            {
                if (!File.Exists(IniPath)) return null;
                // Returns the value of the first Language key anywhere in the file, skipping
                // section headers, blank lines and # or ; comments; a line like " language = ru "
                // yields "ru".
                foreach (var raw in File.ReadAllLines(IniPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0) continue;
                    if (line.StartsWith("#") || line.StartsWith(";")) continue;
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips lines with no '=' and lines that start with it, since they
                    // have no key.
                    if (eq <= 0) continue;
                    var key = line[..eq].Trim();
                    var val = line[(eq + 1)..].Trim();
                    if (string.Equals(key, IniKey, StringComparison.OrdinalIgnoreCase))
                        return val;
                }
            }
            catch { /* ignore */ }
            return null;
        }

        private static void WriteIniLang(string lang)
        {
            try
            {
                var lines = new List<string>();
                if (File.Exists(IniPath))
                    lines.AddRange(File.ReadAllLines(IniPath));

                bool found = false;
                // Replaces only the first Language line in place and keeps every other line,
                // including comments and other sections, as it was; if there is no such line, one
                // is appended at the end.
                for (int i = 0; i < lines.Count; i++)
                {
                    var t = lines[i].Trim();
                    if (t.Length == 0) continue;
                    if (t.StartsWith("#") || t.StartsWith(";")) continue;
                    int eq = t.IndexOf('=');
                    if (eq <= 0) continue;
                    var key = t[..eq].Trim();
                    if (string.Equals(key, IniKey, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = $"Language={lang}";
                        found = true;
                        break;
                    }
                }

                if (!found)
                    lines.Add($"Language={lang}");

                File.WriteAllLines(IniPath, lines);
            }
            catch { /* ignore */ }
        }
    }
}
