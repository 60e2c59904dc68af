/*
 * Shows boss respawn states for the characters of the account whose login is passed in. On load it
 * posts the login to Boss/Chars, fills the character combo box and selects the first entry. A
 * selection change or the Refresh button then posts the login and the character number to
 * Boss/GuildState and binds the returned records as view items. Server JSON is read into the Api
 * classes and turned into view classes that carry ready-made texts, a brush and status flags. HTTP
 * errors and exceptions in the async handlers are reported in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Launcher
{
    public partial class BossKillsWindow : Window
    {
        /// <summary>
        /// One HttpClient shared by every instance of this window, with default settings.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private readonly string _activeLogin;
        private static string ApiBase => ServerSettings.ApiBase;

        public BossKillsWindow(string activeLogin)
        {
            InitializeComponent();
            // Null becomes an empty string, which the Loaded handler then rejects.
            _activeLogin = (activeLogin ?? "").Trim();
            Loaded += BossKillsWindow_Loaded;
        }

        /// <summary>
        /// async void because it is an event handler; its catch is where exceptions from
        /// LoadCharactersAsync, such as network failures or malformed JSON, end up.
        /// </summary>
        private async void BossKillsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                TxtStatus.Text = "Подготовка...";

                if (string.IsNullOrWhiteSpace(_activeLogin))
                {
                    TxtStatus.Text = "Активный логин не передан";
                    MessageBox.Show("Активный логин не передан из главного окна лаунчера.");
                    return;
                }

                TxtLogin.Text = "Логин: " + _activeLogin;
                await LoadCharactersAsync();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Ошибка загрузки";
                MessageBox.Show(ex.Message);
            }
        }

        private void WindowDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await RefreshBossesAsync();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Ошибка загрузки боссов";
                MessageBox.Show(ex.Message);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void CbCharacters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made before the window has loaded; the selection made by
            // LoadCharactersAsync after load passes this check.
            if (!IsLoaded) return;
            try
            {
                await RefreshBossesAsync();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Ошибка загрузки боссов";
                MessageBox.Show(ex.Message);
            }
        }

        private void CbCharacters_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // While the list is closed, the wheel event is marked handled so it doesn't reach the
            // combo box, where it could move the selection and start a boss reload.
            if (sender is ComboBox cb && !cb.IsDropDownOpen)
            {
                e.Handled = true;
            }
        }

        private async Task LoadCharactersAsync()
        {
            TxtStatus.Text = "Загружаем персонажей...";

            var form = new Dictionary<string, string>
            {
                ["login"] = _activeLogin
            };

            var response = await _http.PostAsync(
                ApiBase + "/Boss/Chars/",
                new FormUrlEncodedContent(form));

            // The body is read before the status check so that the server's error text can be
            // shown.
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                TxtStatus.Text = "Ошибка загрузки персонажей";
                MessageBox.Show("API /Boss/Chars/ вернул ошибку:\n" + json);
                return;
            }

            // Case-insensitive matching lets keys like PcNo or pcno fill the lower-case
            // properties; a literal null body gives an empty list, while malformed JSON throws to
            // the caller.
            var chars = JsonSerializer.Deserialize<List<ApiCharacter>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<ApiCharacter>();

            var items = chars.Select(x => new CharacterViewItem
            {
                PcNo = x.pcNo,
                Name = x.name ?? "",
                Level = x.level,
                Class = x.@class ?? "",
                Guild = x.guild ?? "",
                GuildNo = x.guildNo,
                DisplayText = BuildCharacterDisplay(x)
            }).ToList();

            CbCharacters.ItemsSource = null;
            CbCharacters.ItemsSource = items;

            if (items.Count > 0)
            {
                // Selecting the first character gives RefreshBossesAsync a SelectedItem; with no
                // characters the boss list is cleared here instead, because no refresh will run.
                CbCharacters.SelectedIndex = 0;
                TxtStatus.Text = $"Персонажей загружено: {items.Count}";
            }
            else
            {
                TxtGuildInfo.Text = "Гильдия: нет персонажей";
                TxtStatus.Text = "На аккаунте нет персонажей";
                BossItemsControl.ItemsSource = null;
            }
        }

        /// <summary>
        /// A blank guild shows as No Guild, for example name Name, level 50, class Mage gives "Name
        /// | Lv.50 | Mage | No Guild".
        /// </summary>
        private string BuildCharacterDisplay(ApiCharacter x)
        {
            var guild = string.IsNullOrWhiteSpace(x.guild) ? "No Guild" : x.guild;
            return $"{x.name} | Lv.{x.level} | {x.@class} | {guild}";
        }

        private async Task RefreshBossesAsync()
        {
            // Does nothing without a selected character, for example when Refresh is pressed on an
            // account with no characters.
            if (CbCharacters.SelectedItem is not CharacterViewItem selected)
                return;

            TxtGuildInfo.Text = "Гильдия: " + (string.IsNullOrWhiteSpace(selected.Guild) ? "No Guild" : selected.Guild);
            TxtStatus.Text = "Загружаем боссов...";

            var form = new Dictionary<string, string>
            {
                ["login"] = _activeLogin,
                ["pcNo"] = selected.PcNo.ToString()
            };

            // pcNo is sent as the decimal text of the selected character's number, together with
            // the login.
            var response = await _http.PostAsync(
                ApiBase + "/Boss/GuildState/",
                new FormUrlEncodedContent(form));

            var json = await response.Content.ReadAsStringAsync();
            // On an HTTP error the previous boss list stays bound; only the status text changes
            // and a message is shown.
            if (!response.IsSuccessStatusCode)
            {
                TxtStatus.Text = "Ошибка загрузки боссов";
                MessageBox.Show("API /Boss/GuildState/ вернул ошибку:\n" + json);
                return;
            }

            var data = JsonSerializer.Deserialize<List<ApiBossState>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<ApiBossState>();

            var items = data.Select(ToViewItem).ToList();
            BossItemsControl.ItemsSource = items;

            TxtStatus.Text = $"Записей боссов: {items.Count}";
        }

        /// <summary>
        /// The normalized status picks the headline text and brush: alive shows an available-now
        /// text, random shows leftMaxText after "рандом", and everything else counts as dead and
        /// shows leftMinText after "через". For example, status "respawn_window" with leftMaxText
        /// "00:12:00" gives "рандом 00:12:00", and the three flags mirror that same status.
        /// </summary>
        private BossViewItem ToViewItem(ApiBossState x)
        {
            var status = NormalizeStatus(x.status);

            var killer = string.IsNullOrWhiteSpace(x.killerCharName) ? "?" : x.killerCharName;
            var killerGuild = string.IsNullOrWhiteSpace(x.killerGuildName) ? "No Guild" : x.killerGuildName;

            string mainRespawnText;
            Brush mainRespawnBrush;

            if (status == "alive")
            {
                mainRespawnText = "Доступен сейчас";
                mainRespawnBrush = MakeBrush("#22C55E");
            }
            else if (status == "random")
            {
                mainRespawnText = "рандом " + SafeTime(x.leftMaxText);
                mainRespawnBrush = MakeBrush("#F59E0B");
            }
            else
            {
                mainRespawnText = "через " + SafeTime(x.leftMinText);
                mainRespawnBrush = MakeBrush("#EF4444");
            }

            var rndText = "рандом: " + SafeTime(x.respawnRandomText);
            var infoResp = "Респ: " + SafeTime(x.respawnBaseText) + " + рандом " + SafeTime(x.respawnRandomText);
            var infoWindow = "Окно: " + SafeStr(x.respawnMinTime, "-") + " - " + SafeStr(x.respawnMaxTime, "-");

            return new BossViewItem
            {
                BossName = SafeStr(x.bossName, "-"),
                KillerGuildName = killerGuild,
                LastDeathTimeText = SafeStr(x.lastDeathTime, "-"),
                MainRespawnText = mainRespawnText,
                RandomRespawnText = rndText,
                KillerInfoText = "Убил: " + killer + " | " + killerGuild,
                RespawnInfoText = infoResp,
                WindowInfoText = infoWindow,
                MainRespawnBrush = mainRespawnBrush,
                IsAlive = status == "alive",
                IsDead = status == "dead",
                IsRandom = status == "random"
            };
        }

        /// <summary>
        /// Trims and lower-cases, maps respawn_window to random, and treats empty or unknown values
        /// as dead: " Alive " becomes alive and "spawning" becomes dead.
        /// </summary>
        private string NormalizeStatus(string status)
        {
            status = (status ?? "").Trim().ToLowerInvariant();
            if (status == "respawn_window") return "random";
            if (status == "random" || status == "alive" || status == "dead") return status;
            return "dead";
        }

        /// <summary>
        /// Blank times show as 00:00:00 so the composed strings keep their shape.
        /// </summary>
        private string SafeTime(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "00:00:00" : value;
        }

        private string SafeStr(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Parses the hex string through BrushConverter into a new brush on each call.
        /// </summary>
        private Brush MakeBrush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }

        private class CharacterViewItem
        {
            public int PcNo { get; set; }
            public string Name { get; set; } = "";
            public int Level { get; set; }
            public string Class { get; set; } = "";
            public string Guild { get; set; } = "";
            public int GuildNo { get; set; }
            public string DisplayText { get; set; } = "";
            public override string ToString() => DisplayText;
        }

        private class BossViewItem
        {
            public string BossName { get; set; } = "";
            public string KillerGuildName { get; set; } = "";
            public string LastDeathTimeText { get; set; } = "-";
            public string MainRespawnText { get; set; } = "";
            public string RandomRespawnText { get; set; } = "";
            public string KillerInfoText { get; set; } = "";
            public string RespawnInfoText { get; set; } = "";
            public string WindowInfoText { get; set; } = "";
            public Brush MainRespawnBrush { get; set; } = Brushes.White;
            public bool IsAlive { get; set; }
            public bool IsDead { get; set; }
            public bool IsRandom { get; set; }
        }

        internal class ApiCharacter
        {
            public int pcNo { get; set; }
            public string name { get; set; } = "";
            public int level { get; set; }
            public string @class { get; set; } = "";
            public string guild { get; set; } = "";
            public int guildNo { get; set; }
        }

        /// <summary>
        /// Server boss record; ToViewItem reads its names, time texts and status, and property
        /// names match the JSON keys ignoring case.
        /// </summary>
        private class ApiBossState
        {
            public int mid { get; set; }
            public string bossName { get; set; } = "";
            public int killerPcNo { get; set; }
            public string killerCharName { get; set; } = "";
            public int killerGuildNo { get; set; }
            public string killerGuildName { get; set; } = "";
            public string lastDeathTime { get; set; } = "";
            public int respawnTick { get; set; }
            public int varRespawnTick { get; set; }
            public string respawnBaseText { get; set; } = "";
            public string respawnRandomText { get; set; } = "";
            public string respawnMinTime { get; set; } = "";
            public string respawnMaxTime { get; set; } = "";
            public string leftMinText { get; set; } = "";
            public string leftMaxText { get; set; } = "";
            public string status { get; set; } = "";
        }
    }
}
