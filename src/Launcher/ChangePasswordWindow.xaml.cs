/*
 * A dialog that asks for the old and new password of one account and posts them to the
 * ChangePassword endpoint. It closes with DialogResult true only when the server reply reports
 * success, and the caller can then read OldPassword and NewPassword, which stay empty otherwise. A
 * busy flag blocks a second submit, or closing, while a request is in flight.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using YourApp.UI;

namespace Launcher
{
    public partial class ChangePasswordWindow : Window
    {
        private static string ApiBase => ServerSettings.ApiBase;
        /// <summary>
        /// Shared client with a 10-second timeout; a timeout surfaces as an exception that
        /// ChangePasswordAsync reports as a network error.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private bool _busy;

        public string Email { get; }
        public string OldPassword { get; private set; } = "";
        public string NewPassword { get; private set; } = "";

        public ChangePasswordWindow(string email)
        {
            InitializeComponent();

            Email = email;
            // Prefix_Email is looked up in the application resources; if it isn't found,
            // TryFindResource returns null and only the email is shown.
            TxtEmail.Text = $"{Application.Current.TryFindResource("Prefix_Email")}{email}";
        }

        private void WindowDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            DialogResult = false;
            Close();
        }

        private async void BtnChange_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            string oldPass = PbOld.Password;
            string newPass = PbNew.Password;

            // Checks run before the busy flag is set: both fields must be non-blank and the new
            // password must have at least 6 characters, so "abc12" is rejected without a request.
            if (string.IsNullOrWhiteSpace(oldPass) || string.IsNullOrWhiteSpace(newPass))
            {
                TxtStatus.Text = "Fill old and new password.";
                return;
            }

            if (newPass.Length < 6)
            {
                TxtStatus.Text = "New password is too short (min 6).";
                return;
            }

            _busy = true;
            try
            {
                TxtStatus.Text = "Changing password...";
                bool ok = await ChangePasswordAsync(Email, oldPass, newPass);

                if (ok)
                {
                    TxtStatus.Text = "Password changed successfully.";

                    // Stored only on success, just before setting DialogResult, so the caller sees
                    // them only after a confirmed change.
                    OldPassword = oldPass;
                    NewPassword = newPass;
                    DialogResult = true;
                    Close();
                }
            }
            finally
            {
                // On failure the window stays open with its fields intact for another try, and
                // ChangePasswordAsync has already shown the reason.
                _busy = false;
            }
        }

        private static async Task<bool> ChangePasswordAsync(string login, string oldPass, string newPass)
        {
            try
            {
                string url = ApiBase + "/ChangePassword/";

                var form = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string,string>("login", login),
                    new KeyValuePair<string,string>("old", oldPass),
                    new KeyValuePair<string,string>("new", newPass)
                });

                var resp = await _http.PostAsync(url, form);
                string body = await resp.Content.ReadAsStringAsync();

                // Success needs both a 2xx status and Change:OK in the body; the BADOLD and BANNED
                // markers are recognized whatever the status, and any other reply is shown as
                // received.
                if (resp.IsSuccessStatusCode && body.Contains("Change:OK")) return true;

                if (body.Contains("Change:BADOLD"))
                {
                    AppMessage.Show("Old password is incorrect.");
                    return false;
                }
                if (body.Contains("Change:BANNED"))
                {
                    AppMessage.Show("Your IP is banned.");
                    return false;
                }

                AppMessage.Show("Change password error: " + body);
                return false;
            }
            catch (Exception ex)
            {
                AppMessage.Show("Network error: " + ex.Message);
                return false;
            }
        }
    }
}
