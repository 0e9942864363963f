/*
 * Edits one downloadable asset source through a remarks field and a URL field. A non-null editGuid
 * gives edit mode with delete and save, prefilled from the stored entry when one matches;
 * otherwise the form adds, optionally prefilled with qrUrl and remarks guessed from its file name.
 * Save validates both fields, rejects duplicate remarks, writes the whole list back through
 * HbAssets and closes; delete asks for confirmation first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Media;
using TelriRel.Services;
using TelriRel.Views.Cabinet;

#nullable enable

namespace TelriRel.Views.Settings;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class AssetUrlWindow : HbChromeWindow
{
    private readonly TextBox remarksBox, urlBox;
    private readonly string editGuid;  // "" = add mode
    /// <summary>
    /// Remarks at open time; the delete confirmation shows this even after the field is edited.
    /// </summary>
    private readonly string initialRemarks;
    /// <summary>
    /// Border brushes for an invalid and a valid field.
    /// </summary>
    private static readonly IBrush ERR = new SolidColorBrush(Color.FromUInt32(0xFFFFB4AB));
    private static readonly IBrush OKB = new SolidColorBrush(Color.FromUInt32(0x73FF2E3F));
    private static string L(string k) => T.S(k);

    public AssetUrlWindow(string? editGuid, string? qrUrl)
    {
        this.editGuid = editGuid ?? "";
        Width = 440; Height = 720; MinWidth = 380; MinHeight = 560;
        Title = L("title_user_asset_add_url");
        Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11));
        // edit mode: prefilled from the stored entry; add mode with a URL: remarks take the URL's file name
        var e = editGuid != null ? HbAssets.Load().FirstOrDefault(x => x.Guid == editGuid) : null;
        // A stored entry wins; else the URL's file name; else empty.
        var remarks = e != null ? e.Remarks : (!string.IsNullOrEmpty(qrUrl) ? GuessName(qrUrl!) : "");
        initialRemarks = remarks;
        var content = new StackPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        content.Children.Add(SetKit.FormField(L("sub_setting_remarks"), remarks, out remarksBox));
        content.Children.Add(SetKit.FormField(L("title_url"), e != null ? e.Url : qrUrl ?? "", out urlBox));
        var root = new DockPanel { LastChildFill = true };
        // Edit mode gets delete and save; add mode gets save only.
        var bar = this.editGuid.Length > 0
            ? SetKit.TopBar(L("title_user_asset_add_url"), Close,
                SetKit.IconButton("delete", () => DoDeleteAsync(), L("acc_delete")),
                SetKit.IconButton("fab_check", DoSave, L("acc_save")))
            : SetKit.TopBar(L("title_user_asset_add_url"), Close, SetKit.IconButton("fab_check", DoSave, L("acc_save")));
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = content });
        DockPanel.SetDock(bar, Dock.Top);
        Content = root;
    }

    private static string GuessName(string url)
    {
        // A path ending in /files/geo.dat gives geo.dat; a path ending in a slash, or a string Uri
        // rejects, returns the whole input.
        try { var n = Path.GetFileName(new Uri(url).AbsolutePath); return n.Length > 0 ? n : url; }
        catch { return url; }
    }

    private void DoSave()
    {
        var remarks = remarksBox.Text ?? "";
        var url = urlBox.Text ?? "";
        // Whitespace-only input is rejected, but accepted values are stored untrimmed.
        var remarksEmpty = remarks.Trim().Length == 0;
        var urlEmpty = url.Trim().Length == 0;
        // Both borders are reset on each try so a corrected field loses its error mark.
        remarksBox.BorderBrush = remarksEmpty ? ERR : OKB;
        urlBox.BorderBrush = urlEmpty ? ERR : OKB;
        if (remarksEmpty || urlEmpty) return;
        var list = HbAssets.Load();
        // Remarks must be unique, compared exactly, among entries other than the one being edited.
        if (list.Any(x => x.Remarks == remarks && x.Guid != editGuid)) { CabKit.Toast(this, L("msg_remark_is_duplicate"), false); return; }
        var e = list.FirstOrDefault(x => x.Guid == editGuid);
        if (e != null)
        {
            // remark rename = delete old file first (refresh-by-url downloads fresh)
            try { var old = Path.Combine(HbAssets.Dir, e.Remarks); if (e.Remarks != remarks && File.Exists(old)) File.Delete(old); }
            catch (Exception ex) { HbLog.Add("assets", "delete old file failed: " + ex.Message.Split('\n')[0]); }
            // Changes the entry inside list itself, so the Save below persists it.
            e.Remarks = remarks; e.Url = url;
        }
        else list.Add(new HbAssetEntry { Guid = Guid.NewGuid().ToString(), Remarks = remarks, Url = url, AddedTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        HbAssets.Save(list);
        CabKit.Toast(this, L("toast_success"), true);
        Close();
    }

    private async Task DoDeleteAsync()
    {
        // A declined confirmation leaves the stored list untouched.
        if (!await SetKit.DeleteConfirmDlg(this, L("confirm_delete_asset_source"), initialRemarks)) return;
        var list = HbAssets.Load();
        // Every entry with this Guid is removed; the list is saved even if none matched.
        list.RemoveAll(x => x.Guid == editGuid);
        HbAssets.Save(list);
        Close();
    }
}
