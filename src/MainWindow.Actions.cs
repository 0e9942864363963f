/*
 * Drives subscription refreshes, imports, simple dialogs and page navigation for the main window.
 * Network and store work runs on the calling thread. Anything that touches the view model's list
 * is posted to Avalonia's UI dispatcher and awaited through a TaskCompletionSource, so callers
 * resume only after that UI work has run. The timer handler repaints the mode bar, advances the
 * connection time measured from connectedAt, and at most once a minute silently updates
 * subscriptions that are due. Navigation helpers build a page and pass it to Navigate, and any exception thrown while
 * doing so is swallowed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Specialized;
using TelriRel.Services;
using TelriRel.ViewModels;
using TelriRel.Views;
using TelriRel.Views.Cabinet;
using TelriRel.Views.Settings;

namespace TelriRel;

/// <summary>Главное окно.</summary>
public partial class MainWindow : HbChromeWindow
{
    static readonly SolidColorBrush SnowBrush = new(Color.Parse("#FFF2F5FA"));
    static readonly SolidColorBrush RedBrush = new(Color.Parse("#FFFF2E3F"));
    static readonly SolidColorBrush NightBrush = new(Color.Parse("#FF0A0C11"));
    static readonly SolidColorBrush DividerBrush = new(Color.Parse("#1FF2F5FA"));

    /// <summary>
    /// Each entry pairs an icon resource key with a localisation text key.
    /// </summary>
    static readonly (string icon, string key)[] DrawerEntries =
    {
        ("IconCabKey", "hb_cab_drawer"), ("IconSubs", "title_sub_setting"),
        ("IconPerApps", "per_app_proxy_settings"), ("IconRouting", "routing_settings_title"),
        ("IconFile", "title_user_asset_setting"), ("IconSettings", "title_settings"),
        ("IconLogcat", "title_logcat"), ("IconCheckUpdate", "update_check_for_update"),
        ("IconRestore", "title_configuration_backup_restore"), ("IconAbout", "title_about"),
    };
    static readonly string[] ImportKeys =
    {
        "menu_item_import_config_qrcode", "menu_item_import_config_clipboard",
        "menu_item_import_config_local", "menu_item_import_config_policy_group",
        "menu_item_import_config_proxy_chain", "menu_item_import_config_manually_vmess",
        "menu_item_import_config_manually_vless", "menu_item_import_config_manually_ss",
        "menu_item_import_config_manually_socks", "menu_item_import_config_manually_http",
        "menu_item_import_config_manually_trojan", "menu_item_import_config_manually_wireguard",
        "menu_item_import_config_manually_hysteria2",
    };
    static readonly string[] MoreKeys =
    {
        "title_service_restart", "title_del_all_config", "title_del_duplicate_config",
        "title_del_invalid_config", "title_export_all", "title_locate_selected_config",
        "title_sort_by_test_results", "title_ping_all_server", "title_real_ping_all_server",
        "title_sub_update",
    };

    /// <summary>
    /// Runs vm.ReloadAll on the UI thread. The returned task completes even if ReloadAll throws,
    /// because SetResult sits in finally, so an awaiter never hangs.
    /// </summary>
    public Task ReloadListAsync()
    {
        var tcs = new TaskCompletionSource();
        Dispatcher.UIThread.Post(() => { try { vm.ReloadAll(); } finally { tcs.SetResult(); } });
        return tcs.Task;
    }

    /// <summary>Обновление подписок; после обновления опц. сразу «Тест всех серверов»
    /// и опц. удаление нерабочих и сортировка — ждём до конца теста.</summary>
    public async Task RunSubUpdateAsync(bool silent = false, bool dueOnly = false)
    {
        // The method returns early only when both preferences are off. Otherwise the update step
        // runs, and the test step is added when autoTest is on.
        bool update = HbSettings.GetBool("pref_update_subscription", true);
        bool autoTest = HbSettings.GetBool("pref_auto_test_after_update_subscription", false);
        if (!update && !autoTest) return;
        // dueOnly limits the refresh to subscriptions whose interval has elapsed; the timer path
        // passes true.
        HbSubs.UpdateResult r = dueOnly ? await HbSubs.UpdateDueAsync(vm.Store)
                                        : await HbSubs.UpdateAllAsync(vm.Store);
        // The store is saved and the list reloaded before the result is reported, so the message
        // matches what is shown.
        vm.Store.Save();
        await ReloadListAsync();
        SubResult(r, silent);
        if (!autoTest) return;
        // The test is awaited in full, so removal and sorting below act on fresh results.
        await vm.TestAllAsync();
        bool rm = HbSettings.GetBool("pref_auto_remove_invalid_after_test", false);
        bool sort = HbSettings.GetBool("pref_auto_sort_after_test", false);
        if (rm || sort)
        {
            // Only enabled subscriptions with a non-empty URL are handed to RemoveTestFailed.
            var ids = HbSubs.Load().Where(s => s.Enabled && s.Url.Length > 0).Select(s => s.Guid)
                            .ToList();
            var tcs = new TaskCompletionSource();
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // сначала удалить нерабочие, потом сортировать по новым пингам
                    if (rm) vm.RemoveTestFailed(ids);
                    if (sort) vm.SortByTest();
                }
                finally { tcs.SetResult(); }
            });
            await tcs.Task;
        }
    }

    private void SubResult(HbSubs.UpdateResult r, bool silent)
    {
        // Example: Success 3, Failed 0, Skipped 0 gives the plural config-count message. Success
        // 2, Failed 1 gives the full result line. All zeros gives the no-subscription message.
        string msg = r.Success + r.Failed + r.Skipped == 0
            ? T.S("title_update_subscription_no_subscription")
            : r.Success > 0 && r.Failed + r.Skipped == 0
                ? T.P("title_update_config_count", r.Configs)
                : T.S("title_update_subscription_result", r.Configs, r.Success, r.Failed, r.Skipped);
        // Silent runs, such as timer-driven updates, only log with an "auto: " prefix instead of
        // showing a toast.
        if (silent) HbLog.Add("sub", "auto: " + msg);
        else CabKit.Toast(this, msg);
    }

    public async Task<int> ImportSubscriptionAsync(string url, string remarks)
    {
        // This default is replaced by the id from UpsertByUrl once that call succeeds.
        string subId = "__default_subscription__";
        // Any failure in the upsert, the download or the 30-second timeout returns 0.
        try
        {
            subId = HbSubs.UpsertByUrl(url, remarks);
            using var http = new System.Net.Http.HttpClient
                { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.Add("User-Agent", "TelriRel-Windows/1.0");
            string text = await http.GetStringAsync(url);
            var tcs = new TaskCompletionSource<int>();
            Dispatcher.UIThread.Post(() =>
            {
                // Parsing runs on the UI thread; an exception there also yields 0 rather than
                // faulting the task.
                try { tcs.SetResult(vm.ImportToSub(text, subId)); } catch { tcs.SetResult(0); }
            });
            return await tcs.Task;
        }
        catch { return 0; }
    }

    /// <summary>Простое окно-диалог с текстом и кнопкой OK.</summary>
    private void ShowMessage(string text)
    {
        var ok = new Button { Content = "OK", MinWidth = 100, HorizontalAlignment =
            Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
        var dlg = new HbChromeWindow
        {
            Title = "TelriRel", Width = 340, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = NightBrush,
            Content = new StackPanel { Margin = new Thickness(24), Children =
            {
                new TextBlock { Text = text, Foreground = SnowBrush, FontSize = 15,
                    TextWrapping = TextWrapping.Wrap }, ok } },
        };
        ok.Click += (_, _) => dlg.Close();
        // ShowDialog is not awaited, so ShowMessage returns while the dialog is still open.
        dlg.ShowDialog(this);
    }

    private void OnServerNamesChanged(object? sender, NotifyCollectionChangedEventArgs e) => BuildTabs();

    private void OnVmError(object? sender, EventArgs e) => AutoUpdateCheckAsync();

    private void OnRunningChanged(object? sender, EventArgs e) => ClampToScreens();

    private void OnVpnStateChanged(object? sender, EventArgs e)
    {
        // The badge is refreshed only while the home page is in the frame.
        if (ReferenceEquals(frame.Content, homePage)) RefreshLoginBadge();
    }

    /// <summary>
    /// Opens the same SubWindow page as OpenSubs.
    /// </summary>
    private void OpenManageSub()
    { try { Navigate(new SubWindow(this)); } catch { } }

    private void OnMenu(object? _, RoutedEventArgs __)
    {
        // While search mode is active, the menu button leaves search instead of opening the
        // drawer.
        if (searching) { SetSearch(false); return; }
        Drawer.IsPaneOpen = true;
    }

    private void OnSearchClick(object? sender, RoutedEventArgs e) => SetSearch(true);

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e) =>
        vm.ApplySearch(SearchBox.Text ?? "");

    private async void OnPowerClick(object? sender, RoutedEventArgs e) => await PowerToggleAsync();

    /// <summary>Плашка статуса → страница «Подключение к серверу».</summary>
    private void OnPillClick(object? sender, EventArgs e)
    {
        try { Navigate(new TelriRel.Views.Connection.ConnectionPage(vm)); }
        catch (Exception ex) { HbLog.Add("nav", "conn page failed: " + ex.Message.Split('\n')[0]); }
    }

    private void OnAccountFabTapped(object? sender, RoutedEventArgs e) => OpenCabinet();

    private void OnWindowClosing(object? sender, EventArgs e) => CleanupOnExit();

    private Task<bool> Confirm(string msg, string item) =>
        SetKit.DeleteConfirmDlg(this, msg, item);

    private void OnShareRow(ServerRow row) => ShareRow(row);

    private void OnEditRow(ServerRow row) => OpenEditorAsync(row.Guid);

    private void NoServersHint() =>
        ShowMessage(L("Нет серверов. Добавьте через «+» или вставьте ссылку.",
                      "No servers. Add via «+» or paste a link."));

    /// <summary>
    /// Lets code running off the UI thread show a dialog.
    /// </summary>
    private void ShowMessageOnUi(string msg) =>
        Dispatcher.UIThread.Post(() => ShowMessage(msg));

    /// <summary>
    /// The failure part appears only when failed &gt; 0. Example: added 5 and failed 0 gives
    /// "Added: 5"; added 5 and failed 2 gives "Added: 5, failed: 2". Both language variants are
    /// passed to L.
    /// </summary>
    private void ShowImportResult(int added, int failed) =>
        Dispatcher.UIThread.Post(() => ShowMessage(L(
            $"Добавлено: {added}" + (failed > 0 ? $", не распознано: {failed}" : ""),
            $"Added: {added}" + (failed > 0 ? $", failed: {failed}" : ""))));

    private void ResetTimerIfConnected()
    {
        // Restarts the elapsed-time origin that OnTimerTick passes to vm.Tick, and only when
        // connected.
        if (vm.Vpn.State == VpnState.Connected)
            Dispatcher.UIThread.Post(() => connectedAt = DateTime.UtcNow);
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        PaintModeBar();
        // The elapsed time is measured from connectedAt, which ResetTimerIfConnected moves.
        if (vm.IsRunning) vm.Tick(DateTime.UtcNow - connectedAt);
        if (IsVisible && WindowState != WindowState.Minimized && ReferenceEquals(frame.Content, homePage))
        {
            // The balance is checked at most every 60 seconds, and only while the home page is
            // visible and the window is not minimized.
            if ((DateTime.UtcNow - balanceCheck).TotalSeconds >= 60) RefreshLoginBadge();
        }
        if ((DateTime.UtcNow - subCheck).TotalMinutes >= 1)
        {
            // The timestamp is updated before starting, so the next tick within a minute does not
            // start a second check.
            subCheck = DateTime.UtcNow;
            // Fire-and-forget, silent, due-only update. The tick does not wait for it to finish.
            if (HbSubs.AnyDue()) _ = RunSubUpdateAsync(true, true);
        }
    }

    private void OpenSettings()
    { try { Navigate(new SettingsWindow()); } catch { } }

    private void OpenAbout()
    { try { Navigate(new AboutWindow()); } catch { } }

    private void OpenLog()
    { try { Navigate(new LogWindow()); } catch { } }

    private void OpenUpdateCheck()
    { try { Navigate(new UpdateWindow()); } catch { } }

    private void OpenBackup()
    { try { Navigate(new BackupWindow(this)); } catch { } }

    private void OpenAssets()
    { try { Navigate(new AssetWindow()); } catch { } }

    private void OpenSubs()
    { try { Navigate(new SubWindow(this)); } catch { } }

    private void OpenRouting()
    { try { Navigate(new RoutingWindow()); } catch { } }

    private void OpenPerAppProxy()
    { try { Navigate(new PerAppProxyWindow()); } catch { } }
}
