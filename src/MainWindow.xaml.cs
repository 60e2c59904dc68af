/*
 * Main launcher window. It loads the level ranking into its data context once shown, and keeps the
 * typed e-mail as the active account before each action that needs one. It opens the settings,
 * shop, boss-kill, top-item and password windows and starts the game client. SaveActiveLogin gates
 * the shop, boss kills, password change and start: each handler returns early when it gives null.
 * Start runs CriticalFileGuard with the typed login and password, then passes the login and the
 * returned seal to R2Client.exe; an exception anywhere on that path only shows its message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using LauncerR2;
using YourApp.UI;

namespace Launcher
{
    public partial class LauncherWindow : Window
    {
        /// <summary>
        /// One client shared by every window of this type and by each start's guard. No base
        /// address is set on it, since ServerSettings.ApiBase is read again for each request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Folder of the launcher executable: R2.cfg and R2Client.exe are resolved against it, and
        /// it is the folder handed to CriticalFileGuard.
        /// </summary>
        private static readonly string LauncherDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly TopLvlViewModel _topLvl = new();

        public int ActivePcNo { get; private set; }

        public LauncherWindow()
        {
            InitializeComponent();
            // The window's bindings resolve against the level ranking view model.
            DataContext = _topLvl;

            // The saved e-mails fill the drop-down; a null active account gives an empty box.
            var (emails, active) = AccountStore.Load();
            CbEmail.ItemsSource = emails;
            CbEmail.Text = active ?? "";

            // The ranking loads only after the window is shown, with no cancellation. Per the
            // tests, LoadAsync reports an unreachable server through HasError rather than
            // throwing.
            Loaded += async (_, __) => await _topLvl.LoadAsync(CancellationToken.None);
        }

        /// <summary>
        /// Saves the typed e-mail as the active account, since ShopWindow reads it from Launcher.ini.
        /// Gives null when no e-mail was typed.
        /// </summary>
        private string? SaveActiveLogin()
        {
            // Trimmed, so a box holding only spaces counts as empty.
            string login = CbEmail.Text.Trim();
            if (login.Length == 0)
            {
                AppMessage.Show("Enter your e-mail.");
                return null;
            }

            // The list is read again from disk, not from CbEmail.ItemsSource, and a login not yet
            // stored (compared ignoring case) goes first. Per AccountStoreTests, Save keeps only
            // the first three distinct e-mails. So with three already stored, a new login pushes
            // the last one out.
            var (emails, _) = AccountStore.Load();
            if (!emails.Any(e => e.Equals(login, StringComparison.OrdinalIgnoreCase)))
                emails.Insert(0, login);
            AccountStore.Save(emails, login);
            return login;
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // R2.cfg beside the launcher; the dialog is modal, so this window stays blocked until
            // it closes.
            new SettingsWindow(Path.Combine(LauncherDir, "R2.cfg")) { Owner = this }.ShowDialog();
        }

        private void BtnShop_Click(object sender, RoutedEventArgs e)
        {
            if (SaveActiveLogin() == null) return;
            new ShopWindow { Owner = this }.ShowDialog();
        }

        private void BtnBossKills_Click(object sender, RoutedEventArgs e)
        {
            var login = SaveActiveLogin();
            if (login == null) return;
            // The login goes to this window as an argument, unlike the shop.
            new BossKillsWindow(login) { Owner = this }.ShowDialog();
        }

        private void BtnTopItems_Click(object sender, RoutedEventArgs e)
        {
            // Show, not ShowDialog: the list stays open beside the launcher, and each click opens
            // another one.
            new TopItemWindow { Owner = this }.Show();
        }

        private void BtnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var login = SaveActiveLogin();
            if (login == null) return;
            // Only when the dialog returns true is its new password copied into the box, so the
            // next start uses it.
            var dlg = new ChangePasswordWindow(login) { Owner = this };
            if (dlg.ShowDialog() == true)
                PbPassword.Password = dlg.NewPassword;
        }

        private void BtnLanguage_Click(object sender, RoutedEventArgs e)
        {
            // Each language button carries its code in Tag; a button with no string Tag does
            // nothing.
            if (sender is Button b && b.Tag is string lang)
                LanguageManager.SetLanguage(lang);
        }

        /// <summary>
        /// Called by ShopWindow for the chosen character: shows it in Discord. Best-effort, so
        /// every failure stays quiet.
        /// </summary>
        public async void SetActivePcNo(int pcNo)
        {
            // Set before the request, so ActivePcNo changes even when the Discord update fails.
            ActivePcNo = pcNo;
            try
            {
                // The characters are fetched for the e-mail now in the box, not for a stored
                // login.
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = CbEmail.Text.Trim() });
                using var resp = await _http.PostAsync(ServerSettings.ApiBase + "/Boss/Chars/", form);
                var json = await resp.Content.ReadAsStringAsync();
                // Case-insensitive matching lets JSON field names fill ApiCharacter's members
                // whatever their case.
                var chars = JsonSerializer.Deserialize<List<BossKillsWindow.ApiCharacter>>(
                    json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A pcNo not in the list leaves the presence unchanged; with App.Discord null,
                // nothing is sent.
                var ch = chars?.FirstOrDefault(c => c.pcNo == pcNo);
                if (ch != null)
                    App.Discord?.SetGamePresence(ch.name, ch.level, ch.guild);
            }
            catch { /* best-effort */ }
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            var login = SaveActiveLogin();
            if (login == null) return;

            try
            {
                // A new guard per click, built with the API base current at that moment.
                // CheckRepairAndVerifyAsync throws on failure (the tests see this for an unsigned
                // manifest), so the client starts only after it returns.
                var guard = new CriticalFileGuard(_http, ServerSettings.ApiBase, LauncherDir);
                var result = await guard.CheckRepairAndVerifyAsync(login, PbPassword.Password);

                // ArgumentList quotes each value, so a login with spaces still arrives as one
                // argument. Relative paths in the client resolve against the launcher folder.
                Process.Start(new ProcessStartInfo(Path.Combine(LauncherDir, "R2Client.exe"))
                {
                    WorkingDirectory = LauncherDir,
                    ArgumentList = { login, result.seal }
                });
            }
            catch (Exception ex)
            {
                // Only the message is shown; after a failed check the game is not started.
                AppMessage.Show(ex.Message);
            }
        }
    }
}
