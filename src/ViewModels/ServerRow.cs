/*
 * One line of the server list: display texts derived from a stored profile plus the selection
 * flag and the last delay-test result, which notify the bound row when they change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using TelriRel.Models;
using TelriRel.Services;

namespace TelriRel.ViewModels;

/// <summary>
/// Builds fixed display texts from a Profile once, in the constructor; only IsSelected and Delay
/// change afterwards. Set stores a value and raises PropertyChanged only when the value differs.
/// The Delay setter also raises the latency texts that derive from it. ServerRow adds nothing to
/// ProfileRow beyond its constructor.
/// </summary>
public class ProfileRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Set<TV>(ref TV field, TV value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<TV>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Guid { get; }
    public string Remarks { get; }
    public bool HasFlag { get; }
    public string FlagCode { get; } = "";
    public string RemarksRest { get; } = "";
    /// <summary>
    /// Computed on each read, not stored.
    /// </summary>
    public Bitmap? FlagImage => HasFlag ? HbFlagAssets.For(FlagCode) : null;
    public string TypeDescription { get; }
    /// <summary>The masked "host : port" text.</summary>
    public string Statistics { get; }
    public string ServerDisplay => HasFlag ? RemarksRest : Remarks;
    public string LeadText => Statistics.Length > 0 ? TypeDescription + " · " + Statistics : TypeDescription;
    public string LockGlyph { get; }

    internal ProfileRow(Profile p)
    {
        Guid = p.Guid;
        Remarks = p.Remarks ?? "";
        // FlagCode stays "" unless the split succeeds, while RemarksRest takes whatever
        // TrySplitFlag outputs in either case.
        HasFlag = HbServerUtil.TrySplitFlag(Remarks, out var code, out var rest);
        RemarksRest = rest;
        if (HasFlag) FlagCode = code;
        // The network suffix applies only to these three types, so VLESS with network "ws" gives
        // "VLESS ws".
        var net = p.ConfigType is "VMESS" or "VLESS" or "TROJAN" && !string.IsNullOrEmpty(p.Network) ? " " + p.Network : "";
        TypeDescription = p.ConfigType + net;
        // Types that IsComplexType reports get empty Statistics, so LeadText shows the type alone.
        Statistics = HbServerUtil.IsComplexType(p.ConfigType) ? "" : HbServerUtil.GenerateDescription(p);
        // A null Security gives an empty glyph.
        LockGlyph = (p.Security ?? "").ToUpperInvariant();
    }

    bool isSelected;
    public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }

    long? delay;
    /// <summary>Last measured delay in ms; -1 when the test failed, null before any test.</summary>
    public long? Delay
    {
        get => delay;
        set
        {
            Set(ref delay, value);
            // The derived names are raised on every assignment, even when Set returned early for
            // an unchanged value.
            foreach (var n in new[] { nameof(LatencyText), nameof(IsLatencyOk), nameof(ErrorText), nameof(TestText) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
    public bool IsLatencyOk => delay is >= 0;
    /// <summary>
    /// 85 gives "85 ms", any negative value gives "-1 ms", and null gives "".
    /// </summary>
    public string LatencyText => delay is null ? "" : delay >= 0 ? delay + " ms" : "-1 ms";
    public string ErrorText => delay is < 0 ? T.S("toast_failure") : "";
    public string TestText => LatencyText;
}

public class ServerRow : ProfileRow
{
    internal ServerRow(Profile p) : base(p) { }
}
