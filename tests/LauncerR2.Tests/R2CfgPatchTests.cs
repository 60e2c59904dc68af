/*
 * Exercises R2CfgPatch on a temp copy of a small R2.cfg, along with HardwareInfo's quote handling.
 * The sample holds a comment, a blank line, a quoted videocard value and a line without '='. Each
 * of these must come back line for line after a patch. Every test writes its own file under a new
 * GUID name, so no two tests share a file.
 */
using Launcher;

namespace LauncerR2.Tests;

public class R2CfgPatchTests
{
    private static readonly string[] Original =
    {
        "// R2 client settings",
        "Width=1200",
        "",
        "videocard=\"Old GPU\"",
        "just a line",
        "ocean=2",
    };

    private static string WriteCfg()
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".cfg");
        File.WriteAllLines(path, Original);
        return path;
    }

    [Fact]
    public void Patch_AsSettingsSavesIt_RewritesChangedKeysOnly_AndMakesABackup()
    {
        var path = WriteCfg();
        var cfg = R2CfgPatch.Load(path);

        Assert.Equal(1200, cfg.GetInt("width", 800));
        cfg.SetDirty("width", "1920");
        // Reading videocard and writing it back through both HardwareInfo helpers gives the same
        // quoted text. Like ocean=2 below, it matches the stored value, so neither key turns
        // dirty.
        cfg.SetDirty("videocard", HardwareInfo.ToCfgVideoCard(HardwareInfo.FromCfgVideoCard(cfg.Get("videocard", ""))));
        cfg.SetDirty("ocean", "2");
        cfg.SetDirty("audio", "0");
        // The rewritten line keeps the file's spelling, Width, though SetDirty got width, because
        // PatchSave builds it from the key split off that line. audio is absent from the file, so
        // it is appended at the end.
        cfg.PatchSave(path, createBackup: true, forceRewrite: false);

        Assert.Equal(Original, File.ReadAllLines(path + ".bak"));
        Assert.Equal(new[] { "// R2 client settings", "Width=1920", "", "videocard=\"Old GPU\"", "just a line", "ocean=2", "audio=0" },
            File.ReadAllLines(path));
    }

    [Fact]
    public void PatchSave_WritesNothingWhenNothingChanged_UnlessForced()
    {
        var path = WriteCfg();
        var cfg = R2CfgPatch.Load(path);
        // OCEAN=2 equals the stored ocean value once case is ignored, so nothing is dirty. The
        // save then returns before any backup or write, and the deleted file stays gone.
        cfg.SetDirty("OCEAN", "2");
        File.Delete(path);

        cfg.PatchSave(path, createBackup: true, forceRewrite: false);
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(path + ".bak"));

        // Forced, it writes the kept lines unchanged even with nothing dirty.
        cfg.PatchSave(path, createBackup: false, forceRewrite: true);
        Assert.Equal(Original, File.ReadAllLines(path));
    }

    [Fact]
    public void GetInt_MissingOrNotANumber_GivesTheDefault()
    {
        var cfg = R2CfgPatch.Load(WriteCfg());

        // bit is missing, and videocard's quoted text does not parse as an int, so both give the
        // default.
        Assert.Equal(32, cfg.GetInt("bit", 32));
        Assert.Equal(7, cfg.GetInt("videocard", 7));
    }

    [Fact]
    public void HardwareInfo_CfgFormBothWays_AndNoWmiGivesNoNames()
    {
        // Outer spaces are trimmed before the quotes are stripped or added, and a name of only
        // spaces gives an empty value rather than a pair of quotes.
        Assert.Equal("GeForce GTX 1060", HardwareInfo.FromCfgVideoCard("  \"GeForce GTX 1060\" "));
        Assert.Equal("\"GeForce GTX 1060\"", HardwareInfo.ToCfgVideoCard(" GeForce GTX 1060 "));
        Assert.Equal("", HardwareInfo.ToCfgVideoCard("  "));
        Assert.Equal("", HardwareInfo.FromCfgVideoCard(""));

        // The result is certain only off Windows, where GetGpuNames returns at once; on Windows
        // the names depend on the machine.
        if (!OperatingSystem.IsWindows())
            Assert.Empty(HardwareInfo.GetGpuNames());
    }
}
