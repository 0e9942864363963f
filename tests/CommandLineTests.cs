/*
 * The command-line jobs of Program.Main, each run as the app's own process against a local HTTP
 * server where it needs the network.
 */
using System.Text.Json;
using QRCoder;

namespace TelriRel.Tests;

public class CommandLineTests : IClassFixture<LocalHttp>
{
    const string Vless = "vless://0b6c1a1e-1111-2222-3333-444455556666@nl.example.com:443?security=tls&sni=nl.example.com&type=ws&path=%2Fws#NL%20Amsterdam";
    const string Trojan = "trojan://secret@de.example.com:8443?sni=de.example.com#DE%20Frankfurt";
    readonly LocalHttp http;
    readonly Cli cli = new();

    public CommandLineTests(LocalHttp http) => this.http = http;

    string StoredGuid() => JsonDocument.Parse(File.ReadAllText(Path.Combine(cli.Config, "TelriRel", "profiles.json")))
        .RootElement.GetProperty("Profiles")[0].GetProperty("Guid").GetString()!;

    [Fact]
    public void ParsePrintsProfilesAndCountsBadLines()
    {
        var (code, output, err) = cli.Run("--parse", Vless + "\n" + Trojan + "\nnot a link");
        Assert.Equal(0, code);
        var list = JsonDocument.Parse(output).RootElement;
        Assert.Equal(["VLESS", "TROJAN"], list.EnumerateArray().Select(p => p.GetProperty("ConfigType").GetString()));
        Assert.Equal("de.example.com", list[1].GetProperty("Server").GetString());
        Assert.Contains("failed=1", err);
    }

    [Fact]
    public void TabsImportsAndListsServersByGroup()
    {
        var (_, output, _) = cli.Run("--tabs", Vless + "\n" + Trojan + "\ntrojan://p@s2.test.lan:443?security=tls#Office-two");
        Assert.Contains("n=3", output);
        Assert.Contains("  Office-two <TROJAN tcp>", output);
        Assert.Contains("[NL] Amsterdam <VLESS ws>", output);
        Assert.Contains("[DE] Frankfurt <TROJAN tcp>", output);
        // The import is stored: a second run without text lists the same servers.
        Assert.Equal(output, cli.Run("--tabs").Out);
    }

    [Fact]
    public void ConfigBuildsFromLinkOrStoredGuidAndFailsOtherwise()
    {
        var cfg = JsonDocument.Parse(cli.Run("--config", Vless).Out).RootElement;
        var proxy = cfg.GetProperty("outbounds")[0];
        Assert.Equal("vless", proxy.GetProperty("protocol").GetString());
        Assert.Equal("/ws", proxy.GetProperty("streamSettings").GetProperty("wsSettings").GetProperty("path").GetString());

        var bad = cli.Run("--config", "nothing here");
        Assert.Equal((1, "no profile parsed"), (bad.Code, bad.Err.Trim()));

        cli.Run("--tabs", Trojan);
        var stored = JsonDocument.Parse(cli.Run("--config-guid", StoredGuid()).Out).RootElement;
        Assert.Equal("trojan", stored.GetProperty("outbounds")[0].GetProperty("protocol").GetString());
        Assert.Equal(1, cli.Run("--config-guid", "no-such-guid").Code);
    }

    [Fact]
    public void CheckUpdateComparesFeedWithOwnVersion()
    {
        Assert.Contains("hasUpdate=True", cli.Run("--check-update", http.Url("update-newer.json")).Out);
        Assert.Contains("latest=9.9.0", cli.Run("--check-update", http.Url("update-newer.json")).Out);
        Assert.Contains("hasUpdate=False", cli.Run("--check-update", http.Url("update-same.json")).Out);
        var down = cli.Run("--check-update", $"http://127.0.0.1:{LocalHttp.FreePort()}/feed.json");
        Assert.Equal(1, down.Code);
        Assert.StartsWith("error=", down.Err);
    }

    [Fact]
    public void SubscriptionIsAddedOnceAndItsServersImported()
    {
        var id = cli.Run("--upsert", http.Url("sub.txt"), "Local").Out.Trim();
        Assert.Equal(id, cli.Run("--upsert", http.Url("sub.txt"), "Again").Out.Trim());
        Assert.Contains("configs=2 success=1 failed=0", cli.Run("--subs-update").Out);
        var tabs = cli.Run("--tabs").Out;
        Assert.Contains($"[Local] sub={id} n=2", tabs);
        Assert.Contains("[NL] Amsterdam <VLESS ws>", tabs);
    }

    [Fact]
    public void AssetsDownloadIntoAssetsFolder()
    {
        var dir = Path.Combine(cli.Config, "TelriRel");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "assets.json"), JsonSerializer.Serialize(new[]
        {
            new { Remarks = "geosite.dat", Url = http.Url("geosite.dat"), Guid = "a1" },
            new { Remarks = "geoip.dat", Url = http.Url("geoip.dat"), Guid = "a2" },
        }));
        Assert.Contains("success=2", cli.Run("--assets-dl").Out);
        Assert.Equal("geosite\n", File.ReadAllText(Path.Combine(dir, "assets", "geosite.dat")));
    }

    [Fact]
    public void BackupAndRestoreKeepServerList()
    {
        var before = cli.Run("--tabs", Vless + "\n" + Trojan).Out;
        var zip = Path.Combine(cli.Config, "b.zip");
        Assert.Contains("wrote=", cli.Run("--backup", zip).Out);
        File.Delete(Path.Combine(cli.Config, "TelriRel", "profiles.json"));
        Assert.Contains("n=0", cli.Run("--tabs").Out);
        Assert.Contains("restored=True", cli.Run("--restore", zip).Out);
        Assert.Equal(before, cli.Run("--tabs").Out);
        Assert.Equal(1, cli.Run("--restore", Path.Combine(cli.Config, "missing.zip")).Code);
    }

    [Fact]
    public void QrImageDecodesToLink()
    {
        var png = Path.Combine(cli.Config, "qr.png");
        using var data = new QRCodeGenerator().CreateQrCode(Vless, QRCodeGenerator.ECCLevel.M);
        File.WriteAllBytes(png, new PngByteQRCode(data).GetGraphic(8));
        Assert.Equal(Vless, cli.Run("--qr", png).Out.Trim());
    }
}
