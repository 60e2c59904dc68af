/*
 * Shows a TopItemViewModel as the DataContext. On Loaded it creates one cancellation source, loads
 * once, then starts a background loop that reloads every 15 seconds through the Dispatcher on the
 * UI thread. Closing the window cancels that token, which stops the loop.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using YourApp.UI;   // AppMessage

namespace Launcher;

public partial class TopItemWindow : Window
{
    private CancellationTokenSource? _cts;
    private readonly TopItemViewModel _vm = new();

    public TopItemWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        Loaded += async (_, __) =>
        {
            _cts = new CancellationTokenSource();
            await _vm.LoadAsync(_cts.Token);
            StartAutoRefresh();
        };
        Closed += (_, __) => { _cts?.Cancel(); };
    }

    private void WindowDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until Loaded has created the token, then reuses it.
        if (_cts == null) return;
        await _vm.LoadAsync(_cts.Token);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void StartAutoRefresh()
    {
        _ = Task.Run(async () =>
        {
            while (_cts is { IsCancellationRequested: false })
            {
                await Task.Delay(15000, _cts.Token);
                // LoadAsync runs on the UI thread, as the bound view model requires.
                await Dispatcher.InvokeAsync(async () =>
                {
                    if (_cts is null) return;
                    await _vm.LoadAsync(_cts.Token);
                });
            }
        });
    }
}
