/*
 * The main window's state: the stored profiles split into one tab per subscription, the rows of
 * the current tab filtered by the search text, the selection, delay tests and the VPN session.
 * Commands on a row are raised as events for the window to handle.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Threading;
using TelriRel.Models;
using TelriRel.Services;

namespace TelriRel.ViewModels;

/// <summary>
/// Holds the main window's bindable state as lists rebuilt from the profile store. ReloadAll reads
/// the store and the saved subscriptions, rebuilds the tab lists, then calls RebuildRows, which
/// refills ServerRows from Store.Profiles for the selected tab. Most later changes edit
/// Store.Profiles, save, and call RebuildRows again. Delay results sit in a guid-keyed dictionary,
/// so rebuilt rows get them back. VPN state changes are posted to the UI thread as property
/// notifications, and row commands only forward the row to the window's events.
/// </summary>
public class MainViewModel : INotifyPropertyChanged
{
    internal ProfileStore Store { get; } = new();
    internal VpnService Vpn { get; } = new();

    public ObservableCollection<ServerRow> ServerRows { get; } = new();
    /// <summary>
    /// Servers returns the same collection as ServerRows under a second name.
    /// </summary>
    public ObservableCollection<ServerRow> Servers => ServerRows;
    /// <summary>Tab titles, one per subscription, in the saved subscription order.</summary>
    public ObservableCollection<string> Groups { get; } = new();
    /// <summary>
    /// groupIds runs parallel to Groups: index i in both means the same tab, and SelectedGroupIndex
    /// indexes both.
    /// </summary>
    readonly List<string> groupIds = new();
    public int SelectedGroupIndex { get; private set; }
    /// <summary>
    /// Before the first ReloadAll, groupIds is empty, so this yields HbSubs.DefaultId, and that is
    /// the first value ReloadAll keeps.
    /// </summary>
    public string SelectedSubId => SelectedGroupIndex < groupIds.Count ? groupIds[SelectedGroupIndex] : HbSubs.DefaultId;

    /// <summary>
    /// Holds the trimmed search text; an empty string disables filtering.
    /// </summary>
    string search = "";
    /// <summary>Delay results by profile guid; they outlive list rebuilds.</summary>
    readonly Dictionary<string, long> delays = new();

    public bool IsRunning => Vpn.State == VpnState.Connected;
    public string PillText => T.S(Vpn.State switch
    {
        VpnState.Connected => "connection_connected",
        VpnState.Starting => "connection_starting",
        _ => "connection_not_connected",
    });
    public string Elapsed { get; private set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<ServerRow>? ShareRequested;
    public event Action<ServerRow>? EditRequested;
    public event Action? NoProfiles;
    public event Action<string>? VpnError;
    public event Action<int, int>? Imported;
    /// <summary>Asks the user to confirm a removal; set by the window.</summary>
    public Func<string, string, Task<bool>>? Confirmer;

    public ICommand ShareProfileCommand { get; }
    public ICommand EditProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }

    public MainViewModel()
    {
        ShareProfileCommand = new RowCommand(r => ShareRequested?.Invoke(r));
        EditProfileCommand = new RowCommand(r => EditRequested?.Invoke(r));
        DeleteProfileCommand = new RowCommand(r => _ = DeleteAsync(r));
        // The error text is read at once in the handler, and VpnError is invoked on the thread
        // that raised StateChanged, not on the UI thread.
        Vpn.StateChanged += () =>
        {
            var error = Vpn.State == VpnState.Error ? Vpn.ErrorMessage : null;
            Dispatcher.UIThread.Post(() =>
            {
                // Leaving Connected blanks the timer text, so a stale duration is not shown after
                // disconnect.
                if (!IsRunning) Elapsed = "";
                Raise(nameof(IsRunning), nameof(PillText), nameof(Elapsed));
            });
            if (error != null) VpnError?.Invoke(error);
        };
        ReloadAll();
    }

    void Raise(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>Re-reads profiles and subscriptions from disk and rebuilds tabs and rows.</summary>
    public void ReloadAll()
    {
        Store.Load();
        // The current tab id must be read before groupIds is cleared, because SelectedSubId reads
        // groupIds.
        var keep = SelectedSubId;
        var subs = HbSubs.Load();
        groupIds.Clear();
        Groups.Clear();
        // A Default tab is put first only when no saved subscription already uses DefaultId, so
        // profiles without a subscription always have a tab.
        if (!subs.Any(s => s.Guid == HbSubs.DefaultId)) { groupIds.Add(HbSubs.DefaultId); Groups.Add("Default"); }
        foreach (var s in subs) { groupIds.Add(s.Guid); Groups.Add(s.Remarks); }
        // If the kept subscription no longer exists, IndexOf gives -1 and Math.Max selects the
        // first tab.
        SelectedGroupIndex = Math.Max(0, groupIds.IndexOf(keep));
        Raise(nameof(SelectedGroupIndex), nameof(SelectedSubId));
        RebuildRows();
    }

    /// <summary>
    /// A null or empty SubId counts as the default tab.
    /// </summary>
    static string Scope(Profile p) => string.IsNullOrEmpty(p.SubId) ? HbSubs.DefaultId : p.SubId;

    void RebuildRows()
    {
        ServerRows.Clear();
        foreach (var p in Store.Profiles.Where(p => Scope(p) == SelectedSubId))
        {
            // Matches a case-insensitive substring of the remarks. A profile with null remarks is
            // hidden whenever a search is active.
            if (search.Length > 0 && !(p.Remarks ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)) continue;
            // Rows are new objects on each rebuild, so selection and any stored delay are copied
            // back onto them here.
            var row = new ServerRow(p) { IsSelected = p.Guid == Store.SelectedGuid };
            if (delays.TryGetValue(p.Guid, out var ms)) row.Delay = ms;
            ServerRows.Add(row);
        }
    }

    public void SwitchGroup(int index)
    {
        if (index < 0 || index >= groupIds.Count) return;
        SelectedGroupIndex = index;
        Raise(nameof(SelectedGroupIndex), nameof(SelectedSubId));
        RebuildRows();
    }

    public void ApplySearch(string text)
    {
        search = text.Trim();
        RebuildRows();
    }

    public ServerRow? RowForGuid(string? guid) => guid == null ? null : ServerRows.FirstOrDefault(r => r.Guid == guid);

    /// <summary>
    /// Saves the selection at once and updates the existing rows in place, without a rebuild.
    /// </summary>
    public void Select(string guid)
    {
        Store.SelectedGuid = guid;
        Store.Save();
        foreach (var r in ServerRows) r.IsSelected = r.Guid == guid;
    }

    /// <summary>Adds every link in the text to the current tab's subscription.</summary>
    public void ImportText(string text)
    {
        var (profiles, failed) = LinkParser.ParseImportText(text);
        // The default tab stores null as SubId, which Scope maps back to DefaultId.
        var sub = SelectedSubId == HbSubs.DefaultId ? null : SelectedSubId;
        foreach (var p in profiles)
        {
            p.SubId = sub;
            p.AddedTime = HbSubs.Now();
            Store.Profiles.Add(p);
        }
        // The first imported profile becomes selected only when nothing was selected before.
        if (Store.SelectedGuid == null && profiles.Count > 0) Store.SelectedGuid = profiles[0].Guid;
        Store.Save();
        RebuildRows();
        // Reports the count of added profiles and the count of failed links.
        Imported?.Invoke(profiles.Count, failed);
    }

    /// <summary>Replaces the subscription's profiles with those in the text; returns how many were added.</summary>
    public int ImportToSub(string text, string subId)
    {
        // An unknown subId gives an empty filter.
        var filter = HbSubs.Load().FirstOrDefault(s => s.Guid == subId)?.Filter ?? "";
        int n = HbSubs.ParseBatch(text, subId, filter, Store);
        Store.Save();
        // ReloadAll rather than RebuildRows re-reads the saved store and also refreshes the tab
        // titles.
        ReloadAll();
        return n;
    }

    /// <summary>The share links of the current tab, one per line.</summary>
    public string ExportLinks() => string.Join("\n", Store.Profiles
        .Where(p => Scope(p) == SelectedSubId && !string.IsNullOrEmpty(p.Link)).Select(p => p.Link));

    public async Task ToggleAsync()
    {
        // Error counts as running here, so the toggle stops a failed session instead of starting a
        // new one.
        if (Vpn.State is VpnState.Connected or VpnState.Starting or VpnState.Error) { await Vpn.StopAsync(); return; }
        // Falls back to the first profile of any tab, not only the current tab, when the selected
        // guid matches nothing.
        var p = Store.Profiles.FirstOrDefault(x => x.Guid == Store.SelectedGuid) ?? Store.Profiles.FirstOrDefault();
        if (p == null) { NoProfiles?.Invoke(); return; }
        // Saves the fallback choice so the row marks and the store agree.
        if (Store.SelectedGuid != p.Guid) Select(p.Guid);
        await Vpn.StartAsync(p);
    }

    public async Task RestartAsync()
    {
        await Vpn.StopAsync();
        // This starts a profile only if StopAsync leaves a state other than Connected, Starting or
        // Error; otherwise the toggle would stop again.
        await ToggleAsync();
    }

    public void Tick(TimeSpan elapsed)
    {
        // Under an hour, 4 min 7 s gives "04:07". From an hour on, 1 h 5 min 3 s gives "1:05:03".
        Elapsed = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
        Raise(nameof(Elapsed));
    }

    async Task<long> TestAsync(Profile p)
    {
        // -1 marks failure. A port that is not an integer or an empty server also gives -1,
        // without connecting.
        long ms = -1;
        if (int.TryParse(p.ServerPort, out var port) && !string.IsNullOrEmpty(p.Server))
            try { ms = await TcpPing.MeasureAsync(p.Server, port); } catch { }
        // The dictionary is written before the row, so a later rebuild shows the result even if
        // the row is gone now.
        delays[p.Guid] = ms;
        // If the search or a tab switch has removed the row, only the dictionary keeps the result.
        Dispatcher.UIThread.Post(() => { if (RowForGuid(p.Guid) is { } r) r.Delay = ms; });
        return ms;
    }

    /// <summary>Tests every profile of the current tab at once.</summary>
    public Task TestAllAsync() =>
        Task.WhenAll(Store.Profiles.Where(p => Scope(p) == SelectedSubId).ToList().Select(TestAsync));

    public Task<long> TestSelectedAsync()
    {
        // With no selected profile, the result is -1 and no test runs.
        var p = Store.Profiles.FirstOrDefault(x => x.Guid == Store.SelectedGuid);
        return p == null ? Task.FromResult(-1L) : TestAsync(p);
    }

    /// <summary>Orders the current tab by delay, untested and failed ones last.</summary>
    public void SortByTest()
    {
        // Failed (-1) and untested profiles both map to long.MaxValue. Because OrderBy is stable,
        // delays 120, -1, none and 40 sort to 40 and 120, then -1 and the untested one in their
        // old order.
        long Key(Profile p) => delays.TryGetValue(p.Guid, out var ms) && ms >= 0 ? ms : long.MaxValue;
        var tab = Store.Profiles.Where(p => Scope(p) == SelectedSubId).OrderBy(Key).ToList();
        var rest = Store.Profiles.Where(p => Scope(p) != SelectedSubId).ToList();
        Store.Profiles.Clear();
        // Other tabs' profiles keep their relative order but go first, and the sorted tab is
        // appended after them.
        Store.Profiles.AddRange(rest.Concat(tab));
        Store.Save();
        RebuildRows();
    }

    /// <summary>Removes the profiles of the given subscriptions whose last test failed.</summary>
    public void RemoveTestFailed(List<string> subIds)
    {
        // Profiles never tested are kept; only a stored negative delay removes a profile.
        Remove(p => subIds.Contains(Scope(p)) && delays.TryGetValue(p.Guid, out var ms) && ms < 0);
    }

    int Remove(Func<Profile, bool> which)
    {
        // ToList runs the predicate once per profile, in list order, before anything is removed.
        // The stateful duplicate predicate depends on that.
        var gone = Store.Profiles.Where(which).ToList();
        foreach (var p in gone)
        {
            Store.Profiles.Remove(p);
            Store.RemoveRaw(p.Guid);
            // Removing the selected profile clears the selection, and ToggleAsync then falls back
            // to the first profile.
            if (Store.SelectedGuid == p.Guid) Store.SelectedGuid = null;
        }
        Store.Save();
        RebuildRows();
        return gone.Count;
    }

    /// <summary>
    /// The removal proceeds unasked unless the pref_confirm_remove setting is true and a Confirmer
    /// is set.
    /// </summary>
    async Task<bool> ConfirmAsync(string message, string item) =>
        !HbSettings.GetBool("pref_confirm_remove", false) || Confirmer == null || await Confirmer(message, item);

    async Task DeleteAsync(ServerRow row)
    {
        if (await ConfirmAsync(T.S("del_config_comfirm"), row.Remarks)) Remove(p => p.Guid == row.Guid);
    }

    public async Task DeleteAllAsync()
    {
        // The tab title is shown as the item, or an empty string if the index has no title.
        if (await ConfirmAsync(T.S("del_config_comfirm"), Groups.ElementAtOrDefault(SelectedGroupIndex) ?? ""))
            Remove(p => Scope(p) == SelectedSubId);
    }

    /// <summary>Keeps the first of profiles in the tab that differ only in guid, remarks and time.</summary>
    public async Task DeleteDuplicatesAsync()
    {
        if (!await ConfirmAsync(T.S("del_config_comfirm"), "")) return;
        var seen = new HashSet<string>();
        Remove(p =>
        {
            if (Scope(p) != SelectedSubId) return false;
            var c = p.Clone();
            // Link is blanked as well. Two profiles whose copies serialize to the same JSON count
            // as duplicates, and the first one in list order is kept.
            c.Guid = ""; c.Remarks = null; c.AddedTime = 0; c.Link = null;
            return !seen.Add(System.Text.Json.JsonSerializer.Serialize(c));
        });
    }

    /// <summary>Removes the tab's profiles whose last test failed; returns how many.</summary>
    public async Task<int> DeleteInvalidAsync()
    {
        if (!await ConfirmAsync(T.S("del_invalid_config_comfirm"), "")) return 0;
        return Remove(p => Scope(p) == SelectedSubId && delays.TryGetValue(p.Guid, out var ms) && ms < 0);
    }

    /// <summary>
    /// CanExecuteChanged is never raised, so CanExecute depends only on the parameter type. Execute
    /// ignores any parameter that is not a ServerRow.
    /// </summary>
    sealed class RowCommand(Action<ServerRow> run) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => parameter is ServerRow;
        public void Execute(object? parameter) { if (parameter is ServerRow r) run(r); }
    }
}
