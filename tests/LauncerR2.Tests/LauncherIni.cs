namespace LauncerR2.Tests;

/// <summary>
/// Tests that write the launcher's Launcher.ini (in the test's base folder) run one at a time, with
/// the game API stand-in started once for them.
/// </summary>
[CollectionDefinition(Name)]
public sealed class LauncherIni : ICollectionFixture<GameApiFixture>
{
    public const string Name = "Launcher.ini";

    public static string Path => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.ini");

    /// <summary>
    /// Points the launcher at a server through [Server] ApiBase, as a user would.
    /// </summary>
    public static void PointAt(string apiBase)
    {
        var ini = SimpleIni.Load(Path);
        SimpleIni.Set(ini, "Server", "ApiBase", apiBase);
        SimpleIni.Save(Path, ini);
    }
}

public sealed class GameApiFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string ApiBase { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = GameApiServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        ApiBase = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}
