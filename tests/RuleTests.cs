/*
 * Rules the jobs rest on: link formats, the profile store's file, stored lists that cannot be read,
 * and the catalogue's plurals.
 */
using System.Text;
using TelriRel.Models;
using TelriRel.Services;

namespace TelriRel.Tests;

public class RuleTests
{
    /// <summary>
    /// Encodes the text as UTF-8 and then as standard base64 with padding, so the output may hold
    /// '+', '/' or '=' characters that the link parser must accept.
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void LinkFormatsFillProfiles()
    {
        var vmess = LinkParser.ParseLine("vmess://" + B64("{\"ps\":\"VM\",\"add\":\"v.example.com\",\"port\":443,\"id\":\"u-1\",\"net\":\"ws\",\"path\":\"/v\",\"tls\":\"tls\"}"))!;
        // The JSON sets no method, so "auto" is the expected default; the other seven fields come
        // straight from the JSON keys, with "id" landing in Password and "add" in Server.
        Assert.Equal(("VMESS", "v.example.com", "443", "u-1", "auto", "ws", "/v", "tls"),
            (vmess.ConfigType, vmess.Server, vmess.ServerPort, vmess.Password, vmess.Method, vmess.Network, vmess.Path, vmess.Security));

        // The plain form is split at the first colon only, so "pa:ss" stays whole as the password.
        var ssPlain = LinkParser.ParseLine("ss://aes-256-gcm:pa:ss@s.example.com:8388#SS")!;
        var ssWhole = LinkParser.ParseLine("ss://" + B64("aes-256-gcm:pa:ss@s.example.com:8388") + "#SS")!;
        Assert.Equal(("aes-256-gcm", "pa:ss", "s.example.com", "8388"), (ssPlain.Method, ssPlain.Password, ssPlain.Server, ssPlain.ServerPort));
        // Both forms must yield the same method, password and server, whether the whole
        // userinfo@host:port part is base64 or not.
        Assert.Equal((ssPlain.Method, ssPlain.Password, ssPlain.Server), (ssWhole.Method, ssWhole.Password, ssWhole.Server));
        // Standard base64 may hold '/', here from the password "a??b".
        var ssSlash = LinkParser.ParseLine("ss://" + B64("aes-256-gcm:a??b@s.example.com:8388") + "#SS")!;
        Assert.Equal(("a??b", "8388"), (ssSlash.Password, ssSlash.ServerPort));

        // The IPv6 host loses its brackets, security=none is expected to leave Security null, and
        // the percent-encoded fragment is decoded into the remark.
        var vless = LinkParser.ParseLine("vless://id@[2001:db8::1]:443?security=none&type=grpc&serviceName=g#%E2%9C%93")!;
        Assert.Equal(("2001:db8::1", null, "grpc", "g", "✓"), (vless.Server, vless.Security, vless.Network, vless.ServiceName, vless.Remarks));

        // Each of these links must be rejected with null: a method with no password colon, a vmess
        // body with no server address, and an unknown scheme.
        Assert.Null(LinkParser.ParseLine("ss://nocolon@h:1"));
        Assert.Null(LinkParser.ParseLine("vmess://" + B64("{\"ps\":\"no server\"}")));
        Assert.Null(LinkParser.ParseLine("x://a@b:1"));
    }

    [Fact]
    public void StoredProfilesKeepEveryField()
    {
        var p = new Profile();
        int n = 0;
        // Every writable property gets a distinct value from one shared counter, so a field
        // swapped with another or dropped on save changes the result.
        foreach (var prop in typeof(Profile).GetProperties().Where(x => x.CanWrite))
        {
            // Unwraps nullable types so that, for example, an int? property receives an int from
            // Convert.ChangeType.
            var t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            prop.SetValue(p, t == typeof(string) ? "v" + ++n : t == typeof(bool) ? true : Convert.ChangeType(++n, t));
        }
        // Load runs before Add so existing profiles are kept, and the second store reads the saved
        // file afresh rather than any in-memory list.
        var store = new ProfileStore();
        store.Load();
        store.Profiles.Add(p);
        store.Save();
        var again = new ProfileStore();
        again.Load();
        var back = again.Profiles.Single(x => x.Guid == p.Guid);
        // Comparing the JSON of both objects catches any property that is lost, renamed or altered
        // on the round trip.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(p), System.Text.Json.JsonSerializer.Serialize(back));
    }

    [Fact]
    public void UnreadableRuleAndSubscriptionFilesAreNotOverwritten()
    {
        // Deletes the settings folder so files left by earlier tests cannot decide the outcome.
        TestApp.ResetSettings();
        Directory.CreateDirectory(ProfileStore.Dir);
        var routing = Path.Combine(ProfileStore.Dir, "routing.json");
        var subs = Path.Combine(ProfileStore.Dir, "subs.json");
        // Both files hold truncated JSON arrays that cannot be parsed.
        File.WriteAllText(routing, "[{\"remarks\":\"mine\",");
        File.WriteAllText(subs, "[{\"Remarks\":\"mine\",");
        // Three separate writes go through the routing and subscription code, and none of them may
        // replace the unreadable files.
        HbRouting.SaveAt(-1, new HbRulesetItem());
        HbRouting.ResetFromPreset(HbRouting.Presets[0].File);
        HbSubs.UpsertByUrl("https://sub.example.com/s", "New");
        Assert.Equal("[{\"remarks\":\"mine\",", File.ReadAllText(routing));
        Assert.Equal("[{\"Remarks\":\"mine\",", File.ReadAllText(subs));

        // Once the file reads again, edits are saved.
        File.Delete(subs);
        // With the broken file gone, the same call writes a new list that holds exactly this one
        // subscription.
        HbSubs.UpsertByUrl("https://sub.example.com/s", "New");
        Assert.Equal("New", Assert.Single(HbSubs.Load()).Remarks);
    }

    [Fact]
    public void PluralsFollowEachLanguage()
    {
        HbSettings.SetString("pref_language", "ru");
        try
        {
            // Russian takes three forms: 1 and 21 share one, 3 takes another, and 11 takes a
            // third.
            Assert.Equal(["Обновлена 1 конфигурация", "Обновлено 3 конфигурации", "Обновлено 11 конфигураций", "Обновлена 21 конфигурация"],
                new[] { 1, 3, 11, 21 }.Select(i => T.P("title_update_config_count", i)));
            HbSettings.SetString("pref_language", "en");
            Assert.Equal(["1 configuration updated", "2 configurations updated"], new[] { 1, 2 }.Select(i => T.P("title_update_config_count", i)));
            Assert.Equal("missing_key", T.S("missing_key"));
        }
        finally { HbSettings.SetString("pref_language", "auto"); }
    }
}
