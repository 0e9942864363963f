/*
 * Builds a page that lists geo-data assets for the selected update source and lets the user
 * refresh them, add them from a local file, a URL or a QR image, edit them and delete them. Reload
 * is the hub: it reads the stored source, rebuilds the snapshot list through HbAssets, matches
 * each entry to a file in HbAssets.Dir by its Remarks, and redraws every row. Each action changes
 * the stored list or the files and then calls Reload, directly or when the editor dialog closes,
 * so the page always redraws from stored state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TelriRel.Services;
using TelriRel.Views.Cabinet;

namespace TelriRel.Views.Settings;

/// <summary>v2rayNG AssetActivity as a page: geo data files with refresh from
/// the selected update source, plus add-local-file, add-by-URL, add-by-QR and remove.</summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class AssetWindow : HbPage
{
    /// <summary>
    /// Brushes are static so every row shares the same instances instead of allocating per rebuild.
    /// </summary>
    private static readonly IBrush FG = new SolidColorBrush(Color.FromUInt32(0xFFF2F5FA));
    private static readonly IBrush DIM = new SolidColorBrush(Color.FromUInt32(0xFFB9C2D0));
    private static readonly IBrush DIV = new SolidColorBrush(Color.FromUInt32(0x1FF2F5FA));

    /// <summary>
    /// Cleared and refilled by every Reload. It is the ScrollViewer's content.
    /// </summary>
    private readonly StackPanel body = new();
    private readonly ProgressBar busy;
    /// <summary>
    /// Entries built for the current source by the last Reload. DoDownloadAsync passes this list to
    /// the download.
    /// </summary>
    private List<HbAssetEntry> snapshot = new();

    private static string L(string k) => T.S(k);

    public AssetWindow()
    {
        Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11));

        var more = SetKit.IconButton("add", () => { }, L("acc_add_asset"), null);
        var menu = new MenuFlyout();
        var mFile = new MenuItem { Header = L("menu_item_add_file") };
        mFile.Click += (_, _) => _ = DoAddFileAsync();
        var mUrl = new MenuItem { Header = L("menu_item_add_url") };
        mUrl.Click += (_, _) => OpenEditor(null);
        var mScan = new MenuItem { Header = L("menu_item_scan_qrcode") };
        mScan.Click += (_, _) => _ = DoAddQrAsync();
        menu.Items.Add(mFile);
        menu.Items.Add(mUrl);
        menu.Items.Add(mScan);
        more.Flyout = menu;

        // Seeding runs before the first Reload so the initial list is built after it.
        HbAssets.EnsureSeeded();
        Reload();

        busy = new ProgressBar { IsIndeterminate = true, IsVisible = false,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFFF5040)),
            Height = 4, MinHeight = 4 };
        var panel = new DockPanel { LastChildFill = true };
        var top = SetKit.TopBar(L("title_user_asset_setting"), GoBack, more,
            SetKit.IconButton("cloud_download", () => _ = DoDownloadAsync(), L("acc_download_file"), null));
        panel.Children.Add(top);
        panel.Children.Add(busy);
        panel.Children.Add(new ScrollViewer { Content = body });
        DockPanel.SetDock(top, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(busy, Avalonia.Controls.Dock.Top);
        Content = panel;
    }

    /// <summary>
    /// Posts to the UI thread so it can be called from an async continuation without touching the
    /// control off-thread.
    /// </summary>
    private void SetBusy(bool v)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => busy.IsVisible = v);

    /// <summary>
    /// A stored source that is no longer in GeoFilesSources falls back to the first one, so the
    /// picker never shows an unknown value.
    /// </summary>
    private void Reload()
    {
        var source = HbSettings.GetString("pref_geo_files_sources",
            HbAssets.GeoFilesSources[0]);
        if (!HbAssets.GeoFilesSources.Contains(source)) source = HbAssets.GeoFilesSources[0];
        snapshot = HbAssets.BuildList(source);
        var files = new Dictionary<string, FileInfo>();
        // Any directory error leaves the map empty, so every row then shows the not-found text
        // instead of failing the page.
        try { foreach (var fi in new DirectoryInfo(HbAssets.Dir).GetFiles()) files[fi.Name] = fi; }
        catch { }
        body.Children.Clear();
        body.Children.Add(SetKit.ListRow(this, L("asset_geo_files_sources"),
            HbAssets.GeoFilesSources, HbAssets.GeoFilesSources, source,
            v => { HbSettings.SetString("pref_geo_files_sources", v); Reload(); }, true));
        body.Children.Add(new TextBlock { Text = L("title_user_asset_setting"), FontSize = 16, Foreground = FG,
            Margin = new Avalonia.Thickness(16) });
        foreach (var e in snapshot)
        {
            // Entries are matched to files by Remarks used as the file name. A miss leaves fi
            // null.
            files.TryGetValue(e.Remarks, out var fi);
            body.Children.Add(RowFor(e, fi));
            body.Children.Add(new Border { Height = 1, Background = DIV });
        }
    }

    /// <summary>
    /// Builds one row. Remarks and size/date form the filling text, and the action buttons dock to
    /// the right.
    /// </summary>
    private Control RowFor(HbAssetEntry e, FileInfo? fi)
    {
        var meta = fi == null ? L("msg_file_not_found")
            : FmtSize(fi.Length) + "  •  " + fi.LastWriteTime.ToString("g");
        var text = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(8) };
        text.Children.Add(new TextBlock { Text = e.Remarks, FontSize = 16, Foreground = FG,
            MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = meta, FontSize = 12, Foreground = DIM,
            MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        var row = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(8),
            VerticalAlignment = VerticalAlignment.Center };
        // Added first, so the delete button sits at the far right and edit, when present, sits
        // just left of it.
        var del = SetKit.IconButton("delete", () => _ = DoDeleteAsync(e), L("acc_delete"), null);
        DockPanel.SetDock(del, Avalonia.Controls.Dock.Right);
        row.Children.Add(del);
        // Edit is offered only when the entry is not locked and is not a file-scheme entry made by
        // DoAddFileAsync.
        if (e.Locked != true && e.Url != "file")
        {
            var edit = SetKit.IconButton("edit", () => OpenEditor(e.Guid), L("acc_edit"), null);
            DockPanel.SetDock(edit, Avalonia.Controls.Dock.Right);
            row.Children.Add(edit);
        }
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB. For example, 1536 gives 1.5
    /// KB, and 5000000 gives 4882.8 and then 4.77 MB.
    /// </summary>
    private static string FmtSize(long n)
    {
        if (n < 1024) return n + " B";
        double d = n; string[] u = { "KB", "MB", "GB", "TB" }; int i = -1;
        do { d /= 1024; i++; } while (d >= 1024 && i < u.Length - 1);
        return d.ToString("0.##") + " " + u[i];
    }

    /// <summary>
    /// A null guid opens the editor for a new entry, and qrUrl prefills its URL. The page reloads
    /// on close whatever the dialog did.
    /// </summary>
    private void OpenEditor(string? guid, string? qrUrl = null)
    {
        var w = new AssetUrlWindow(guid, qrUrl);
        w.Closed += (_, _) => Reload();
        w.ShowDialog(Host);
    }

    /// <summary>Fill the URL field from a QR image; the picked image file is
    /// decoded directly.</summary>
    private async System.Threading.Tasks.Task DoAddQrAsync()
    {
        IStorageFile pick;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L("menu_item_scan_qrcode"), AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(T.Lang == "ru" ? "Изображения" : "Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp" } },
                    new FilePickerFileType(T.Lang == "ru" ? "Все файлы" : "All files") { Patterns = new[] { "*" } }
                }
            });
            // A cancelled picker, or one that throws, ends quietly with no toast.
            if (files.Count == 0) return;
            pick = files[0];
        }
        catch { return; }
        string text;
        try
        {
            await using var src = await pick.OpenReadAsync();
            // Copies the whole image into memory because the decoder takes a byte array.
            using var ms = new MemoryStream();
            await src.CopyToAsync(ms);
            var decoded = HbQrDecode.DecodeBytes(ms.ToArray());
            if (decoded.Count == 0) { CabKit.Toast(Host, T.Lang == "ru" ? "QR-код не найден." : "No QR code found.", false); return; }
            // Only the first decoded text is used when several codes are found. Read or decode
            // errors return silently.
            text = decoded[0];
        }
        catch { return; }
        OpenEditor(null, text);
    }

    /// <summary>File picked from disk via the desktop file dialog - name
    /// validation, dedupe and a pre-seeded file-scheme entry.</summary>
    private async System.Threading.Tasks.Task DoAddFileAsync()
    {
        IStorageFile pick;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L("menu_item_add_file"), AllowMultiple = false
            });
            if (files.Count == 0) return;
            pick = files[0];
        }
        catch { return; }
        var name = pick.Name;
        // The guid is new, so the duplicate test that follows matches on name alone against every
        // stored entry.
        var guid = Guid.NewGuid().ToString();
        var existing = HbAssets.Load();
        if (existing.Any(x => x.Remarks == name && x.Guid != guid))
        { CabKit.Toast(Host, L("msg_remark_is_duplicate"), false); return; }
        var entry = new HbAssetEntry
        { Guid = guid, Remarks = name, Url = "file",
          AddedTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        // The entry is saved before the copy, and the catch block removes it again by guid if
        // copying fails.
        existing.Add(entry);
        HbAssets.Save(existing);
        try
        {
            Directory.CreateDirectory(HbAssets.Dir);
            await using var src = await pick.OpenReadAsync();
            // File.Create overwrites a same-named file already in the directory.
            await using var dst = File.Create(Path.Combine(HbAssets.Dir, name));
            await src.CopyToAsync(dst);
            CabKit.Toast(Host, L("toast_success"), true);
            Reload();
        }
        catch
        {
            var list = HbAssets.Load();
            list.RemoveAll(x => x.Guid == guid);
            HbAssets.Save(list);
            CabKit.Toast(Host, L("toast_asset_copy_failed"), false);
        }
    }

    private async System.Threading.Tasks.Task DoDownloadAsync()
    {
        // Reload first so the snapshot matches the current source before the download starts.
        Reload();
        SetBusy(true);
        CabKit.Toast(Host, L("msg_downloading_content"), false);
        try
        {
            // Downloads every entry in the snapshot. The result's Success count selects the count
            // toast or the failure toast.
            var r = await HbAssets.DownloadAllAsync(snapshot, 10809,
                HbSettings.GetSocksUsername(), HbSettings.GetSocksPassword());
            if (r.Success > 0)
                CabKit.Toast(Host, T.P("title_update_asset_count", r.Success), false);
            else
                CabKit.Toast(Host, L("toast_failure"), false);
            Reload();
        }
        finally { SetBusy(false); }
    }

    private async System.Threading.Tasks.Task DoDeleteAsync(HbAssetEntry e)
    {
        // Nothing happens unless the user confirms.
        if (!await SetKit.DeleteConfirmDlg(this, L("confirm_delete_asset_file"), e.Remarks)) return;
        try
        {
            var p = Path.Combine(HbAssets.Dir, e.Remarks);
            // File deletion errors are ignored, and the list entry is removed regardless.
            if (File.Exists(p)) File.Delete(p);
        }
        catch { }
        var list = HbAssets.Load();
        list.RemoveAll(x => x.Guid == e.Guid);
        HbAssets.Save(list);
        // Seeding runs again after removal, before the page redraws.
        HbAssets.EnsureSeeded();
        Reload();
    }
}
