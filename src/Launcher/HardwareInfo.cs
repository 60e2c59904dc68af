using System;
using System.Collections.Generic;
using System.Management;

namespace Launcher
{
    public static class HardwareInfo
    {
        /// <summary>
        /// Names of the display adapters from WMI, without repeats. Where WMI is not available the
        /// list is empty, since SettingsWindow calls this from its constructor.
        /// </summary>
        public static List<string> GetGpuNames()
        {
            var names = new List<string>();
            if (!OperatingSystem.IsWindows()) return names;

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                foreach (var obj in searcher.Get())
                {
                    var name = obj["Name"]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name))
                        names.Add(name);
                }
            }
            catch { /* no WMI: no names */ }

            return names;
        }

        /// <summary>
        /// R2.cfg keeps the name in double quotes: videocard="Some GPU Name" gives Some GPU Name.
        /// </summary>
        public static string FromCfgVideoCard(string s)
            => (s ?? "").Trim().Trim('"');

        /// <summary>
        /// Some GPU Name gives "Some GPU Name"; an empty name stays empty.
        /// </summary>
        public static string ToCfgVideoCard(string s)
        {
            s = (s ?? "").Trim();
            return s.Length == 0 ? "" : "\"" + s + "\"";
        }
    }
}
