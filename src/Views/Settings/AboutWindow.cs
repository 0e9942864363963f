/*
 * Builds the About page in its constructor: a name-and-tagline card, four menu rows for the
 * licence text, a translators dialog, an external channel link and the privacy text, then a
 * version footer, all in a scroll view under a top bar whose back action pops the page. The
 * version line joins the executing assembly's version with the Xray core's own report, and the
 * licence text is plain text made from an HTML file under Assets. The Xray version and licence
 * text are kept in static fields shared by every instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRel.Services;
using TelriRel.Views.Cabinet;

#nullable enable

namespace TelriRel.Views.Settings;

/// <summary>
/// About page: identity card (name + tagline), OSS license, translators, tg channel, privacy policy, and the version footer. Version = assembly attribute, one source.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class AboutWindow : HbPage
{
    /// <summary>
    /// Null means not yet computed; each is set to empty before the work, so a failure is
    /// remembered and not retried.
    /// </summary>
    private static string? xrayVer, ossCache;
    private const string TgChannelUrl = "https://t.me/example_channel";
    private static string L(string key) => T.S(key);

    public AboutWindow()
    {
        Background = SetKit.Surface;
        var stack = new StackPanel();
        var card = new StackPanel { Margin = new Avalonia.Thickness(20, 16) };
        card.Children.Add(new TextBlock { Text = "TelriRel", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = SetKit.OnSurface });
        card.Children.Add(new TextBlock { Text = L("hb_about_tagline"), FontSize = 14, Foreground = SetKit.OnSurface, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(card);
        // The licence text is read on first click, not when the page is built.
        stack.Children.Add(SetKit.MenuRow(L("title_oss_license"), null, () => SetKit.InfoDlg(this, L("title_oss_license"), OssText(), 560), "license"));
        // The dialog is owned by the host window and not awaited; exceptions thrown while opening
        // it are ignored.
        stack.Children.Add(SetKit.MenuRow(L("title_translators"), null, () => { try { new TranslatorsWindow().ShowDialog(Host); } catch { } }, "translate"));
        stack.Children.Add(SetKit.MenuRow(L("title_tg_channel"), null, () => CabKit.OpenHttps(TgChannelUrl), "telegram"));
        stack.Children.Add(SetKit.MenuRow(L("title_privacy_policy"), null, () => SetKit.InfoDlg(this, L("title_privacy_policy"), L("hb_privacy_body"), 440), "privacy"));
        // footer version inside the scroll, after the rows
        var version = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Avalonia.Thickness(16) };
        // Evaluated at construction, so the first About page built pays for the Xray process
        // probe.
        version.Children.Add(new TextBlock { Text = VersionText(), FontSize = 12, Foreground = SetKit.OnSurface, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
        stack.Children.Add(version);

        // bottom breathing room below the footer
        stack.Children.Add(new Border { Height = 24 });
        // The scroll view, added last, fills the space below the docked bar.
        var root = new DockPanel { LastChildFill = true };
        var bar = SetKit.TopBar(L("title_about"), GoBack);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = stack });
        DockPanel.SetDock(bar, Dock.Top);
        Content = root;
    }

    private static string VersionText()
    {
        // ToString(3) keeps major, minor and build; the fallback covers an assembly without a
        // version.
        var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var xray = XrayVersion();
        // The Xray part is appended only when a version was found.
        return xray != "" ? $"v{ver} (Xray {xray})" : $"v{ver}";
    }

    /// <summary>Xray version from binary line 1: `Xray 26.3.27 (Xray, Penetrates Everything.)` → `26.3.27`. bounded 5s, cached.</summary>
    private static string XrayVersion()
    {
        if (xrayVer != null) return xrayVer;
        xrayVer = "";
        try
        {
            if (File.Exists(XrayRunner.ExePath))
            {
                var psi = new ProcessStartInfo { FileName = XrayRunner.ExePath, Arguments = "version", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using var p = Process.Start(psi);
                if (p != null)
                {
                    // Only the first line is read; the process then gets up to 5 s to exit, and
                    // the using releases its handle either way.
                    var line1 = p.StandardOutput.ReadLine();
                    try { p.WaitForExit(5000); } catch { }
                    if (line1 != null)
                    {
                        // The captured token must start with a digit and ends at the first
                        // character outside letters, digits, dots and hyphens, such as the space
                        // before a parenthesis.
                        var m = Regex.Match(line1, @"Xray\s+([0-9][0-9A-Za-z.\-]*)");
                        if (m.Success) xrayVer = m.Groups[1].Value;
                    }
                }
            }
        }
        catch { }
        return xrayVer;
    }

    /// <summary>license text: open_source_licenses.html → plain text (tag strip + HTML entity decode), cached. unreadable → empty.</summary>
    private static string OssText()
    {
        if (ossCache != null) return ossCache;
        ossCache = "";
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "open_source_licenses.html");
            if (File.Exists(path))
            {
                var raw = File.ReadAllText(path);
                // CSS/JS bodies removed WITH their content first, otherwise bare tag-stripping would leave their text in the dump
                raw = Regex.Replace(raw, @"(?is)<style[^>]*>.*?</style>", " ");
                raw = Regex.Replace(raw, @"(?is)<script[^>]*>.*?</script>", " ");
                // Line-ending tags become newlines before the general strip so paragraph, list,
                // heading and row breaks survive; every other tag becomes a space.
                raw = Regex.Replace(raw, @"(?i)<(br|/p|/li|/h[1-6]|/tr)[^>]*>", "\n");
                raw = Regex.Replace(raw, @"<[^>]+>", " ");
                // Decoding after stripping keeps encoded angle brackets in the text from being
                // taken for tags.
                raw = WebUtility.HtmlDecode(raw);
                raw = Regex.Replace(raw, @"[ \t]+", " ");
                // Runs of blank or whitespace-only lines collapse to a single blank line.
                raw = Regex.Replace(raw, @"\n\s*\n+", "\n\n");
                ossCache = raw.Trim();
            }
        }
        catch { }
        return ossCache;
    }
}
