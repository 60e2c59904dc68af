/*
 * Fetches a ranked character list from the server and exposes it for data binding. LoadAsync posts
 * a request for 50 entries, deserializes the JSON array, numbers each entry and replaces the
 * contents of Characters. Each status property raises PropertyChanged on every set, so a bound
 * view can follow progress and failure.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher
{
    public class TopLvlViewModel : INotifyPropertyChanged
    {
        private bool _isLoading;
        private bool _hasError;
        private string _errorText = "";
        private string _footerText = "Ready";

        public ObservableCollection<TopCharacter> Characters { get; } = new();

        /// <summary>
        /// One client is shared by all instances, and each request gives up after 15 seconds.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static string ApiUrl => ServerSettings.ApiBase + "/Top/Level/";
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public bool IsLoading { get => _isLoading; set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }
        public bool HasError { get => _hasError; set { _hasError = value; OnPropertyChanged(nameof(HasError)); } }
        public string ErrorText { get => _errorText; set { _errorText = value; OnPropertyChanged(nameof(ErrorText)); } }
        public string FooterText { get => _footerText; set { _footerText = value; OnPropertyChanged(nameof(FooterText)); } }

        public async Task LoadAsync(CancellationToken ct)
        {
            IsLoading = true;
            HasError = false;
            ErrorText = "";
            FooterText = "Loading...";

            try
            {
                var content = new StringContent("take=50", Encoding.UTF8, "application/x-www-form-urlencoded");
                using var resp = await _http.PostAsync(ApiUrl, content, ct);

                // A non-success status throws here and lands in the general catch, and Characters
                // keeps its earlier contents because it has not been cleared yet.
                resp.EnsureSuccessStatusCode();

                var jsonText = await resp.Content.ReadAsStringAsync(ct);
                // A JSON body of null gives an empty array, so the list is cleared and the footer
                // reads "Loaded: 0".
                var list = JsonSerializer.Deserialize<TopCharacter[]>(jsonText, _json) ?? Array.Empty<TopCharacter>();

                Characters.Clear();
                // Ranks follow response order from 1, so the third entry gets Rank 3.
                var rank = 1;
                foreach (var c in list)
                {
                    c.Rank = rank++;
                    Characters.Add(c);
                }
                FooterText = $"Loaded: {Characters.Count}";
            }
            catch (OperationCanceledException)
            {
                // The 15-second timeout also ends here, because HttpClient reports it as a
                // cancellation.
                FooterText = "Cancelled";
            }
            catch (Exception ex)
            {
                HasError = true;
                ErrorText = ex.Message;
                FooterText = "Error";
            }
            finally
            {
                // Runs on success, cancellation and error alike, so IsLoading never stays true.
                IsLoading = false;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
