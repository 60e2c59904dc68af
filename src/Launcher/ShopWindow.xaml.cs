/*
 * Lets the player spend Chaos Points on shop items for one of their characters. On load it reads
 * the active login from Launcher.ini beside the executable, posts it to the shop API and fills the
 * character combo box. Choosing a character shows its balance and reports its PC number to an
 * owning LauncherWindow. Each item row is found by a numeric button Tag that names its Qty{id} and
 * Price{id} text blocks. Quantity steppers keep each count between 1 and 99 and recompute the row
 * price from the per-unit table. Buying checks the local balance, posts the order, and uses the
 * reply's prefix and balance= field to pick a message and update the shown points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using YourApp.UI;   // AppMessage

namespace Launcher;

public partial class ShopWindow : Window
{
    /// <summary>
    /// Read from ServerSettings on every use, so each request uses the current value.
    /// </summary>
    private static string ApiBase => ServerSettings.ApiBase;

    public class ShopChar
    {
        [JsonPropertyName("pcNo")]
        public int PcNo { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("chaos")]
        public int Chaos { get; set; }

        /// <summary>
        /// Gives the combo box text; for example, Chaos 12500 shows as "Name  (12 500 CP)".
        /// </summary>
        public override string ToString()
            => $"{Name}  ({FormatNumber(Chaos)} CP)";
    }

    /// <summary>
    /// Set once in the Loaded handler and sent with every buy request.
    /// </summary>
    private string _activeLogin = "";
    /// <summary>
    /// Stays null until a character is selected, and Buy_Click refuses while it is null. After a
    /// successful buy its Chaos is overwritten with the server's balance.
    /// </summary>
    private ShopChar? _selectedChar;

    public ShopWindow()
    {
        InitializeComponent();

        // Must run after InitializeComponent so FindName can resolve the Qty/Price elements; it
        // prices every row from its starting quantity text.
        for (int i = 1; i <= 10; i++) RefreshTotalPrice(i);

        this.Loaded += ShopWindow_Loaded;
    }

    private async void ShopWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _activeLogin = GetActiveLoginFromLauncherIni();

            if (string.IsNullOrWhiteSpace(_activeLogin))
            {
                AppMessage.Show("Launcher.ini: [Accounts] Active= is missing.");
                Close();
                return;
            }

            // Any exception, including the server body thrown by ApiGetCharsAsync, ends up in the
            // catch below.
            var chars = await ApiGetCharsAsync(_activeLogin);

            // Removing before adding keeps the handler attached exactly once if Loaded runs again.
            CbCharacters.SelectionChanged -= CbCharacters_SelectionChanged;
            CbCharacters.SelectionChanged += CbCharacters_SelectionChanged;

            // WPF does not allow Items.Clear while ItemsSource is set, so the source is detached
            // first.
            CbCharacters.ItemsSource = null;
            CbCharacters.Items.Clear();
            CbCharacters.ItemsSource = chars;

            if (chars.Count > 0)
            {
                // This raises SelectionChanged, which sets _selectedChar and the balance text.
                CbCharacters.SelectedIndex = 0;
                PushPresenceToLauncher(chars[0]);
            }
            else
            {
                TxtChaos.Text = "0";
                AppMessage.Show("No characters found for this account.");
            }
        }
        catch (Exception ex)
        {
            AppMessage.Show("Failed to load characters: " + ex.Message);
        }
    }

    private void WindowDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ---------------- Quantity steppers ----------------

    private void QtyPlus_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // The Tag holds the item id, 1 to 10, shared by the Qty{id} and Price{id} names.
        if (!int.TryParse(b.Tag?.ToString(), out int id)) return;

        var txt = FindName($"Qty{id}") as TextBlock;
        if (txt == null) return;

        // Unreadable text counts as 1, so plus then shows 2.
        if (!int.TryParse(txt.Text, out int q)) q = 1;
        q++;
        // Same upper bound that GetQty enforces when buying.
        if (q > 99) q = 99;

        txt.Text = q.ToString();
        RefreshTotalPrice(id);
    }

    private void QtyMinus_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        if (!int.TryParse(b.Tag?.ToString(), out int id)) return;

        var txt = FindName($"Qty{id}") as TextBlock;
        if (txt == null) return;

        if (!int.TryParse(txt.Text, out int q)) q = 1;
        q--;
        if (q < 1) q = 1;

        txt.Text = q.ToString();
        RefreshTotalPrice(id);
    }

    // Préço base (per-unit) de cada item da loja.
    private readonly Dictionary<int, int> _basePrices = new()
    {
        { 1, 10000 },
        { 2,  5000 },
        { 3,  5000 },
        { 4,   300 },
        { 5,    50 },
        { 6, 10000 },
        { 7, 21000 },
        { 8,  5000 },
        { 9, 10000 },
        { 10, 5000 },
    };

    /// <summary>
    /// Ids missing from the price table are ignored. For example, id 7 at quantity 3 gives 21000 *
    /// 3 = 63000, shown as "63 000"; the largest total, 21000 * 99 = 2079000, fits in an int.
    /// </summary>
    private void RefreshTotalPrice(int id)
    {
        if (!_basePrices.TryGetValue(id, out int basePrice)) return;

        var qtyTxt = FindName($"Qty{id}") as TextBlock;
        if (qtyTxt == null) return;

        int qty = 1;
        if (!int.TryParse(qtyTxt.Text, out qty)) qty = 1;

        int total = basePrice * qty;

        var priceTxt = FindName($"Price{id}") as TextBlock;
        if (priceTxt == null) return;

        priceTxt.Text = FormatNumber(total);
    }

    /// <summary>
    /// Clamps to 1..99 whatever the text holds, and returns 1 if the element or a number is
    /// missing.
    /// </summary>
    private int GetQty(int id)
    {
        var qtyTxt = FindName($"Qty{id}") as TextBlock;
        if (qtyTxt == null) return 1;

        int q;
        if (!int.TryParse(qtyTxt.Text, out q)) q = 1;
        if (q < 1) q = 1;
        if (q > 99) q = 99;
        return q;
    }

    // ---------------- UI events ----------------

    private void CbCharacters_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CbCharacters.SelectedItem is ShopChar ch)
        {
            _selectedChar = ch;
            TxtChaos.Text = FormatNumber(ch.Chaos);
            PushPresenceToLauncher(ch);
        }
        else
        {
            // Reached when the items source is cleared; the dash shows no balance and Buy is
            // blocked.
            _selectedChar = null;
            TxtChaos.Text = "—";
        }
    }

    private void PushPresenceToLauncher(ShopChar ch)
    {
        try
        {
            // Only a LauncherWindow owner is told. Errors are swallowed so a selection change
            // never fails because of the launcher.
            if (Owner is LauncherWindow lw)
            {
                lw.SetActivePcNo(ch.PcNo);
            }
        }
        catch { /* best-effort */ }
    }
 
    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_selectedChar == null)
            {
                AppMessage.Show("Please select a character first.");
                return;
            }

            if (sender is not Button btn) return;
            if (!int.TryParse(btn.Tag?.ToString(), out int shopId)) return;

            int qty = GetQty(shopId);

            // The local check covers only ids in the price table; for other ids the server
            // decides, answering NOMONEY if needed.
            if (_basePrices.TryGetValue(shopId, out int basePrice))
            {
                int cost = basePrice * qty;
                if (_selectedChar.Chaos < cost)
                {
                    AppMessage.Show("Not enough Chaos Points.");
                    return;
                }
            }

            var resp = await ApiBuyAsync(_activeLogin, _selectedChar.PcNo, shopId, qty);

            // The reply is a status prefix followed by &-separated fields, for example
            // "ShopBuy:OK&balance=2500", which ParseBalance turns into 2500.
            if (resp.StartsWith("ShopBuy:OK", StringComparison.OrdinalIgnoreCase))
            {
                // A reply without a readable balance= field yields 0.
                int newBal = ParseBalance(resp);
                _selectedChar.Chaos = newBal;
                TxtChaos.Text = FormatNumber(newBal);
                // Refresh makes the combo box re-read ToString, so the shown CP matches the new
                // balance.
                CbCharacters.Items.Refresh();
                AppMessage.Show("Purchase successful. The gift has been sent.");
            }
            else if (resp.StartsWith("ShopBuy:NOMONEY", StringComparison.OrdinalIgnoreCase))
            {
                AppMessage.Show("Not enough Chaos Points.");
            }
            else if (resp.StartsWith("ShopBuy:NOT_OWNER", StringComparison.OrdinalIgnoreCase))
            {
                AppMessage.Show("Error: the selected character does not belong to this account.");
            }
            else
            {
                AppMessage.Show("Purchase failed: " + resp);
            }
        }
        catch (Exception ex)
        {
            AppMessage.Show("Purchase failed: " + ex.Message);
        }
    }

    // ---------------- API ----------------

    private static int ParseBalance(string text)
    {
        // Null counts as empty, which returns 0.
        var parts = (text ?? "").Split('&');

        foreach (var p in parts)
        {
            if (p.StartsWith("balance=", StringComparison.OrdinalIgnoreCase))
            {
                var v = p.Substring("balance=".Length).Trim();
                if (int.TryParse(v, out int bal))
                    return bal;
            }
        }

        return 0;
    }

    /// <summary>
    /// Posts the login as form data. The HTTP status is ignored; a body that is not a JSON array
    /// becomes the exception message.
    /// </summary>
    private static async Task<List<ShopChar>> ApiGetCharsAsync(string login)
    {
        using var http = new HttpClient();
        var url = ApiBase.TrimEnd('/') + "/Shop/Chars/";

        using var content = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("login", login),
        });

        var resp = await http.PostAsync(url, content);
        var body = await resp.Content.ReadAsStringAsync();

        if (!body.TrimStart().StartsWith("["))
            throw new Exception(body);

        // Case-insensitive matching also accepts property names cased differently from the
        // JsonPropertyName values.
        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<List<ShopChar>>(body, opt) ?? new List<ShopChar>();
    }

    /// <summary>
    /// Returns the raw reply body whatever the status; Buy_Click interprets it.
    /// </summary>
    private static async Task<string> ApiBuyAsync(string login, int pcNo, int shopId, int qty)
    {
        using var http = new HttpClient();
        var url = ApiBase.TrimEnd('/') + "/Shop/Buy/";

        using var content = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("login",  login),
            new KeyValuePair<string, string>("pcNo",   pcNo.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("shopId", shopId.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("qty",    qty.ToString(CultureInfo.InvariantCulture)),
        });

        var resp = await http.PostAsync(url, content);
        return await resp.Content.ReadAsStringAsync();
    }

    // ---------------- Helpers ----------------

    private static string GetActiveLoginFromLauncherIni()
    {
        // Returns "" when the file is absent, which makes the Loaded handler close the window.
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.ini");
        if (!File.Exists(path)) return "";

        var section = "";
        // Tracks the current [section]; skips blank lines and ; or # comments. The first Active
        // key inside an Accounts section wins; key and section compare case-insensitively.
        foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }

            if (!section.Equals("Accounts", StringComparison.OrdinalIgnoreCase))
                continue;

            var eq = line.IndexOf('=');
            // Skips lines with no '=' or with an empty key.
            if (eq <= 0) continue;

            var key = line.Substring(0, eq).Trim();
            var val = line.Substring(eq + 1).Trim();

            if (key.Equals("Active", StringComparison.OrdinalIgnoreCase))
                return val;
        }

        return "";
    }

    private static string FormatNumber(int value)
    {
        // 1234567 -> "1 234 567"
        string s = value.ToString(CultureInfo.InvariantCulture);
        // Inserts a space every three digits from the right; for example, "10000" gets a space at
        // index 2, giving "10 000".
        for (int i = s.Length - 3; i > 0; i -= 3)
            s = s.Insert(i, " ");
        return s;
    }
}
