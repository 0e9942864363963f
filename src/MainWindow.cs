/*
 * Builds and drives part of the main window: group tabs, the two-part proxy/tunnel switch, the add
 * and more menus, server-list row presses, and page navigation inside one frame with a back stack.
 * Menu and drawer entries are dispatched by their resource key strings, so each key must match a
 * case in OnImport, OnMore or OnDrawer, or it falls through to the coming-soon message. Clipboard,
 * file and QR imports end in vm.ImportText, while an http or https link from the clipboard goes
 * through ImportSubscriptionAsync instead. Server editors are shown as pages pushed with Navigate
 * and popped with GoBack. A return to the home page refreshes the account badge, whose balance is
 * fetched in the background with one request at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelriRel.Models;
using TelriRel.Services;
using TelriRel.ViewModels;
using TelriRel.Views.Settings;
using AvThickness = Avalonia.Thickness;
using AvCornerRadius = Avalonia.CornerRadius;

namespace TelriRel;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every group tab from vm.Groups on each call, so it also serves to repaint the
    /// highlight after a switch; the selected tab gets its own text color and a visible underline.
    /// </summary>
    private void BuildTabs()
    {
        // With zero or one group the tab strip is hidden, though the loop below still fills it.
        TabsScroll.IsVisible = vm.Groups.Count > 1;
        GroupTabs.Children.Clear();
        for (int i = 0; i < vm.Groups.Count; i++)
        {
            // The loop variable is copied because a C# for loop shares one i across iterations;
            // without the copy every click handler would see the value left after the loop, e.g. 3
            // for three tabs, and switch to a group that does not exist.
            int index = i;
            bool active = index == vm.SelectedGroupIndex;
            var label = new TextBlock
            {
                Text = vm.Groups[index],
                FontSize = 14,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse(
                    active ? "#FFB02E3F" : "#99F2F5FA"))
            };
            var line = new Rectangle
            {
                Height = 3, RadiusX = 1.5, RadiusY = 1.5,
                Fill = RedBrush, IsVisible = active,
                Margin = new AvThickness(0, 4, 0, 0)
            };
            var button = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new AvThickness(0),
                MinWidth = 56,
                MinHeight = 48,
                Content = new StackPanel { Children = { label, line } }
            };
            // Switching first and rebuilding second means the new SelectedGroupIndex is read when
            // the tabs are painted again.
            button.Click += (_, _) => { vm.SwitchGroup(index); BuildTabs(); };
            GroupTabs.Children.Add(button);
        }
    }

    /// <summary>Полоса выбора режима: две половинки — прокси и туннель.
    /// Состояние читается из настроек в момент построения.</summary>
    private void BuildModeBar()
    {
        // The buttons are kept in fields because PaintModeBar repaints them later; each half
        // passes its own fixed target mode to ModeAsync.
        modeProxyBtn = ModeHalf(T.S("hb_mode_proxy"), tun: false);
        modeTunBtn = ModeHalf(T.S("hb_mode_tunnel"), tun: true);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        Grid.SetColumn(modeProxyBtn, 0);
        Grid.SetColumn(modeTunBtn, 1);
        grid.Children.Add(modeProxyBtn);
        grid.Children.Add(modeTunBtn);
        // Line under the buttons that shows the mode actually in effect, filled in by
        // PaintModeBar.
        modeEffText = new TextBlock
        {
            FontSize = 11, Foreground = SetKit.OnSurfaceVariant,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        ModeBar.Children.Add(new Border
        {
            Background = SetKit.SurfaceVariant, CornerRadius = new AvCornerRadius(10),
            Padding = new AvThickness(3), Child = grid
        });
        ModeBar.Children.Add(modeEffText);
        // Paints once right away so the highlight matches the stored preference before any click.
        PaintModeBar();
    }

    private Button ModeHalf(string label, bool tun)
    {
        var b = new Button
        {
            Content = new TextBlock
            {
                Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Height = 32, CornerRadius = new AvCornerRadius(8),
            Background = Brushes.Transparent, BorderThickness = new AvThickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new AvThickness(0)
        };
        // The task is discarded; ModeAsync catches its own errors and repaints in its finally
        // block.
        b.Click += (_, _) => _ = ModeAsync(tun);
        return b;
    }

    /// <summary>Подсветка полоски — Secondary у выбранного режима. Эффективный
    /// режим (из рантайма) пишется под полосой, чтобы не перегружать кнопки.</summary>
    private void PaintModeBar()
    {
        try
        {
            // Returns quietly if BuildModeBar has not run yet, so it can be called at any time,
            // such as from ModeAsync's finally.
            if (modeProxyBtn == null) return;
            // The highlight follows the saved preference, which can differ from what the running
            // service uses.
            bool tun = HbSettings.GetBool("pref_tun_enabled", false);
            PaintHalf(modeProxyBtn, !tun);
            PaintHalf(modeTunBtn, tun);
            // While the service runs, the effective line reports vm.Vpn.TunEffective; when stopped
            // it repeats the preference. Example: preference tunnel with TunEffective false shows
            // a highlighted tunnel half and the proxy name under the bar.
            bool eff = vm.IsRunning ? vm.Vpn.TunEffective : tun;
            modeEffText.Text = string.Format(T.S("hb_mode_effective"),
                T.S(eff ? "hb_mode_tunnel" : "hb_mode_proxy"));
        }
        catch { }
    }

    private static void PaintHalf(Button b, bool sel)
    {
        // The selected half gets the Secondary fill and OnSecondary text; the other is transparent
        // with OnSurface text.
        b.Background = sel ? SetKit.Secondary : Brushes.Transparent;
        if (b.Content is TextBlock t)
            t.Foreground = sel ? SetKit.OnSecondary : SetKit.OnSurface;
    }

    /// <summary>
    /// Stores the chosen mode and restarts a running service; switching to tunnel without
    /// administrator rights instead asks to restart the program elevated.
    /// </summary>
    private async Task ModeAsync(bool tun)
    {
        try
        {
            bool current = HbSettings.GetBool("pref_tun_enabled", false);
            // Clicking the half that is already selected does nothing except the repaint in
            // finally.
            if (current == tun) return;
            if (tun && !HbElevate.IsAdmin)
            {
                bool ok = await SetKit.ConfirmDlg(this,
                    T.S("hb_admin_title"), T.S("hb_admin_body"), T.S("hb_admin_restart"));
                if (!ok) return;
                // The preference is saved before RestartAsAdmin is called and set back to false if
                // that call returns false, so a failed elevation leaves proxy mode stored. In this
                // branch the service of this instance is not restarted.
                HbSettings.SetBool("pref_tun_enabled", true);
                if (!HbElevate.RestartAsAdmin())
                    HbSettings.SetBool("pref_tun_enabled", false);
                return;
            }
            HbSettings.SetBool("pref_tun_enabled", tun);
            HbLog.Add("mode", "pref -> " + (tun ? "tun" : "proxy"));
            // A stopped service only gets the new preference; a running one is restarted so the
            // change takes effect.
            if (vm.IsRunning) await vm.RestartAsync();
        }
        catch (Exception e)
        {
            // Only the first line of the exception message is logged.
            HbLog.Add("mode", "switch failed: " + e.Message.Split('\n')[0]);
        }
        finally { PaintModeBar(); }
    }

    /// <summary>Меню ➕ и ⋮. Элементы без существующей функции
    /// ведут на заглушку wip.</summary>
    private void BuildMenus()
    {
        // Both flyouts must already be MenuFlyout instances on AddBtn and MoreBtn, or the cast
        // throws. Each header is the localized text for its key, and the key itself is what
        // OnImport and OnMore switch on.
        var add = (MenuFlyout)AddBtn.Flyout!;
        foreach (string key in ImportKeys)
        {
            var item = new MenuItem { Header = T.S(key) };
            item.Click += (_, _) => OnImport(key);
            add.Items.Add(item);
        }
        var more = (MenuFlyout)MoreBtn.Flyout!;
        foreach (string key in MoreKeys)
        {
            var item = new MenuItem { Header = T.S(key) };
            item.Click += (_, _) => OnMore(key);
            more.Items.Add(item);
        }
    }

    /// <summary>
    /// Runs as async void from a menu click, so each branch that can throw catches and shows its
    /// own message; ImportQrAsync does the same internally.
    /// </summary>
    private async void OnImport(string key)
    {
        switch (key)
        {
            case "menu_item_import_config_qrcode": await ImportQrAsync(); break;
            case "menu_item_import_config_clipboard":
                try
                {
                    string text = null;
                    if (Clipboard != null)
                    {
                        // A clipboard without text leaves text null and shows the empty-clipboard
                        // message.
                        text = await Clipboard.TryGetTextAsync();
                    }
                    if (string.IsNullOrWhiteSpace(text)) { ShowMessage(L("Буфер обмена пуст.", "Clipboard is empty.")); break; }
                    text = text.Trim();
                    if (Uri.TryCreate(text, UriKind.Absolute, out var _u) && (_u.Scheme == Uri.UriSchemeHttp || _u.Scheme == Uri.UriSchemeHttps))
                    {
                        int _i = await ImportSubscriptionAsync(text, text);
                        // A returned count of zero or less is reported as a failure.
                        if (_i > 0) ShowMessage(L($"Импортировано {_i} конфигураций из ссылки", $"Imported {_i} configurations from link"));
                        else ShowMessage(L("Не удалось импортировать из ссылки.", "Failed to import from link."));
                        break;
                    }
                    vm.ImportText(text);
                }
                catch (Exception ex) { ShowMessage(ex.Message); }
                break;
            case "menu_item_import_config_local":
                try
                {
                    var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                    {
                        Title = T.S("menu_item_import_config_local"), AllowMultiple = false
                    });
                    // A cancelled picker returns an empty list, which ends the branch silently.
                    if (files.Count == 0) break;
                    await using var stream = await files[0].OpenReadAsync();
                    using var reader = new StreamReader(stream);
                    // The whole file is read as text and handed to the same parser as clipboard
                    // text.
                    vm.ImportText(await reader.ReadToEndAsync());
                }
                catch (Exception ex) { ShowMessage(ex.Message); }
                break;
            // Each manual entry opens an empty editor: a null guid means a new server, not an
            // edit.
            case "menu_item_import_config_policy_group": _ = OpenEditorAsync("POLICYGROUP", null); break;
            case "menu_item_import_config_proxy_chain": _ = OpenEditorAsync("PROXYCHAIN", null); break;
            case "menu_item_import_config_manually_vmess": _ = OpenEditorAsync("VMESS", null); break;
            case "menu_item_import_config_manually_vless": _ = OpenEditorAsync("VLESS", null); break;
            case "menu_item_import_config_manually_ss": _ = OpenEditorAsync("SHADOWSOCKS", null); break;
            case "menu_item_import_config_manually_socks": _ = OpenEditorAsync("SOCKS", null); break;
            case "menu_item_import_config_manually_http": _ = OpenEditorAsync("HTTP", null); break;
            case "menu_item_import_config_manually_trojan": _ = OpenEditorAsync("TROJAN", null); break;
            case "menu_item_import_config_manually_wireguard": _ = OpenEditorAsync("WIREGUARD", null); break;
            case "menu_item_import_config_manually_hysteria2": _ = OpenEditorAsync("HYSTERIA2", null); break;
            // Any other key shows the coming-soon message.
            default: ShowWip(); break;
        }
    }

    /// <summary>Диалог выбора образца с QR-кодом → декодер → импорт.</summary>
    private async Task ImportQrAsync()
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = T.S("menu_item_import_config_qrcode"), AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType(L("Изображения", "Images"))
                    { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp" } },
                    new Avalonia.Platform.Storage.FilePickerFileType(L("Все файлы", "All files"))
                    { Patterns = new[] { "*" } }
                }
            });
            if (files.Count == 0) return;
            await using var stream = await files[0].OpenReadAsync();
            using var ms = new MemoryStream();
            // The picked file is copied fully into memory because the decoder takes a byte array.
            await stream.CopyToAsync(ms);
            var found = HbQrDecode.DecodeBytes(ms.ToArray());
            // When no code is decoded, a message is shown and nothing is imported.
            if (found.Count == 0)
            {
                ShowMessage(L("QR-код не найден.", "No QR code found."));
                return;
            }
            // All decoded texts are joined with line breaks, so several codes found in one image
            // are imported in one call.
            vm.ImportText(string.Join("\n", found));
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
    }

    /// <summary>
    /// Maps a profile type string to its editor window. Any type not listed, including "HTTP", an
    /// empty string or null, gets the HTTP editor.
    /// </summary>
    private TelriRel.Views.Servers.ServerEditorBase OpenEditorWindow(string type, string guid)
    {
        // Добавление сервера из подписочного раздела привязывает сервер к нему.
        string presub = guid == null && vm.SelectedSubId != "__default_subscription__"
            ? vm.SelectedSubId : null;
        // presub is set only for a new server while a subscription other than
        // "__default_subscription__" is selected; editing an existing server always passes null.
        return type switch
        {
            "CUSTOM" => new TelriRel.Views.Servers.ServerCustomWindow(
                this, guid, vm.IsRunning, presub),
            "POLICYGROUP" => new TelriRel.Views.Servers.ServerGroupWindow(
                this, guid, vm.IsRunning, presub),
            "PROXYCHAIN" => new TelriRel.Views.Servers.ServerChainWindow(
                this, guid, vm.IsRunning, presub),
            "VMESS" => new TelriRel.Views.Servers.ServerVmessWindow(
                this, guid, vm.IsRunning, presub),
            "VLESS" => new TelriRel.Views.Servers.ServerVlessWindow(
                this, guid, vm.IsRunning, presub),
            "SHADOWSOCKS" => new TelriRel.Views.Servers.ServerShadowsocksWindow(
                this, guid, vm.IsRunning, presub),
            "SOCKS" => new TelriRel.Views.Servers.ServerSocksWindow(
                this, guid, vm.IsRunning, presub),
            "TROJAN" => new TelriRel.Views.Servers.ServerTrojanWindow(
                this, guid, vm.IsRunning, presub),
            "WIREGUARD" => new TelriRel.Views.Servers.ServerWireguardWindow(
                this, guid, vm.IsRunning, presub),
            "HYSTERIA2" => new TelriRel.Views.Servers.ServerHysteria2Window(
                this, guid, vm.IsRunning, presub),
            _ => new TelriRel.Views.Servers.ServerHttpWindow(
                this, guid, vm.IsRunning, presub),
        };
    }

    private Task OpenEditorAsync(string guid)
    {
        // Finds the profile by guid and opens the editor for its stored type; an unknown guid
        // opens nothing and returns a completed task.
        var p = vm.Store.Profiles.FirstOrDefault(x => x.Guid == guid);
        return p == null ? Task.CompletedTask : OpenEditorAsync(p.ConfigType, guid);
    }

    internal void DevOpenEditor(string guid)
    {
        try
        {
            // A null guid or one with no matching profile returns without opening anything; a null
            // ConfigType becomes an empty string, which the type switch sends to the HTTP editor.
            var p = guid == null ? null : vm.Store.Profiles.FirstOrDefault(x => x.Guid == guid);
            if (p == null) return;
            OpenEditorInFrame(p.ConfigType ?? "", guid);
        }
        catch { }
    }

    // Экран сервера — страница внутри рамки навигации, а не отдельное окно.

    private void OpenEditorInFrame(string type, string guid)
    {
        try
        {
            // The editor is built as a window, but its content is taken out and shown as a page in
            // the frame.
            var w = OpenEditorWindow(type, guid);
            // The callback given to DetachContent goes back first, then reloads the list only if
            // something was saved or deleted, and restarts the service only for a save that asks
            // for it while the service runs.
            var page = w.DetachContent(() =>
            {
                GoBack();
                if (w.SavedGuid != null || w.DeletedGuid != null)
                {
                    vm.ReloadAll();
                    if (w.SavedGuid != null && w.RestartService && vm.IsRunning)
                        _ = vm.RestartAsync();
                }
            });
            Navigate(page);
        }
        catch { }
    }

    /// <summary>
    /// Opens the page synchronously; the returned task is already complete, so callers do not wait
    /// for the editor to close.
    /// </summary>
    private async Task OpenEditorAsync(string type, string guid)
    {
        OpenEditorInFrame(type, guid);
        await Task.CompletedTask;
    }

    private async void OnMore(string key)
    {
        switch (key)
        {
            case "title_service_restart":
                await vm.RestartAsync();
                break;
            case "title_del_all_config":
                await vm.DeleteAllAsync();
                break;
            case "title_del_duplicate_config":
                await vm.DeleteDuplicatesAsync();
                break;
            case "title_del_invalid_config":
                // Only this deletion reports how many entries were removed.
                int rm = await vm.DeleteInvalidAsync();
                ShowMessage(L($"Удалено недействительных: {rm}", $"Invalid removed: {rm}"));
                break;
            case "title_export_all":
                await ExportAllAsync();
                break;
            case "title_locate_selected_config":
                LocateSelected();
                break;
            case "title_sort_by_test_results":
                vm.SortByTest();
                break;
            case "title_ping_all_server":
            // Both ping entries run the same test of all servers.
            case "title_real_ping_all_server":
                await vm.TestAllAsync();
                break;
            case "title_sub_update":
                await RunSubUpdateAsync(false, false);
                break;
            default:
                ShowWip();
                break;
        }
    }

    /// <summary>Прокручивает список к выбранному серверу, если тот в списке.</summary>
    private void LocateSelected()
    {
        // Nothing happens when no server is selected or when the selected one is not in
        // vm.Servers.
        string guid = vm.Store.SelectedGuid;
        if (guid == null) return;
        int index = -1;
        for (int i = 0; i < vm.Servers.Count; i++)
            if (vm.Servers[i].Guid == guid) { index = i; break; }
        if (index < 0) return;
        // ContainerFromIndex can return null for a row that has no container, and the
        // null-conditional call then skips scrolling.
        Control container = ServerList.ContainerFromIndex(index);
        container?.BringIntoView();
    }

    /// <summary>Выбор файла и запись всех ссылок серверов туда.</summary>
    private async Task ExportAllAsync()
    {
        try
        {
            string links = vm.ExportLinks();
            // An empty export string shows a message before any picker opens.
            if (links.Length == 0) { ShowMessage(L("Нечего экспортировать.", "Nothing to export.")); return; }
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = T.S("title_export_all"),
                SuggestedFileName = "belritia-servers.txt"
            });
            // A cancelled save dialog returns null and nothing is written.
            if (file == null) return;
            await using var stream = await file.OpenWriteAsync();
            // The writer and the stream are disposed in reverse order when the try block ends,
            // which flushes the text to the file.
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(links);
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
    }

    /// <summary>Одинарный тап по строке — выбрать сервер; при работающем
    /// сервисе он перезапускается. Нажатия по кнопкам внутри строки
    /// пропускаются — у них свои действия.</summary>
    private void OnRowPressed(object sender, PointerPressedEventArgs e)
    {
        // Presses that start inside a Button in the row are left to that button.
        if (e.Source is Control src
            && src.FindAncestorOfType<Button>() != null)
            return;
        // The row's data context must be a ServerRow; selecting it restarts a running service so
        // the new server is used.
        if (sender is Control c && c.DataContext is ServerRow row)
        {
            vm.Select(row.Guid);
            if (vm.IsRunning) _ = vm.RestartAsync();
        }
    }

    private void OnBottomBarPressed(object sender, PointerPressedEventArgs e)
    {
    }

    /// <summary>Переход на страницу: шторка закрывается, текущий экран
    /// кладётся в стек.</summary>
    public void Navigate(Avalonia.Controls.Control page)
    {
        try
        {
            // The drawer is closed on every navigation.
            Drawer.IsPaneOpen = false;
            // The current page is pushed only when it is a Control, so that GoBack can return to
            // it.
            if (frame.Content is Avalonia.Controls.Control cur) backStack.Push(cur);
            frame.Content = page;
        }
        catch { }
    }

    /// <summary>Назад — предыдущая страница из стека; на главном экране
    /// обновляется бейдж аккаунта.</summary>
    public void GoBack()
    {
        try
        {
            // With an empty stack, back does nothing and the current page stays.
            if (backStack.Count == 0) return;
            frame.Content = backStack.Pop();
            // The badge is refreshed only when the popped page is the home page instance.
            if (frame.Content == homePage) RefreshLoginBadge();
        }
        catch { }
    }

    /// <summary>На вкладку по умолчанию — главный экран без стека.</summary>
    public void GoHome()
    {
        try
        {
            // After clearing, a later GoBack has nothing to return to.
            backStack.Clear();
            frame.Content = homePage;
            RefreshLoginBadge();
        }
        catch { }
    }

    /// <summary>Кабинет — обычная страница навигации. Открывается и из
    /// шторки через OnDrawer.</summary>
    private void OpenCabinet()
    {
        try { Navigate(new TelriRel.Views.Cabinet.CabinetWindow(this)); }
        catch { }
    }

    /// <summary>Вкладки шторки — экраны навигации; пункты без экранов
    /// идут в wip.</summary>
    private void OnDrawer(string key)
    {
        try
        {
            // The subscription and backup pages receive this window as a constructor argument, as
            // the cabinet does; the other pages are built without it.
            switch (key)
            {
                case "hb_cab_drawer": OpenCabinet(); break;
                case "title_settings": Navigate(new TelriRel.Views.Settings.SettingsWindow()); break;
                case "per_app_proxy_settings": Navigate(new TelriRel.Views.Settings.PerAppProxyWindow()); break;
                case "title_logcat": Navigate(new TelriRel.Views.Settings.LogWindow()); break;
                case "update_check_for_update": Navigate(new TelriRel.Views.Settings.UpdateWindow()); break;
                case "title_sub_setting": Navigate(new TelriRel.Views.Settings.SubWindow(this)); break;
                case "routing_settings_title":
                    Navigate(new TelriRel.Views.Settings.RoutingWindow()); break;
                case "title_user_asset_setting": Navigate(new TelriRel.Views.Settings.AssetWindow()); break;
                case "title_configuration_backup_restore":
                    Navigate(new TelriRel.Views.Settings.BackupWindow(this)); break;
                case "title_about": Navigate(new TelriRel.Views.Settings.AboutWindow()); break;
                default: ShowWip(); break;
            }
        }
        catch { }
    }

    /// <summary>Заглушка раздела в разработке.</summary>
    private void ShowWip() => ShowMessage(L("Раздел в разработке", "Coming soon"));

    /// <summary>Бейдж аккаунта: залогинен ли и баланс. Баланс запрашивается
    /// в фоне; новый запрос не идёт, пока предыдущий не завершён.</summary>
    private void RefreshLoginBadge()
    {
        // The time is recorded on every call, even when a request is already running and this call
        // returns early.
        balanceCheck = DateTime.UtcNow;
        // While a request is in flight the call returns before reading the token, so at most one
        // balance request runs at a time.
        if (accountRefreshInFlight) return;
        string token = null;
        // A failure while reading the session counts as having no token.
        try { token = new Services.HbSession().Token; } catch { }
        // Without a token the badge shows logged out and no HTTP request is made.
        if (string.IsNullOrWhiteSpace(token))
        {
            AccountFab.LoggedIn = false;
            AccountFab.Balance = null;
            return; // без токена HTTP не тронется
        }
        AccountFab.LoggedIn = true;
        // Copied into a local for the background lambda.
        string tk = token;
        accountRefreshInFlight = true;
        // The request runs off the UI thread; every badge change is posted back to the UI thread.
        Task.Run(async () =>
        {
            try
            {
                var r = await HbApiClient.Request("GET", "billing/summary",
                    null, tk);
                // Only status 401 clears the login state; other failures leave the badge as it
                // was.
                if (!r.Success)
                {
                    // 401 — сессия недействительна.
                    if (r.Status == 401)
                        Dispatcher.UIThread.Post(delegate
                        {
                            try
                            {
                                AccountFab.LoggedIn = false;
                                AccountFab.Balance = null;
                            }
                            catch { }
                        });
                    return;
                }
                string b = Services.HbApiClient.JStr(
                    Services.HbApiClient.JObj(r.Data), "balance");
                // An empty balance value leaves the shown balance unchanged.
                if (b.Length == 0) return;
                string nb = b;
                Dispatcher.UIThread.Post(delegate
                {
                    try { AccountFab.Balance = nb; }
                    catch { }
                });
            }
            catch { /* сеть — без журнала */ }
            finally
            {
                // The flag is cleared in finally on every path, including exceptions, and is
                // posted to the UI thread like the badge updates; until that runs, new refreshes
                // are skipped.
                Dispatcher.UIThread.Post(() => { accountRefreshInFlight = false; });
            }
        });
    }

    /// <summary>
    /// Returns a task that completes after the reload and any restart have run on the UI thread,
    /// whichever thread calls this.
    /// </summary>
    public Task RefreshAfterRestoreAsync()
    {
        var tcs = new TaskCompletionSource();
        // The posted delegate is async, and the task is completed in finally, so the caller
        // resumes even if the reload or restart fails, and no exception reaches the caller.
        Dispatcher.UIThread.Post(async delegate
        {
            try
            {
                vm.ReloadAll();
                if (vm.IsRunning) await vm.RestartAsync();
            }
            catch { }
            finally { tcs.SetResult(); }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Gives other classes in the assembly access to this window's view model.
    /// </summary>
    internal MainViewModel VM => vm;
}
