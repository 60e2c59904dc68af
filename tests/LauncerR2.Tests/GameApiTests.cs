using Launcher;

namespace LauncerR2.Tests;

/// <summary>
/// The launcher's network code, pointed by Launcher.ini at the game API stand-in on loopback.
/// </summary>
[Collection(LauncherIni.Name)]
public class GameApiTests
{
    // Nothing listens on port 1 of this machine.
    private const string Unreachable = "http://127.0.0.1:1";

    private readonly GameApiFixture _server;

    public GameApiTests(GameApiFixture server)
    {
        _server = server;
        LauncherIni.PointAt(server.ApiBase);
    }

    [Fact]
    public async Task TopLevels_RanksFollowTheServersOrder()
    {
        var vm = new TopLvlViewModel();
        await vm.LoadAsync(CancellationToken.None);

        // ErrorText is the failure message, so a failed load shows the reason.
        Assert.False(vm.HasError, vm.ErrorText);
        Assert.Equal(new[] { "Bob", "Ann", "Eve", "Annie" }, vm.Characters.Select(c => c.Name));
        // Rank comes from the position in the server's list: the fourth row gets 4.
        Assert.Equal(new[] { 1, 2, 3, 4 }, vm.Characters.Select(c => c.Rank));
        Assert.Equal(new[] { 60, 52, 45, 31 }, vm.Characters.Select(c => c.Level));
        Assert.Equal("Loaded: 4", vm.FooterText);
    }

    [Fact]
    public async Task TopLevels_UnreachableIsAnError_CancelledIsNot()
    {
        // An unreachable API makes LoadAsync finish with HasError set and the footer Error, rather
        // than throw.
        LauncherIni.PointAt(Unreachable);
        var vm = new TopLvlViewModel();
        await vm.LoadAsync(CancellationToken.None);
        Assert.True(vm.HasError);
        Assert.Equal("Error", vm.FooterText);

        LauncherIni.PointAt(_server.ApiBase);
        // The same view model, given a token already cancelled, clears the HasError left by the
        // failed load. It reports Cancelled and ends with IsLoading false, so cancelling is not
        // treated as an error.
        await vm.LoadAsync(new CancellationToken(canceled: true));
        Assert.False(vm.HasError);
        Assert.Equal("Cancelled", vm.FooterText);
        Assert.False(vm.IsLoading);
    }

    [Fact]
    public async Task TopItems_OrderedByTypeOrder_UnlistedFirst_ServersOrderWithinAType()
    {
        var vm = new TopItemViewModel();
        await vm.LoadAsync(CancellationToken.None);

        Assert.False(vm.HasError, vm.ErrorText);
        // Rows are grouped by the view model's type order, not by type number. Type 30 comes first
        // although its number is highest, which the test name puts down to its being unlisted;
        // then come 1, 3 and 20. Within type 1 the server's order holds, so the row with
        // enhancement 9 comes before the one with 7.
        Assert.Equal(new[] { "Black Cat", "Dragon Sword", "Long Sword", "Plate Armor", "Ring of Flame" },
            vm.Items.Select(i => i.ItemName));
        Assert.Equal(new[] { 30, 1, 1, 3, 20 }, vm.Items.Select(i => i.ItemType));
        Assert.Equal(new[] { "Eve", "Ann", "Bob", "Ann", "Bob" }, vm.Items.Select(i => i.CharacterName));
        Assert.Equal(new[] { 2, 9, 7, 6, 5 }, vm.Items.Select(i => i.Enhancement));
    }

    [Fact]
    public async Task TopItems_FailedLoadIsAnError_AndKeepsThePreviousRows()
    {
        var vm = new TopItemViewModel();
        await vm.LoadAsync(CancellationToken.None);

        // A failed reload sets the error but keeps the five rows from the first load instead of
        // clearing the list.
        LauncherIni.PointAt(Unreachable);
        await vm.LoadAsync(CancellationToken.None);

        Assert.True(vm.HasError);
        Assert.Equal("Error", vm.FooterText);
        Assert.Equal(5, vm.Items.Count);
    }

    [Fact]
    public async Task FileGuard_RefusesTheUnsignedManifest_AndLeavesTheGameFilesAlone()
    {
        // A new temp folder holding one file, to see whether the guard touches existing game
        // files.
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
        var damaged = System.IO.Path.Combine(root, "data", "notice.txt");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(damaged)!);
        File.WriteAllText(damaged, "damaged");

        var guard = new CriticalFileGuard(new HttpClient(), ServerSettings.ApiBase, root);
        var ex = await Assert.ThrowsAsync<Exception>(() => guard.CheckRepairAndVerifyAsync("ann@example.com", "secret1"));

        Assert.Equal("Подпись манифеста недействительна.", ex.Message);
        // The guard throws before changing anything: the file keeps its content, and no other file
        // appears in the folder.
        Assert.Equal("damaged", File.ReadAllText(damaged));
        Assert.Equal(new[] { damaged }, Directory.GetFiles(root, "*", SearchOption.AllDirectories));
    }
}
