using System;
using System.IO;

namespace Launcher
{
    /// <summary>
    /// The game API address: Launcher.ini, [Server] ApiBase, in the launcher's folder.
    /// </summary>
    public static class ServerSettings
    {
        private const string DefaultApiBase = "http://203.0.113.10:8080";

        /// <summary>
        /// Read on each use, so a changed Launcher.ini applies to the next request. No trailing '/'.
        /// </summary>
        public static string ApiBase
        {
            get
            {
                var ini = SimpleIni.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.ini"));
                var value = SimpleIni.Get(ini, "Server", "ApiBase", "").Trim();
                return (value.Length == 0 ? DefaultApiBase : value).TrimEnd('/');
            }
        }
    }
}
