/*
 * Builds a settings page of menu rows that back up, share, restore and clean up the app's
 * configuration, with a progress bar docked under the top bar. Most actions run as discarded async
 * tasks: they show the bar, then write or fetch a temporary zip. They hand that zip to HbBackup,
 * HbWebDav or the platform file picker, delete it in a finally block and hide the bar. Both
 * restore paths end in ApplyRestoreAsync, which reloads settings and refreshes the main window.
 * The WebDAV row is rebuilt after each config save or restore, so its subtitle follows the stored
 * base URL.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TelriRel.Services;
using TelriRel.Views.Cabinet;

namespace TelriRel.Views.Settings;

/// <summary>The Backup &amp; Restore page, with its location choice dialog and
/// the WebDAV config dialog.</summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
class BackupWindow : HbPage
{
    /// <summary>
    /// Shorthand for looking up a localized string by key.
    /// </summary>
    static string L(string k) => T.S(k);

    readonly MainWindow main;
    readonly StackPanel rows = new();
    readonly ProgressBar busy;
    /// <summary>
    /// Holds the currently shown WebDAV row so RefreshWebdav can find its position and swap in a
    /// rebuilt one.
    /// </summary>
    Control webdavRow = null!;

    public BackupWindow(MainWindow main)
    {
        this.main = main;
        Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11), 1);

        rows.Children.Add(SetKit.MenuRow(L("title_configuration_backup"), null,
            () => LocationDlg(true), "backup"));
        // The task is discarded; each action shows its own busy bar and toasts.
        rows.Children.Add(SetKit.MenuRow(L("title_configuration_share"), null,
            () => _ = DoShareAsync(), "share"));
        rows.Children.Add(SetKit.MenuRow(L("title_configuration_restore"), null,
            () => LocationDlg(false), "restore"));
        rows.Children.Add(SetKit.MenuRow(L("title_profile_storage_cleanup"),
            L("summary_profile_storage_cleanup"), () => _ = DoCleanupAsync(), "delete"));
        webdavRow = WebdavRow();
        rows.Children.Add(webdavRow);

        busy = new ProgressBar { IsIndeterminate = true, IsVisible = false,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFFF5040)),
            Height = 4, MinHeight = 4 };

        // The top bar and progress bar dock to the top, and the last child added, the scroll
        // viewer, fills the remaining space.
        var root = new DockPanel { LastChildFill = true };
        var top = SetKit.TopBar(L("title_configuration_backup_restore"), GoBack);
        root.Children.Add(top);
        root.Children.Add(busy);
        root.Children.Add(new ScrollViewer { Content = rows });
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(busy, Dock.Top);
        Content = root;
    }

    /// <summary>
    /// Posting to the UI dispatcher lets this run after an await that may resume off the UI thread.
    /// Posts run in queue order, so a true followed by a false stays in that order.
    /// </summary>
    void SetBusy(bool v) => Dispatcher.UIThread.Post(() => busy.IsVisible = v);

    /// <summary>The WebDAV row shows the configured base URL.</summary>
    Control WebdavRow()
    {
        // Load may return null when nothing is saved. The null-conditional then yields null, and
        // the row shows the unknown-config text instead of a URL.
        string url = HbWebDav.Load()?.BaseUrl;
        return SetKit.MenuRow(L("title_webdav_config_setting"),
            string.IsNullOrEmpty(url) ? L("title_webdav_config_setting_unknown") : url,
            WebdavDlg, "settings");
    }

    /// <summary>"Choose a backup location" — LOCAL / WebDAV.</summary>
    void LocationDlg(bool backup)
    {
        var opts = new[] { L("backup_location_local"), L("backup_location_webdav") };
        var vals = new[] { "local", "webdav" };
        SetKit.ListDlg(this, L(backup ? "title_configuration_backup"
            : "title_configuration_restore"), opts, vals, "local", v =>
        {
            // The chosen value and the backup flag select one of four actions; "local" is the
            // preselected value.
            if (v == "webdav") { _ = backup ? DoBackupWebdavAsync() : DoRestoreWebdavAsync(); }
            else { _ = backup ? DoBackupLocalAsync() : DoRestoreLocalAsync(); }
        });
    }

    void RefreshWebdav()
    {
        // If the row is no longer in the panel, IndexOf gives -1; the field still takes the new
        // row, but nothing is replaced on screen.
        int i = rows.Children.IndexOf(webdavRow);
        webdavRow = WebdavRow();
        if (i >= 0) { rows.Children[i] = webdavRow; }
    }

    /// <summary>The WebDAV config dialog (Url/Username/Password/Path + SAVE CONFIG).</summary>
    void WebdavDlg()
    {
        // With no saved config, a fresh config object supplies the starting field values.
        var cur = HbWebDav.Load() ?? new HbWebDavConfig();
        SetKit.MultiInputDlg(this, L("title_webdav_config_setting"), new[]
        {
            (L("title_webdav_url"), cur.BaseUrl, false),
            (L("title_webdav_user"), cur.Username ?? "", false),
            (L("title_webdav_pass"), cur.Password ?? "", true),
            (L("title_webdav_remote_path"), cur.RemoteBasePath, false),
        }, L("menu_item_save_config"), vals =>
        {
            // Values come back in the order of the tuples above. The URL and path are trimmed, and
            // the credentials are saved as typed. A blank path becomes "/": for example "  " gives
            // "/" and " /dav " gives "/dav".
            HbWebDav.Save(new HbWebDavConfig
            {
                BaseUrl = vals[0].Trim(),
                Username = vals[1],
                Password = vals[2],
                RemoteBasePath = vals[3].Trim().Length == 0 ? "/" : vals[3].Trim(),
            });
            RefreshWebdav();
            CabKit.Toast(Host, L("toast_success"), true);
        });
    }

    /// <summary>Share: writes a fresh backup zip to a location picked in the
    /// save dialog.</summary>
    async Task DoShareAsync()
    {
        SetBusy(true);
        try
        {
            // A null result means the backup could not be written. The temp zip is deleted after
            // the save attempt, whether it succeeded or not. Unlike local backup, share shows no
            // success toast.
            string zip = HbBackup.BackupToTemp();
            if (zip == null) { CabKit.Toast(Host, L("toast_failure"), false); return; }
            try { await SaveCopyAsync(zip); }
            finally { try { File.Delete(zip); } catch { } }
        }
        finally { SetBusy(false); }
    }

    async Task DoBackupLocalAsync()
    {
        SetBusy(true);
        try
        {
            string zip = HbBackup.BackupToTemp();
            if (zip == null) { CabKit.Toast(Host, L("toast_failure"), false); return; }
            try
            {
                if (await SaveCopyAsync(zip)) { CabKit.Toast(Host, L("toast_success"), true); }
            }
            finally { try { File.Delete(zip); } catch { } }
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Returns false both on picker cancel, with no toast, and on any exception, with a failure
    /// toast. Callers therefore show success only on true.
    /// </summary>
    async Task<bool> SaveCopyAsync(string zip)
    {
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = L("title_configuration_backup"),
                SuggestedFileName = HbBackup.BackupFileName(),
            });
            if (file == null) { return false; }
            // Both streams are disposed in reverse order at the end of the try, so the source
            // closes before the destination.
            await using var dst = await file.OpenWriteAsync();
            await using var src = File.OpenRead(zip);
            await src.CopyToAsync(dst);
            return true;
        }
        catch { CabKit.Toast(Host, L("toast_failure"), false); return false; }
    }

    async Task DoBackupWebdavAsync()
    {
        var cfg = HbWebDav.Load();
        // This check runs before SetBusy, so a missing config only shows the toast and never
        // flashes the bar.
        if (cfg == null || cfg.BaseUrl.Length == 0)
        { CabKit.Toast(Host, L("title_webdav_config_setting_unknown"), false); return; }
        SetBusy(true);
        try
        {
            string zip = HbBackup.BackupToTemp();
            if (zip == null) { CabKit.Toast(Host, L("toast_failure"), false); return; }
            try
            {
                // Upload and download use the same fixed remote name, so each WebDAV backup
                // replaces the previous one and restore fetches the last upload.
                bool ok = await HbWebDav.UploadAsync(cfg, zip, "backup_ng.zip");
                CabKit.Toast(Host, L(ok ? "toast_success" : "toast_failure"), ok);
            }
            finally { try { File.Delete(zip); } catch { } }
        }
        finally { SetBusy(false); }
    }

    async Task DoRestoreLocalAsync()
    {
        IStorageFile file;
        // Picker errors and cancellation return quietly, before the busy bar is shown.
        try
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L("title_configuration_restore"), AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("ZIP") { Patterns = new[] { "*.zip" } },
                    new FilePickerFileType("All") { Patterns = new[] { "*" } } }
            });
            if (picked.Count == 0) { return; }
            file = picked[0];
        }
        catch { return; }
        SetBusy(true);
        try
        {
            // The picked file is copied to a local temp path because RestoreFromZip takes a path;
            // the GUID in "N" format is 32 hex digits with no dashes.
            string tmp = Path.Combine(Path.GetTempPath(), "hb-pick-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                await using (var src = await file.OpenReadAsync())
                await using (var dst = File.Create(tmp)) { await src.CopyToAsync(dst); }
            }
            catch { CabKit.Toast(Host, L("toast_failure"), false); return; }
            try { await ApplyRestoreAsync(tmp); }
            finally { try { File.Delete(tmp); } catch { } }
        }
        finally { SetBusy(false); }
    }

    async Task DoRestoreWebdavAsync()
    {
        var cfg = HbWebDav.Load();
        if (cfg == null || cfg.BaseUrl.Length == 0)
        { CabKit.Toast(Host, L("title_webdav_config_setting_unknown"), false); return; }
        SetBusy(true);
        try
        {
            // The temp name is made unique by the current Unix time in milliseconds.
            string tmp = Path.Combine(Path.GetTempPath(),
                "download_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".zip");
            try
            {
                if (!await HbWebDav.DownloadAsync(cfg, "backup_ng.zip", tmp))
                { CabKit.Toast(Host, L("toast_failure"), false); return; }
                await ApplyRestoreAsync(tmp);
            }
            finally { try { File.Delete(tmp); } catch { } }
        }
        finally { SetBusy(false); }
    }

    async Task ApplyRestoreAsync(string tmp)
    {
        // On a failed restore, settings, the WebDAV row and the main window are left as they were.
        if (!HbBackup.RestoreFromZip(tmp))
        { CabKit.Toast(Host, L("toast_failure"), false); return; }
        // Settings are reloaded first, so the rebuilt WebDAV row and the main window refresh both
        // read the restored configuration.
        HbSettings.Reload();
        RefreshWebdav();
        await main.RefreshAfterRestoreAsync();
        CabKit.Toast(Host, L("toast_success"), true);
    }

    async Task DoCleanupAsync()
    {
        // Nothing runs and no bar shows unless the user confirms.
        if (!await SetKit.DeleteConfirmDlg(this, L("message_profile_storage_cleanup"), null)) { return; }
        SetBusy(true);
        try
        {
            int n = HbBackup.CleanupProfileStorage();
            // The count returned by the cleanup is formatted into the localized toast message.
            CabKit.Toast(Host, T.S("toast_profile_storage_cleanup", n), true);
        }
        finally { SetBusy(false); }
    }
}
