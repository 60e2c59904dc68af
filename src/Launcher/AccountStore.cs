/*
 * Reads and writes up to three remembered account emails, plus the active one, in the Accounts
 * section of Launcher.ini through SimpleIni. Load and Save apply the same cleanup: blank entries
 * are dropped, duplicates are removed ignoring case, at most three entries are kept, and an active
 * email that isn't in the list is replaced by the first entry, or null when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Launcher
{
    public static class AccountStore
    {
        private static string IniPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.ini");

        /// <summary>
        /// Загружает список аккаунтов и активный email из ini.
        /// </summary>
        public static (List<string> emails, string? active) Load()
        {
            var list = new List<string>();
            string? active = null;

            // Without a file, returns an empty list and a null active email without calling
            // SimpleIni.
            if (!File.Exists(IniPath))
                return (list, active);

            var sections = SimpleIni.Load(IniPath);

            active = SimpleIni.Get(sections, "Accounts", "Active", "");
            if (string.IsNullOrWhiteSpace(active)) active = null;

            for (int i = 1; i <= 3; i++)
            {
                var email = SimpleIni.Get(sections, "Accounts", $"Email{i}", "");
                if (!string.IsNullOrWhiteSpace(email))
                    list.Add(email.Trim());
            }

            list = list.Where(e => !string.IsNullOrWhiteSpace(e))
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .Take(3)
                       .ToList();

            if (active != null && !list.Any(e => e.Equals(active, StringComparison.OrdinalIgnoreCase)))
                active = list.FirstOrDefault();

            return (list, active);
        }

        /// <summary>
        /// Сохраняет список аккаунтов и активный email в ini.
        /// </summary>
        public static void Save(List<string> emails, string? active)
        {
            emails = emails.Where(e => !string.IsNullOrWhiteSpace(e))
                           .Select(e => e.Trim())
                           .Distinct(StringComparer.OrdinalIgnoreCase)
                           .Take(3)
                           .ToList();

            if (active != null && !emails.Any(e => e.Equals(active, StringComparison.OrdinalIgnoreCase)))
                active = emails.FirstOrDefault();

            // Starts from the file's current sections rather than an empty set, then overwrites
            // only the Accounts keys.
            var sections = SimpleIni.Load(IniPath);

            if (!sections.ContainsKey("Accounts"))
                sections["Accounts"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // All three slots are written on every save, empty ones as "", so an email removed
            // from the list is also cleared from the file.
            SimpleIni.Set(sections, "Accounts", "Active", active ?? "");
            SimpleIni.Set(sections, "Accounts", "Email1", emails.ElementAtOrDefault(0) ?? "");
            SimpleIni.Set(sections, "Accounts", "Email2", emails.ElementAtOrDefault(1) ?? "");
            SimpleIni.Set(sections, "Accounts", "Email3", emails.ElementAtOrDefault(2) ?? "");

            SimpleIni.Save(IniPath, sections);
        }
    }
}
