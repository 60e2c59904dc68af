/*
 * Starts the WPF app. It hooks global exception handlers first, initializes language resources,
 * then creates the shared Discord presence service, sets the launcher status and starts watching
 * the game process; on exit the service is disposed.
 */
using System;
using System.Windows;
using YourApp.UI;

namespace LauncerR2
{
    public partial class App : Application
    {
        public static DiscordPresenceService? Discord { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked before the other start-up steps so a failure in them is shown in a box too.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            base.OnStartup(e);
            LanguageManager.Init();

            Discord = new DiscordPresenceService(
                "YOUR_DISCORD_CLIENT_ID",
                "https://discord.example/invite",
                "https://discord.example/invite"
            );

            Discord.Start("r2", "R2 Online");
            Discord.SetLauncherPresence("Присоединяйся!", "Популярный сервер R2 Online");
            Discord.StartWatchingGame("R2Client");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Errors are swallowed so shutdown always reaches base.OnExit.
            try { Discord?.Dispose(); } catch { }
            Discord = null;
            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppMessage.Show(e.Exception.ToString(), "UI Exception");
            // Marking the exception handled keeps the app running after the message.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event cannot stop the process from ending; it only shows the details first.
            AppMessage.Show(e.ExceptionObject?.ToString() ?? "Unknown", "Unhandled Exception");
        }
    }
}
