/*
 * Loads a ranking of items from the server and exposes it as bindable rows with loading, error and
 * footer status. LoadAsync posts an empty form body to the top-item endpoint, reads the reply as a
 * JSON array, sorts it by item type and refills Items. Status properties raise PropertyChanged on
 * each set so a bound view can follow the request.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher
{
    public class TopItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Read on each access, so a change to ServerSettings.ApiBase applies to the next load.
        /// </summary>
        private static string ApiUrl => ServerSettings.ApiBase + "/Top/Item/";
        /// <summary>
        /// One client is shared by all instances; a request running past 10 seconds throws and ends
        /// up in LoadAsync's catch.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

    public ObservableCollection<TopItemRow> Items { get; } = new ObservableCollection<TopItemRow>();

    private bool _isLoading;
    private bool _hasError;
    private string _errorText = "";
    private string _footerText = "Ready";

    /// <summary>
    /// Sort keys are indexes into this array. An unlisted type gets -1 and sorts first. For
    /// example, types 7, 5 and 1 get keys 4, -1 and 0, giving the order 5, 1, 7.
    /// </summary>
    private static readonly int[] TypeOrder = { 1, 2, 3, 6, 7, 8, 17, 18, 20 };

    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
    }

    public bool HasError
    {
        get => _hasError;
        set { _hasError = value; OnPropertyChanged(nameof(HasError)); }
    }

    public string ErrorText
    {
        get => _errorText;
        set { _errorText = value; OnPropertyChanged(nameof(ErrorText)); }
    }

    public string FooterText
    {
        get => _footerText;
        set { _footerText = value; OnPropertyChanged(nameof(FooterText)); }
    }


        /// <summary>
        /// Cancellation through ct throws and is handled like any other failure, so it sets
        /// HasError and shows the exception message.
        /// </summary>
        public async Task LoadAsync(CancellationToken ct)
        {
            IsLoading = true;
            HasError = false;
            ErrorText = "";
            FooterText = "Loading...";

            try
            {
                var content = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");

                using var resp = await _http.PostAsync(ApiUrl, content, ct);
                resp.EnsureSuccessStatusCode();

                var json = await resp.Content.ReadAsStringAsync(ct);

                // A JSON body of null becomes an empty list. A parse error throws before Items is
                // cleared, so the previous rows stay visible.
                var list = JsonSerializer.Deserialize<TopItemDto[]>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? Array.Empty<TopItemDto>();

                Items.Clear();

                var ordered = list
                    .OrderBy(x => Array.IndexOf(TypeOrder, x.Type))
                    .ToList();

                foreach (var x in ordered)
                {
                    Items.Add(new TopItemRow
                    {
                        ItemType = x.Type,
                        CharacterName = x.Character,
                        ItemName = x.ItemName,
                        Enhancement = x.Enhance,
                    });
                }

                FooterText = $"Updated: {DateTime.Now:T}";
            }
            catch (Exception ex)
            {
                HasError = true;
                ErrorText = ex.Message;
                FooterText = "Error";
            }
            finally
            {
                // Runs on success and on failure, so the loading flag is always reset.
                IsLoading = false;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string n) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
