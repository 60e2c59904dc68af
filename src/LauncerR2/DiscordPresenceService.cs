/*
 * Publishes Discord Rich Presence through the DiscordRPC client. Start creates the client and a
 * timer that calls Invoke every 800 ms. SetLauncherPresence and SetGamePresence store the latest
 * details and state text and send them. The ready handler and the 2 s watch timer resend those
 * stored values. Every presence update goes through SafeSetPresence, which does nothing without a
 * client and swallows library errors.
 */
using DiscordRPC;
using DiscordRPC.Logging;
using System;
using System.Diagnostics;
using System.Threading;

namespace LauncerR2
{
    public sealed class DiscordPresenceService : IDisposable
    {
        private readonly string _clientId;
        private readonly string _discordUrl;
        private readonly string _downloadUrl;

        private DiscordRpcClient? _client;
        private Timer? _invokeTimer;
        private Timer? _watchTimer;
        private string? _watchProcess;

        /// <summary>
        /// Last text sent, kept so the ready handler and the watch timer can send it again; written
        /// on the caller's thread and read on timer threads.
        /// </summary>
        private string _lastDetails = "R2 Online";
        private string _lastState = "Популярный сервер R2 online";

        /// <summary>
        /// Image key and hover text set by Start and used in every presence sent.
        /// </summary>
        private string _largeKey = "r2";
        private string _largeText = "R2 Online";

        public DiscordPresenceService(string clientId, string discordUrl, string downloadUrl)
        {
            _clientId = (clientId ?? "").Trim();
            _discordUrl = discordUrl ?? "";
            _downloadUrl = downloadUrl ?? "";
        }

        public void Start(string largeImageKey = "r2", string largeImageText = "R2 Online")
        {
            // A second Start is ignored, so the image arguments of the first call stay in effect.
            if (_client != null) return;

            _largeKey = largeImageKey;
            _largeText = largeImageText;

            _client = new DiscordRpcClient(_clientId)
            {
                Logger = new ConsoleLogger { Level = LogLevel.Warning }
            };

            _client.OnReady += (_, __) =>
            {
                // Presence set before the connection was ready is sent again here from the stored
                // fields.
                SafeSetPresence(_lastDetails, _lastState);
            };

            _client.OnConnectionFailed += (_, __) =>
            {
                Debug.WriteLine("Discord RPC connection failed");
            };

            _client.OnError += (_, __) =>
            {
                Debug.WriteLine("Discord RPC error");
            };

            _client.Initialize();

            // Fires at once, then every 800 ms; reading _client each tick makes ticks do nothing
            // once Dispose nulls it, and exceptions are dropped.
            _invokeTimer = new Timer(_ =>
            {
                try { _client?.Invoke(); } catch { }
            }, null, 0, 800);
        }

        public void SetLauncherPresence(string details, string state)
        {
            // Blank input falls back to default text, e.g. "  " gives "R2 Online".
            _lastDetails = string.IsNullOrWhiteSpace(details) ? "R2 Online" : details.Trim();
            _lastState = string.IsNullOrWhiteSpace(state) ? "Популярный сервер R2 online" : state.Trim();
            SafeSetPresence(_lastDetails, _lastState);
        }

        /// <summary>
        /// State is "Lv {level}" plus " • name" and " • [guild]" when not blank: level 5, name
        /// "Hero" and guild "Guild" give "Lv 5 • Hero • [Guild]".
        /// </summary>
        public void SetGamePresence(string name, int level, string guild, string serverName = "R2 Online")
        {
            name = (name ?? "").Trim();
            guild = (guild ?? "").Trim();

            string detailsSafe = string.IsNullOrWhiteSpace(serverName) ? "R2 Online" : serverName.Trim();
            string stateSafe = $"Lv {level}";

            if (!string.IsNullOrWhiteSpace(name))
                stateSafe += " • " + name;

            if (!string.IsNullOrWhiteSpace(guild))
                stateSafe += " • [" + guild + "]";

            _lastDetails = detailsSafe;
            _lastState = stateSafe;

            SafeSetPresence(_lastDetails, _lastState);
        }

        /// <summary>
        /// A blank name returns without a timer; a repeat call disposes the old timer so only one
        /// runs.
        /// </summary>
        public void StartWatchingGame(string processNameWithoutExe)
        {
            _watchProcess = processNameWithoutExe?.Trim();
            if (string.IsNullOrWhiteSpace(_watchProcess)) return;

            _watchTimer?.Dispose();
            _watchTimer = new Timer(_ =>
            {
                try
                {
                    // Ticks before Start creates the client do nothing.
                    if (_client == null) return;

                    var procs = Process.GetProcessesByName(_watchProcess!);
                    foreach (var p in procs) p.Dispose();

                    // The presence is sent again every 2 s, whether the game runs or not.
                    SafeSetPresence(_lastDetails, _lastState);
                }
                catch { }
            }, null, 0, 2000);
        }

        private void SafeSetPresence(string details, string state)
        {
            if (_client == null) return;

            try
            {
                _client.SetPresence(new RichPresence
                {
                    Details = details,
                    State = state,
                    Assets = new Assets
                    {
                        LargeImageKey = _largeKey,
                        LargeImageText = _largeText
                    },
                    Buttons = new[]
                    {
                        new Button { Label = "Discord", Url = _discordUrl },
                        new Button { Label = "Download Launcher", Url = _downloadUrl }
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Each step is guarded on its own so one failure doesn't skip the rest; after _client is
        /// nulled, presence calls do nothing.
        /// </summary>
        public void Dispose()
        {
            try { _watchTimer?.Dispose(); } catch { }
            try { _invokeTimer?.Dispose(); } catch { }

            try { _client?.ClearPresence(); } catch { }
            try { _client?.Dispose(); } catch { }

            _client = null;
        }
    }
}
