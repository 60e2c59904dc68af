// Stand-in for the game's HTTP API server, which can't be had here. It answers the launcher's
// calls from data.json beside it, keeps changes (buys, password changes) in memory for the run,
// and lists the files of the "files" folder as an unsigned manifest: it holds no private key.
using System.Security.Cryptography;
using System.Text.Json;

public static class GameApiServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var data = JsonSerializer.Deserialize<GameData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        long issuedUtcTicks = DateTime.UtcNow.Ticks;

        var app = WebApplication.CreateBuilder(args).Build();

        app.MapPost("/Top/Level/", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            int take = int.TryParse(form["take"], out var t) ? t : 50;
            lock (data)
                return Results.Json(data.Accounts.SelectMany(a => a.Characters)
                    .OrderByDescending(c => c.Level).Take(take)
                    .Select(c => new { c.Name, c.Level, c.Class, c.Guild }).ToList());
        });

        app.MapPost("/Top/Item/", () => Results.Json(data.TopItems));

        app.MapPost("/Shop/Chars/", async (HttpRequest req) =>
        {
            var acc = data.Find((await req.ReadFormAsync())["login"]);
            lock (data)
                return Results.Json((acc?.Characters ?? new()).Select(c => new { c.PcNo, c.Name, c.Chaos }).ToList());
        });

        app.MapPost("/Shop/Buy/", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var ch = data.Find(form["login"])?.Characters.FirstOrDefault(c => c.PcNo.ToString() == form["pcNo"]);
            if (ch == null) return "ShopBuy:NOT_OWNER";

            if (!int.TryParse(form["shopId"], out int shopId) || !data.ShopPrices.TryGetValue(shopId, out int price)
                || !int.TryParse(form["qty"], out int qty) || qty < 1)
                return "ShopBuy:BADREQUEST";

            lock (data)
            {
                long cost = (long)price * qty;
                if (cost > ch.Chaos) return "ShopBuy:NOMONEY";
                ch.Chaos -= (int)cost;
                return "ShopBuy:OK&balance=" + ch.Chaos;
            }
        });

        app.MapPost("/Boss/Chars/", async (HttpRequest req) =>
        {
            var acc = data.Find((await req.ReadFormAsync())["login"]);
            return Results.Json((acc?.Characters ?? new())
                .Select(c => new { c.PcNo, c.Name, c.Level, c.Class, c.Guild, c.GuildNo }).ToList());
        });

        app.MapPost("/Boss/GuildState/", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var ch = data.Find(form["login"])?.Characters.FirstOrDefault(c => c.PcNo.ToString() == form["pcNo"]);
            if (ch == null) return Results.BadRequest("Character not found on this account.");

            var rows = data.Bosses.TryGetValue(ch.GuildNo, out var list) ? list : new();
            return Results.Json(rows.Select(b => b.State(DateTime.Now)).ToList());
        });

        app.MapPost("/ChangePassword/", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var acc = data.Find(form["login"]);
            lock (data)
            {
                if (acc?.Banned == true) return "Change:BANNED";
                if (acc == null || acc.Password != form["old"]) return "Change:BADOLD";
                acc.Password = form["new"].ToString();
                return "Change:OK";
            }
        });

        app.MapGet("/Launcher/Manifest/", () =>
        {
            string root = Path.Combine(AppContext.BaseDirectory, "files");
            var files = Directory.Exists(root)
                ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).Order().Select(f => new
                {
                    size = new FileInfo(f).Length,
                    path = Path.GetRelativePath(root, f).Replace('\\', '/'),
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f)))
                }).ToList()
                : new();
            return Results.Json(new
            {
                ok = true,
                manifest = new { issuedUtcTicks, build = data.Build, version = data.Version, files },
                signature = ""
            });
        });

        return app;
    }
}

public sealed class GameData
{
    public string Build { get; set; } = "";
    public string Version { get; set; } = "";
    public List<Account> Accounts { get; set; } = new();
    public Dictionary<int, int> ShopPrices { get; set; } = new();
    public List<TopItem> TopItems { get; set; } = new();
    public Dictionary<int, List<BossRow>> Bosses { get; set; } = new();

    public Account? Find(string? login)
        => Accounts.FirstOrDefault(a => string.Equals(a.Login, login?.Trim(), StringComparison.OrdinalIgnoreCase));
}

public sealed class Account
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Banned { get; set; }
    public List<Character> Characters { get; set; } = new();
}

public sealed class Character
{
    public int PcNo { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public string Class { get; set; } = "";
    public string Guild { get; set; } = "";
    public int GuildNo { get; set; }
    public int Chaos { get; set; }
}

public sealed class TopItem
{
    public int Type { get; set; }
    public int Enhance { get; set; }
    public string TypeName { get; set; } = "";
    public string Character { get; set; } = "";
    public string ItemName { get; set; } = "";
}

public sealed class BossRow
{
    public int Mid { get; set; }
    public string BossName { get; set; } = "";
    public int KillerPcNo { get; set; }
    public string KillerCharName { get; set; } = "";
    public int KillerGuildNo { get; set; }
    public string KillerGuildName { get; set; } = "";
    public DateTime LastDeathTime { get; set; }
    public int RespawnTick { get; set; }
    public int VarRespawnTick { get; set; }

    /// <summary>
    /// The boss is back no sooner than RespawnTick seconds after its death and no later than
    /// VarRespawnTick seconds after that; between the two it is in its respawn window.
    /// </summary>
    public object State(DateTime now)
    {
        var min = LastDeathTime.AddSeconds(RespawnTick);
        var max = min.AddSeconds(VarRespawnTick);
        string status = now >= max ? "alive" : now >= min ? "respawn_window" : "dead";
        return new
        {
            mid = Mid, bossName = BossName, killerPcNo = KillerPcNo, killerCharName = KillerCharName,
            killerGuildNo = KillerGuildNo, killerGuildName = KillerGuildName,
            lastDeathTime = LastDeathTime.ToString("yyyy-MM-dd HH:mm:ss"),
            respawnTick = RespawnTick, varRespawnTick = VarRespawnTick,
            respawnBaseText = Span(TimeSpan.FromSeconds(RespawnTick)),
            respawnRandomText = Span(TimeSpan.FromSeconds(VarRespawnTick)),
            respawnMinTime = min.ToString("yyyy-MM-dd HH:mm:ss"),
            respawnMaxTime = max.ToString("yyyy-MM-dd HH:mm:ss"),
            leftMinText = Span(min - now),
            leftMaxText = Span(max - now),
            status
        };
    }

    private static string Span(TimeSpan t)
        => t <= TimeSpan.Zero ? "00:00:00" : $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
}
