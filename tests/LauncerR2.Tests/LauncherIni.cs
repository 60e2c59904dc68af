namespace LauncerR2.Tests;

/// <summary>
/// Tests that write the launcher's Launcher.ini (in the test's base folder) run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class LauncherIni
{
    public const string Name = "Launcher.ini";

    public static string Path => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.ini");

}
