/*
 * The window jobs, run headless on the real App: the start, the server list with its tabs and
 * search, every page and window opening with its text, a masked password edit, the editors' saves
 * and the cabinet's demo data.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelriRel.Models;
using TelriRel.Services;
using TelriRel.Views.Cabinet;
using TelriRel.Views.Connection;
using TelriRel.Views.Servers;
using TelriRel.Views.Settings;

namespace TelriRel.Tests;

public class UiTests
{
    /// <summary>
    /// One vless link and one trojan link; the %20 in each fragment decodes to a space, which gives
    /// the remarks "NL Amsterdam" and "DE Frankfurt".
    /// </summary>
    const string Links = "vless://0b6c1a1e-1111-2222-3333-444455556666@nl.example.com:443?type=ws#NL%20Amsterdam\n"
        + "trojan://secret@de.example.com:443?security=tls#DE%20Frankfurt";

    /// <summary>
    /// Starts from an empty settings folder and English text, so the text assertions in each test
    /// see the same fresh state.
    /// </summary>
    static MainWindow Start()
    {
        TestApp.ResetSettings();
        HbSettings.SetString("pref_language", "en");
        var main = new MainWindow();
        main.Show();
        // Runs the queued dispatcher work so the window is laid out before any test reads it.
        Dispatcher.UIThread.RunJobs();
        return main;
    }

    static List<string> Texts(Control root)
    {
        // Flushes pending UI work first so that texts bound or changed just before the call are
        // included; empty and null texts are dropped.
        Dispatcher.UIThread.RunJobs();
        return root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").Where(t => t.Length > 0).ToList();
    }

    /// <summary>Presses the open editor's Save and reads the profile back from the file.</summary>
    static Profile PressSave(MainWindow main, string guid)
    {
        // Finds Save by its localized tooltip and raises Click directly, without pointer input.
        main.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == T.S("acc_save"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // A new store reloads from disk, so the result shows what was written to the file rather
        // than what the view model holds.
        var store = new ProfileStore();
        store.Load();
        return store.Profiles.Single(p => p.Guid == guid);
    }

    [AvaloniaFact]
    public void StartShowsServerScreen()
    {
        var main = Start();
        Assert.Equal("TelriRel", main.Title);
        Assert.NotNull(main.Icon);
        Assert.Contains("Servers", Texts(main));
    }

    [AvaloniaFact]
    public void AboutShowsCoreVersion()
    {
        var main = Start();
        var about = new AboutWindow();
        main.Navigate(about);
        // The About page must show text containing this version string.
        Assert.Contains(Texts(about), t => t.Contains("1.8.24"));
    }

    [AvaloniaFact]
    public void ImportedServersFollowTabsAndSearch()
    {
        var vm = Start().VM;
        vm.ImportText(Links);
        // Imported servers keep the order of the pasted lines.
        Assert.Equal(["NL Amsterdam", "DE Frankfurt"], vm.Servers.Select(s => s.Remarks));
        // The lowercase query still matches "DE Frankfurt".
        vm.ApplySearch("frank");
        Assert.Equal(["DE Frankfurt"], vm.Servers.Select(s => s.Remarks));
        vm.ApplySearch("");
        // Adds a second subscription group; ReloadAll is needed before Groups lists it, and the
        // group starts with no servers because the imported ones belong elsewhere.
        HbSubs.UpsertByUrl("http://127.0.0.1:1/sub", "Other");
        vm.ReloadAll();
        vm.SwitchGroup(vm.Groups.IndexOf("Other"));
        Assert.Empty(vm.Servers);
    }

    [AvaloniaFact]
    public async Task PingFillsLatencyAndSortsFailuresLast()
    {
        var vm = Start().VM;
        using var http = new LocalHttp();
        // "Closed" points at a port that FreePort opened and released, so nothing listens there,
        // while "Open" points at the running HTTP server.
        vm.ImportText($"socks://127.0.0.1:{LocalHttp.FreePort()}#Closed\nsocks://127.0.0.1:{http.Port}#Open");
        await vm.TestAllAsync();
        // Applies UI updates queued by the test run before the results are read.
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.Servers.Single(s => s.Remarks == "Open").IsLatencyOk);
        Assert.Equal("-1 ms", vm.Servers.Single(s => s.Remarks == "Closed").LatencyText);
        vm.SortByTest();
        // Sorting by test result puts the failed server after the one that answered.
        Assert.Equal(["Open", "Closed"], vm.Servers.Select(s => s.Remarks));
    }

    [AvaloniaFact]
    public void EveryPageAndWindowOpensWithText()
    {
        var main = Start();
        main.VM.ImportText(Links);
        var guid = main.VM.Servers[0].Guid;
        // A single SubWindow is shared because SubEditWindow takes it as its owner.
        var sub = new SubWindow(main);
        Func<Control>[] pages =
        [
            () => new SettingsWindow(), () => sub, () => new RoutingWindow(), () => new AssetWindow(),
            () => new BackupWindow(main),
            () => new AboutWindow(), () => new DevConsoleWindow(), () => new PerAppProxyWindow(), () => new LogWindow(),
            () => new ConnectionPage(main.VM), () => new CabinetWindow(main),
        ];
        Func<Window>[] windows =
        [
            () => new SubEditWindow(sub, ""), () => new RoutingEditWindow(-1), () => new AssetUrlWindow(null, null),
            () => new TranslatorsWindow(), () => new ServerVlessWindow(main, guid, false, ""),
            () => new ServerCustomWindow(main, "", false, ""), () => new ServerChainWindow(main, "", false, ""),
            () => new ServerGroupWindow(main, "", false, ""),
        ];
        // Matches raw resource keys such as lowercase words joined by underscores; a match in the
        // visible text means a key was shown untranslated.
        var key = new Regex("^[a-z]+(_[a-z0-9]+)+$");
        foreach (var make in pages)
        {
            var page = make();
            main.Navigate(page);
            var texts = Texts(page);
            // The type name serves as the failure message, so a failing page can be identified.
            Assert.True(texts.Count > 0, page.GetType().Name);
            Assert.DoesNotContain(texts, t => key.IsMatch(t));
        }
        foreach (var make in windows)
        {
            var w = make();
            w.Show();
            var texts = Texts(w);
            Assert.True(texts.Count > 0, w.GetType().Name);
            Assert.DoesNotContain(texts, t => key.IsMatch(t));
            // Closes each window before the next one opens, so windows do not pile up across
            // iterations.
            w.Close();
        }
    }

    [AvaloniaFact]
    public void SettingsPasswordEditsMasked()
    {
        var main = Start();
        // The password is set before the page opens so the edit dialog comes up already holding
        // it.
        HbSettings.SetString(HbSettings.SocksPassword, "hidden");
        var settings = new SettingsWindow();
        main.Navigate(settings);
        Dispatcher.UIThread.RunJobs();
        // The button is located by the localized label text it contains.
        settings.GetVisualDescendants().OfType<Button>().First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == T.S("title_pref_socks_password")))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The edit dialog opens as a window owned by main, and exactly one of its text boxes must
        // hold the password.
        var box = main.OwnedWindows.SelectMany(w => w.GetVisualDescendants().OfType<TextBox>()).Single(b => b.Text == "hidden");
        Assert.Equal('•', box.PasswordChar);
    }

    [AvaloniaFact]
    public void ServerEditorSavesChangedRemarks()
    {
        var main = Start();
        main.VM.ImportText(Links);
        // Index 1 is the trojan server "DE Frankfurt".
        var guid = main.VM.Servers[1].Guid;
        main.DevOpenEditor(guid);
        Dispatcher.UIThread.RunJobs();
        // The box holds only "Frankfurt", yet the saved remark becomes "DE Berlin", so the "DE "
        // prefix is kept apart from the edited text.
        var editor = main.GetVisualDescendants().OfType<TextBox>().First(b => b.Text == "Frankfurt");
        editor.Text = "Berlin";
        Dispatcher.UIThread.RunJobs();
        var saved = PressSave(main, guid);
        // The password and server must come through the save unchanged.
        Assert.Equal(("DE Berlin", "secret", "de.example.com"), (saved.Remarks, saved.Password, saved.Server));
    }

    [AvaloniaFact]
    public void ChainEditorSaveReturnsToTheList()
    {
        var main = Start();
        main.VM.ImportText(Links);
        // The chain names both imported servers by their remarks, separated by a comma.
        var chain = new Profile { ConfigType = "PROXYCHAIN", Remarks = "Chain", ProxyChainProfiles = "NL Amsterdam,DE Frankfurt" };
        var guid = main.VM.Store.SaveServer("", chain);
        // Reloading is needed so the list, and the editor opened from it, can find the new
        // profile.
        main.VM.ReloadAll();
        main.DevOpenEditor(guid);
        Dispatcher.UIThread.RunJobs();
        // Queries afresh on every call, so once the editor has closed it returns null instead of a
        // stale button.
        Button Save() => main.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => ToolTip.GetTip(b) as string == T.S("acc_save"))!;
        Save().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Null(Save());
        Assert.Single(main.VM.Servers, s => s.Remarks == "Chain");
    }

    [AvaloniaFact]
    public void GroupEditorSavesTheChosenOfTwoLikeNamedSubscriptions()
    {
        var main = Start();
        HbSubs.UpsertByUrl("https://one.example.com/s", "Home");
        // Both subscriptions are named "Home", so only their ids can tell them apart; the second
        // one's id is kept for the assertion.
        var second = HbSubs.UpsertByUrl("https://two.example.com/s", "Home");
        var guid = main.VM.Store.SaveServer("", new Profile { ConfigType = "POLICYGROUP", Remarks = "G", PolicyGroupType = "0" });
        main.VM.ReloadAll();
        main.DevOpenEditor(guid);
        Dispatcher.UIThread.RunJobs();
        // The only combo box with three items is the subscription choice; index 2, the last item,
        // is expected to be the second "Home".
        main.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemCount == 3).SelectedIndex = 2;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(second, PressSave(main, guid).PolicyGroupSubscriptionId);
    }

    [AvaloniaFact]
    public async Task CabinetDemoSignsInReopensAndShowsReferralsAndHelp()
    {
        var main = Start();
        // The demo variables are set before any CabinetWindow is created.
        Environment.SetEnvironmentVariable("HB_CAB_DEMO", "1");
        Environment.SetEnvironmentVariable("HB_CAB_LOGIN", "demo@example.com:secret");
        async Task<CabinetWindow> Open(string text)
        {
            var cab = new CabinetWindow(main);
            main.Navigate(cab);
            // The cabinet fills in asynchronously, so this polls up to 50 times at 50 ms
            // intervals, about 2.5 seconds, with Texts flushing the dispatcher on each pass.
            for (int i = 0; i < 50 && !Texts(cab).Any(t => t.Contains(text)); i++) await Task.Delay(50);
            Assert.Contains(Texts(cab), t => t.Contains(text));
            return cab;
        }
        try
        {
            // The first open signs in with the demo login.
            await Open("Франция");
            // The stored session opens the dashboard again without signing in.
            Environment.SetEnvironmentVariable("HB_CAB_LOGIN", null);
            main.GoBack();
            await Open("Франция");
            main.GoBack();
            Environment.SetEnvironmentVariable("HB_CAB_ROUTE", "referrals");
            // The referrals route must show the demo referral link along with the 20% text.
            Assert.Contains(Texts(await Open("20%")), t => t.Contains("https://vpn-cabinet.example/r/DEMO123"));
            main.GoBack();
            Environment.SetEnvironmentVariable("HB_CAB_ROUTE", "help");
            await Open("support@vpn-cabinet.example");
            main.GoBack();
            // The demo's sign-in start has no Telegram link, which the open button reports.
            Environment.SetEnvironmentVariable("HB_CAB_ROUTE", "telegram");
            var tg = await Open(T.S("hb_cab_tg_title"));
            tg.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == T.S("hb_cab_tg_open"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The failure is expected to appear as text in a window owned by main, so all owned
            // windows are searched for it.
            bool Reported() => main.OwnedWindows.Any(w => Texts(w).Contains(T.S("hb_cab_tg_start_failed")));
            for (int i = 0; i < 50 && !Reported(); i++) await Task.Delay(50);
            Assert.True(Reported());
        }
        finally
        {
            // Clears all three variables so later tests never run in demo mode, even when an
            // assertion above fails.
            foreach (var name in new[] { "HB_CAB_DEMO", "HB_CAB_LOGIN", "HB_CAB_ROUTE" }) Environment.SetEnvironmentVariable(name, null);
        }
    }
}
