/*
 * The per-app proxy page: a switch that turns the feature on, a switch for bypass mode (listed
 * apps go direct instead of being the only ones proxied) and the list of process names, one per
 * line. All three live in the pref_per_app_* settings that XrayConfigBuilder reads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TelriRel.Services;

namespace TelriRel.Views.Settings;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class PerAppProxyWindow : HbPage
{
    static string L(string k) => T.S(k);

    public PerAppProxyWindow()
    {
        Background = SetKit.Surface;
        var list = new TextBox
        {
            Text = HbSettings.GetString(HbSettings.PerAppList, "").Replace(",", "\n"),
            AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MinHeight = 240,
            Margin = new Thickness(16, 8), Foreground = SetKit.OnSurface, BorderBrush = SetKit.InputBorder,
            Watermark = "chrome.exe",
        };
        list.TextChanged += (_, _) => HbSettings.SetString(HbSettings.PerAppList,
            string.Join(",", (list.Text ?? "").Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)));
        var rows = new StackPanel
        {
            Children =
            {
                SetKit.SwitchRow(L("per_app_proxy_settings_enable"), null, HbSettings.GetBool(HbSettings.PerAppProxy),
                    v => HbSettings.SetBool(HbSettings.PerAppProxy, v)),
                SetKit.SwitchRow(L("switch_bypass_apps_mode"), null, HbSettings.GetBool(HbSettings.PerAppBypass),
                    v => HbSettings.SetBool(HbSettings.PerAppBypass, v)),
                list,
            },
        };
        var top = SetKit.TopBar(L("per_app_proxy_settings"), GoBack);
        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer { Content = rows });
        DockPanel.SetDock(top, Dock.Top);
        Content = root;
    }
}
