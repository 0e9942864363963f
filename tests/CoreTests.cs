/*
 * Config building for stored chains and groups, the core runner against the stand-in core of
 * stubs/, a stop during a start, the subscription refresh through a local proxy, and WebDAV
 * backup against lighttpd's WebDAV module.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using TelriRel.Models;
using TelriRel.Services;

namespace TelriRel.Tests;

public class CoreTests
{
    static ProfileStore Fresh(params string[] links)
    {
        TestApp.ResetSettings();
        var store = new ProfileStore();
        foreach (var l in links) store.SaveServer("", LinkParser.ParseLine(l)!);
        return store;
    }

    static JsonNode Built(ProfileStore store, Profile p)
    {
        var guid = store.SaveServer("", p);
        var (ok, text, err) = XrayConfigBuilder.BuildForGuid(store, guid);
        Assert.True(ok, err);
        return JsonNode.Parse(text)!;
    }

    [Fact]
    public void ChainDialsThroughEachHopAndGroupBalancesMembers()
    {
        var store = Fresh("trojan://a@a.example.com:443?security=tls#A", "trojan://b@b.example.com:443?security=tls#B");
        var chain = Built(store, new Profile { ConfigType = "PROXYCHAIN", Remarks = "AB", ProxyChainProfiles = "A,B" });
        var hops = chain["outbounds"]!.AsArray().Where(o => o!["protocol"]!.GetValue<string>() == "trojan").ToList();
        Assert.Equal(["b.example.com", "a.example.com"], hops.Select(o => o!["settings"]!["servers"]![0]!["address"]!.GetValue<string>()));
        Assert.Equal("proxy-1", hops[0]!["streamSettings"]!["sockopt"]!["dialerProxy"]!.GetValue<string>());

        var group = Built(store, new Profile { ConfigType = "POLICYGROUP", Remarks = "G", PolicyGroupType = "3" });
        var balancer = group["routing"]!["balancers"]![0]!;
        Assert.Equal("roundRobin", balancer["strategy"]!["type"]!.GetValue<string>());
        Assert.Equal(2, group["outbounds"]!.AsArray().Count(o => o!["tag"]!.GetValue<string>().StartsWith("proxy-")));
    }

    [Fact]
    public void FragmentMuxAndResolveSettingsReachTheConfig()
    {
        var store = Fresh("trojan://a@a.example.com:443?security=tls#A", "trojan://b@b.example.com:443?security=tls#B");
        HbSettings.SetBool(HbSettings.Fragment, true);
        HbSettings.SetString(HbSettings.FragLength, "100-200");
        HbSettings.SetBool(HbSettings.Mux, true);
        HbSettings.SetString(HbSettings.MuxXudp, "16");
        HbSettings.SetString(HbSettings.ResolveMethod, "2");
        var chain = Built(store, new Profile { ConfigType = "PROXYCHAIN", Remarks = "AB", ProxyChainProfiles = "A,B" });
        var outbounds = chain["outbounds"]!.AsArray();
        var fragment = outbounds.Single(o => o!["tag"]!.GetValue<string>() == "fragment")!["settings"]!["fragment"]!;
        Assert.Equal(("tlshello", "100-200"), (fragment["packets"]!.GetValue<string>(), fragment["length"]!.GetValue<string>()));
        // Only the first hop, which reaches the network itself, dials through the fragment outbound.
        string Dialer(string tag) => outbounds.Single(o => o!["tag"]!.GetValue<string>() == tag)!["streamSettings"]!["sockopt"]!["dialerProxy"]!.GetValue<string>();
        Assert.Equal(("fragment", "proxy-1"), (Dialer("proxy-1"), Dialer("proxy")));

        var vless = Built(store, LinkParser.ParseLine("vless://0b6c1a1e-1111-2222-3333-444455556666@nl.example.com:443?type=ws#NL")!)["outbounds"]![0]!;
        Assert.Equal(16, vless["mux"]!["xudpConcurrency"]!.GetValue<int>());
        Assert.Equal("UseIPv4", vless["streamSettings"]!["sockopt"]!["domainStrategy"]!.GetValue<string>());
    }

    [Fact]
    public async Task RunnerStartsCoreThatRelaysAndReportsBadConfigs()
    {
        var store = Fresh();
        var cfg = Path.Combine(ProfileStore.Dir, "config.json");
        File.WriteAllText(cfg, Built(store, LinkParser.ParseLine("trojan://a@a.example.com:443?security=tls#A")!).ToJsonString());
        using var http = new LocalHttp();
        using (var runner = new XrayRunner())
        {
            runner.Start(cfg);
            LocalHttp.WaitForPort(10809);
            using var client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:10809") });
            Assert.StartsWith("{", await client.GetStringAsync(http.Url("update-same.json")));
            runner.Stop();
            Assert.False(runner.IsRunning);
        }

        var bad = Path.Combine(ProfileStore.Dir, "bad.json");
        File.WriteAllText(bad, "{\"outbounds\": []}");
        using (var runner = new XrayRunner())
        {
            var exited = new TaskCompletionSource();
            runner.Exited += () => exited.TrySetResult();
            runner.Start(bad);
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("Failed to start", runner.LogTail(300));
        }

        var taken = new TcpListener(IPAddress.Loopback, 10808);
        taken.Start();
        try
        {
            using var runner = new XrayRunner();
            var exited = new TaskCompletionSource();
            runner.Exited += () => exited.TrySetResult();
            runner.Start(cfg);
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(runner.BindFailed);
            Assert.Equal(10808, runner.BindPort);
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public async Task StopDuringStartStaysStopped()
    {
        Fresh();
        Environment.SetEnvironmentVariable("HB_DEMO_NET", "1");
        try
        {
            using var vpn = new VpnService();
            var start = vpn.StartAsync(new Profile { Remarks = "A" });
            await vpn.StopAsync();
            await start;
            Assert.Equal(VpnState.Idle, vpn.State);
        }
        finally { Environment.SetEnvironmentVariable("HB_DEMO_NET", null); }
    }

    [Fact]
    public async Task SubscriptionRefreshGivesProxyTheCredentialsAndKeepsEditsMadeMeanwhile()
    {
        var store = Fresh();
        HbSettings.SetString(HbSettings.SocksUsername, "u");
        HbSettings.SetString(HbSettings.SocksPassword, "p");
        // A local proxy on the app's port that asks for credentials and records those given for
        // an HTTPS tunnel.
        var proxy = new TcpListener(IPAddress.Loopback, 10809);
        proxy.Start();
        var auth = new List<string>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await proxy.AcceptTcpClientAsync();
                var reader = new StreamReader(c.GetStream());
                var head = new List<string>();
                for (var l = await reader.ReadLineAsync(); !string.IsNullOrEmpty(l); l = await reader.ReadLineAsync()) head.Add(l);
                var given = head.FirstOrDefault(h => h.StartsWith("Proxy-Authorization:"));
                lock (auth) if (given != null && head[0].StartsWith("CONNECT")) auth.Add(given);
                await c.GetStream().WriteAsync(Encoding.ASCII.GetBytes(given == null
                    ? "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"x\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        var port = LocalHttp.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        try
        {
            HbSubs.UpsertByUrl("https://127.0.0.1:1/sub", "Tls");
            HbSubs.UpsertByUrl($"http://127.0.0.1:{port}/sub", "Local");
            var update = HbSubs.UpdateAllAsync(store);
            var ctx = await server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
            HbSubs.UpsertByUrl("http://127.0.0.1:1/added", "Added");
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("trojan://a@a.example.com:443#A"));
            ctx.Response.Close();
            Assert.Equal(1, (await update).Success);
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p")), auth);
            var subs = HbSubs.Load();
            Assert.Contains(subs, s => s.Remarks == "Added");
            Assert.True(subs.Single(s => s.Remarks == "Local").LastUpdated > 0);
        }
        finally { proxy.Stop(); }
    }

    [Fact]
    public async Task BackupGoesToWebDavAndComesBack()
    {
        var store = Fresh("trojan://a@a.example.com:443?security=tls#A");
        var root = Directory.CreateTempSubdirectory("dav").FullName;
        var port = LocalHttp.FreePort();
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        using var server = LocalHttp.Start("lighttpd", data, new() { ["DAV_ROOT"] = root, ["DAV_PORT"] = port.ToString() },
            "-D", "-f", Path.Combine(data, "webdav.conf"));
        try
        {
            LocalHttp.WaitForPort(port);
            var cfg = new HbWebDavConfig { BaseUrl = $"http://127.0.0.1:{port}", RemoteBasePath = "/telrirel" };
            var zip = HbBackup.BackupToTemp()!;
            Assert.True(await HbWebDav.UploadAsync(cfg, zip, "backup.zip"));
            Assert.True(File.Exists(Path.Combine(root, "telrirel", "backup.zip")));

            store.RemoveServer(store.Profiles[0].Guid);
            var back = Path.Combine(root, "back.zip");
            Assert.True(await HbWebDav.DownloadAsync(cfg, "backup.zip", back));
            Assert.True(HbBackup.RestoreFromZip(back));
            store.Load();
            Assert.Equal("A", Assert.Single(store.Profiles).Remarks);
            Assert.False(await HbWebDav.DownloadAsync(cfg, "missing.zip", back));

            // A body cut off midway leaves the earlier file as it was.
            var cutPort = LocalHttp.FreePort();
            using var cut = new HttpListener();
            cut.Prefixes.Add($"http://127.0.0.1:{cutPort}/");
            cut.Start();
            var download = HbWebDav.DownloadAsync(new HbWebDavConfig { BaseUrl = $"http://127.0.0.1:{cutPort}" }, "backup.zip", back);
            var ctx = await cut.GetContextAsync();
            ctx.Response.ContentLength64 = 1000;
            await ctx.Response.OutputStream.WriteAsync(new byte[10]);
            await ctx.Response.OutputStream.FlushAsync();
            ctx.Response.Abort();
            Assert.False(await download);
            Assert.True(HbBackup.RestoreFromZip(back));
        }
        finally { server.Kill(); }
    }
}
