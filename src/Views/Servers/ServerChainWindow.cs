/*
 * Edits a proxy chain profile, which consists of its own remarks plus an ordered list of member
 * remarks, each typed in or picked from suggestions taken from the store's profile remarks.
 * members is the only state for the rows. Every row action changes it and calls RenderForm, which
 * rebuilds the whole form, so the indexes captured by row handlers stay matched to list positions.
 * Saving requires non-empty remarks, no blank rows, at least two members and members that each
 * name an existing profile that is not a complex type. It then writes a clone of the initial
 * config and closes.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using TelriRel.Models;
using TelriRel.Services;
using TelriRel.Views.Cabinet;
using TelriRel.Views.Settings;
namespace TelriRel.Views.Servers;

/// <summary>Редактор цепочки узлов (PROXYCHAIN): сетевые поля и поля
/// безопасности не показываются. Форма: Remarks + список AutoCompleteBox по remarks профилей +
/// «↑»/«↓»/«✕» у каждой строки и «+» для новой строки (порт ServerCustomConfigChainActivity.kt).</summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class ServerChainWindow : ServerEditorBase
{
    /// <summary>
    /// Holds the raw row text in chain order, including blank rows that are not yet filled.
    /// </summary>
    private readonly List<string> members = new();
    /// <summary>
    /// Suggestion list taken once at construction and shared by every row.
    /// </summary>
    private readonly string[] allRemarks;
    private string remarks = "";
    private bool remarksErr;
    /// <summary>
    /// Stays false until the constructor has filled members, and RenderForm returns early until
    /// then.
    /// </summary>
    private bool ready;

    public ServerChainWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
    {
        // remarks профилей для подсказок AutoCompleteBox.
        allRemarks = store.GetProfileRemarks(new HashSet<string> { "CUSTOM", "POLICYGROUP", "PROXYCHAIN" }).ToArray();
        // An empty editGuid means a new chain, so there is no head and the form starts blank.
        Profile? head = editGuid.Length > 0 ? store.Profiles.FirstOrDefault(p => p.Guid == editGuid) : null;
        remarks = head?.Remarks ?? "";
        // Example: "A, B,,C" becomes A, B, C, so whitespace and empty entries are dropped.
        var existing = (head?.ProxyChainProfiles ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // With no stored members the form starts with two blank rows, the minimum count that
        // DoSaveAsync accepts.
        if (existing.Count == 0) existing.AddRange(new[] { "", "" });
        members.AddRange(existing);
        ready = true;
        RenderForm();
    }

    protected override string TypeName => "PROXYCHAIN";
    // цепочка: без секций сети и безопасности
    protected override bool ShowNetwork => false;
    protected override bool ShowSecurity => false;
    protected override void ProtocolFields() { } // type-specific полей нет

    protected override void RenderForm()
    {
        if (!ready) return;
        form.Children.Clear();
        form.Children.Add(Field(L("server_lab_remarks"), remarks, v => remarks = v, remarksErr));
        form.Children.Add(new TextBlock { Text = L("server_proxy_chain_members"), FontSize = 15, Foreground = SetKit.OnSurface, Margin = new Thickness(32, 8, 16, 8) });
        for (int i = 0; i < members.Count; i++) form.Children.Add(MemberRow(i));
        var add = new Button { Content = "+", FontSize = 18, Margin = new Thickness(16, 8, 16, 4), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 64,
            Background = Brushes.Transparent, Foreground = SetKit.OnSurface, BorderBrush = SetKit.InputBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
        add.Click += (_, _) => { members.Add(""); RenderForm(); };
        form.Children.Add(add);
        form.Children.Add(new Border { Height = 36 });
    }

    private Control MemberRow(int index)
    {
        var grid = new Grid { Margin = new Thickness(16, 4, 16, 4),
            ColumnDefinitions = new ColumnDefinitions("26,*,Auto,Auto,Auto") };
        var num = new TextBlock { Text = (index + 1).ToString(), Foreground = SetKit.OnSurfaceVariant,
            VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(num, 0); grid.Children.Add(num);
        var ac = new AutoCompleteBox { ItemsSource = allRemarks, Text = members[index], Watermark = L("server_proxy_chain_member_unselected"), MinimumPrefixLength = 0,
            Background = Brushes.Transparent, Foreground = SetKit.OnSurface, BorderBrush = SetKit.InputBorder,
            Margin = new Thickness(4, 0, 4, 0) };
        // Writes back by the captured index, which stays correct because any reorder or removal
        // rebuilds every row.
        ac.TextChanged += (_, _) => members[index] = ac.Text ?? "";
        Grid.SetColumn(ac, 1); grid.Children.Add(ac);
        // The up button is disabled on the first row and the down button on the last one, and Move
        // also rejects out-of-range targets.
        var up = RowBtn("↑", () => Move(index, -1), index > 0);
        Grid.SetColumn(up, 2); grid.Children.Add(up);
        var down = RowBtn("↓", () => Move(index, 1), index < members.Count - 1);
        Grid.SetColumn(down, 3); grid.Children.Add(down);
        var del = RowBtn("✕", () => _ = RemoveMemberAsync(index), true);
        Grid.SetColumn(del, 4); grid.Children.Add(del);
        return grid;
    }

    private static Button RowBtn(string text, Action onClick, bool enabled)
    {
        var b = new Button { Content = text, MinWidth = 36, IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent, Foreground = SetKit.OnSurface, BorderBrush = SetKit.InputBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Перестановка строк (порт onMove) и перерисовка формы.</summary>
    private void Move(int index, int dir)
    {
        // Example: index 2 with dir -1 swaps the rows at positions 2 and 1.
        int other = index + dir;
        if (other < 0 || other >= members.Count) return;
        (members[index], members[other]) = (members[other], members[index]);
        RenderForm();
    }

    /// <summary>Пустая строка удаляется сразу; непустая — после подтверждения в диалоге.</summary>
    private async Task RemoveMemberAsync(int index)
    {
        // A whitespace-only row is removed without a dialog.
        if (members[index].Trim().Length == 0) { members.RemoveAt(index); RenderForm(); return; }
        if (!await SetKit.DeleteConfirmDlg(DlgOwner, L("confirm_delete_proxy_chain_member"), members[index].Trim()))
            return;
        // Re-checks the index after the awaited dialog in case members has shrunk in the meantime.
        if (index < members.Count) members.RemoveAt(index);
        RenderForm();
    }

    protected override async Task DoSaveAsync()
    {
        // Empty remarks set the error flag and re-render to show it, and the next save with
        // remarks filled in clears the flag.
        remarksErr = remarks.Trim().Length == 0;
        if (remarksErr) { RenderForm(); return; }
        var valid = members.Select(m => m.Trim()).Where(m => m.Length > 0).ToList();
        // A single blank row blocks saving, even if enough other members are filled.
        if (valid.Count != members.Count)
        {
            await SetKit.InfoDlg(DlgOwner, "", L("server_proxy_chain_members_unselected"), 440); return;
        }
        if (valid.Count < 2)
        {
            await SetKit.InfoDlg(DlgOwner, "", L("server_proxy_chain_members_insufficient"), 440); return;
        }
        // участник должен существовать и не быть составным типом (цепочкой/группой).
        var invalid = valid.Where(m => { var p = store.GetServerViaRemarks(m); return p == null || HbServerUtil.IsComplexType(p.ConfigType); }).ToList();
        if (invalid.Count > 0)
        {
            await SetKit.InfoDlg(DlgOwner, "", string.Format(L("server_proxy_chain_members_invalid"), string.Join(", ", invalid)), 440); return;
        }
        // Cloning keeps every other field of the initial entry.
        Profile entry = initialConfig.Clone(); // копия исходной записи
        entry.ConfigType = "PROXYCHAIN";
        entry.Remarks = remarks.Trim();
        // Example: members A, B, C give ProxyChainProfiles "A,B,C" and Description "A -> B -> C".
        entry.ProxyChainProfiles = string.Join(",", valid);
        entry.Description = string.Join(" -> ", valid);
        // новая запись — в текущей подписке.
        if ((entry.SubId ?? "").Length == 0 && (subscriptionId ?? "").Length > 0) entry.SubId = subscriptionId;
        // The guid returned by the store is exposed as SavedGuid, and RestartService repeats
        // whether the service was running when the editor opened.
        SavedGuid = store.SaveServer(editGuid, entry);
        RestartService = isRunning;
        RequestClose();
    }
}
