/*
 * Checks how SimpleIni parses, saves and compares versions, and how AccountStore round-trips the
 * launcher's real Launcher.ini. AccountStoreTests share the Launcher.ini collection with the API
 * tests, so they never run at the same time as a test that points the file at a server. They
 * delete or overwrite that file, which is why GameApiTests writes its server address again in each
 * test.
 */
using Launcher;

namespace LauncerR2.Tests;

public class SimpleIniTests
{
    [Fact]
    public void Load_IgnoresCaseAndComments_AndSplitsOnFirstEquals()
    {
        var path = System.IO.Path.GetTempFileName();
        // Lines starting with ; or # are comments, and section and key match ignoring case. The
        // value is everything after the first '=', trimmed: "  Key = a=b  " gives Key with a=b.
        // The line with no '=' adds nothing, leaving one section with one entry.
        File.WriteAllLines(path, new[] { "; Key=commented", "# Key=too", "[Main]", "  Key = a=b  ", "no equals here" });

        var ini = SimpleIni.Load(path);

        Assert.Equal("a=b", SimpleIni.Get(ini, "MAIN", "key"));
        Assert.Single(ini);
        Assert.Single(ini["main"]);
    }

    [Fact]
    public void SaveThenLoad_GivesTheSameData()
    {
        var path = System.IO.Path.GetTempFileName();
        // Sections in a case-insensitive dictionary, as Load returns them.
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        SimpleIni.Set(ini, "Accounts", "Active", "a@x.com");
        SimpleIni.Set(ini, "Server", "ApiBase", "http://127.0.0.1:8080");

        SimpleIni.Save(path, ini);
        var back = SimpleIni.Load(path);

        // Section names must come back in the same order, and each section equal.
        Assert.Equal(ini.Keys, back.Keys);
        foreach (var section in ini)
            Assert.Equal(section.Value, back[section.Key]);
    }

    [Theory]
    [InlineData("1.10", "1.9", 1)]          // numeric: 10 > 9
    [InlineData("10", "9", 1)]              // one part: numeric too
    [InlineData("2.0 beta\r\nx", "2.0", 0)] // only the first token of the first line counts
    [InlineData("abc", "ABD", -1)]          // text, ignoring case
    [InlineData("1.9", "1.x", -1)]          // one side does not parse: text
    public void VersionCompare_NumericWhenBothParse_TextOtherwise(string a, string b, int sign)
    {
        // Only the sign is compared, so any negative or positive result of the right sign passes.
        Assert.Equal(sign, Math.Sign(SimpleIni.VersionCompare(a, b)));
    }
}

[Collection(LauncherIni.Name)]
public class AccountStoreTests
{
    [Fact]
    public void SaveThenLoad_KeepsThreeDistinctEmails_AndTheActiveOne()
    {
        // Starting with no file, Load sees only what Save wrote.
        File.Delete(LauncherIni.Path);

        AccountStore.Save(new List<string> { "a@x.com", "A@X.com", " b@x.com ", "c@x.com", "d@x.com" }, "b@x.com");
        var (emails, active) = AccountStore.Load();

        Assert.Equal(new[] { "a@x.com", "b@x.com", "c@x.com" }, emails);
        Assert.Equal("b@x.com", active);
    }

    [Fact]
    public void Load_ActiveNotInTheList_FallsBackToTheFirst()
    {
        // The empty Email1 is skipped, and an Active value not among the e-mails falls back to the
        // first stored one.
        File.WriteAllLines(LauncherIni.Path, new[] { "[Accounts]", "Active=gone@x.com", "Email1=", "Email2=b@x.com" });

        var (emails, active) = AccountStore.Load();

        Assert.Equal(new[] { "b@x.com" }, emails);
        Assert.Equal("b@x.com", active);
    }
}
