/*
 * The Avalonia application: the dark Fluent theme, the shared brushes and icon geometries that the
 * windows look up by key, and the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace TelriRel;

/// <summary>
/// Avalonia application class. Initialize fills Resources before OnFrameworkInitializationCompleted
/// creates the main window, so the window's key lookups find the brushes and geometries.
/// </summary>
public class App : Application
{
    public override void Initialize()
    {
        // Forces the dark variant whatever the system setting is. The FluentTheme added next picks
        // its colors from this variant.
        RequestedThemeVariant = ThemeVariant.Dark;
        // Without a theme in Styles, the standard controls have no templates to render with.
        Styles.Add(new FluentTheme());
        // Each entry pairs a resource key with a packed 32-bit ARGB value, which
        // SolidColorBrush(uint) takes as-is. Assigning through the indexer replaces an earlier
        // entry with the same key instead of throwing. Windows look these brushes up by these
        // exact key strings, so renaming a key here breaks those lookups.
        foreach (var (key, argb) in new (string, uint)[]
        {
            ("HbSnowBrush", 0xFFF2F5FA), ("HbBlackBrush", 0xFF05070A), ("HbNightBrush", 0xFF0D1017),
            ("HbRedLine", 0x59FF2E3F), ("HbTopBar", 0xFF0A0C11), ("HbScreenBg", 0xFF0A0C11),
            ("HbBottomBar", 0xFF0D1017), ("HbButtonGo", 0xFF00C853), ("HbButtonStop", 0xFFE53935),
            ("HbRedSoftBrush", 0xFFFF8A80), ("HbSelectedCard", 0x1FFF2E3F), ("HbStatusIdle", 0xCC1A1216),
            ("HbStatusConnected", 0xCC0F1F17), ("HbRedBrightBrush", 0xFFFF2E3F), ("HbNeonGreenBrush", 0xFF00E676),
        })
            Resources[key] = new SolidColorBrush(argb);
        // Each entry holds SVG-style path data that is parsed once into a shared Geometry.
        // Geometry.Parse throws on malformed data, and nothing here catches it, so a bad path
        // stops Initialize.
        foreach (var (key, path) in new[]
        {
            ("IconMenu", "M3,6H21V8H3Z M3,11H21V13H3Z M3,16H21V18H3Z"),
            ("IconBack", "M20,11V13H8L13.5,18.5L12.08,19.92L4.16,12L12.08,4.08L13.5,5.5L8,11Z"),
            ("IconSearch", "M9.5,3A6.5,6.5 0 0 1 14.71,13.29L20.71,19.29L19.29,20.71L13.29,14.71A6.5,6.5 0 1 1 9.5,3Z M9.5,5A4.5,4.5 0 1 0 9.5,14A4.5,4.5 0 1 0 9.5,5Z"),
            ("IconAdd", "M11,5H13V11H19V13H13V19H11V13H5V11H11Z"),
            ("IconMore", "M12,4A2,2 0 1 1 12,8A2,2 0 1 1 12,4Z M12,10A2,2 0 1 1 12,14A2,2 0 1 1 12,10Z M12,16A2,2 0 1 1 12,20A2,2 0 1 1 12,16Z"),
            ("IconShare", "M18,2A3,3 0 1 1 15.2,6.1L8.9,9.8A3,3 0 0 1 8.9,14.2L15.2,17.9A3,3 0 1 1 14.6,19.6L8.1,15.8A3,3 0 1 1 8.1,8.2L14.6,4.4A3,3 0 0 1 18,2Z"),
            ("IconEdit", "M3,17.25V21H6.75L17.81,9.94L14.06,6.19Z M20.71,7.04A1,1 0 0 0 20.71,5.63L18.37,3.29A1,1 0 0 0 16.96,3.29L15.13,5.12L18.88,8.87Z"),
            ("IconDelete", "M6,19A2,2 0 0 0 8,21H16A2,2 0 0 0 18,19V7H6Z M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19Z"),
            ("IconAbout", "M11,7H13V9H11Z M11,11H13V17H11Z M12,2A10,10 0 1 1 12,22A10,10 0 1 1 12,2Z M12,4A8,8 0 1 0 12,20A8,8 0 1 0 12,4Z"),
            ("IconCabKey", "M7,14A2,2 0 1 1 7,10A2,2 0 1 1 7,14Z M12.65,10A6,6 0 1 0 12.65,14H17V18H21V14H23V10Z"),
            ("IconCheckUpdate", "M12,4V1L8,5L12,9V6A6,6 0 1 1 6,12H4A8,8 0 1 0 12,4Z"),
            ("IconFile", "M6,2H14L20,8V22H6Z M13,3.5V9H18.5Z"),
            ("IconLogcat", "M4,4H20V20H4Z M6,7V9H18V7Z M6,11V13H18V11Z M6,15V17H14V15Z"),
            ("IconPerApps", "M4,4H10V10H4Z M14,4H20V10H14Z M4,14H10V20H4Z M14,14H20V20H14Z"),
            ("IconRestore", "M13,3A9,9 0 0 0 4,12H1L5,16L9,12H6A7,7 0 1 1 13,19V21A9,9 0 0 0 13,3Z M12,8V13L16.25,15.52L17,14.28L13.5,12.2V8Z"),
            ("IconRouting", "M14,4L16.29,6.29L13.41,9.17L14.83,10.59L17.71,7.71L20,10V4Z M10,4H4V10L6.29,7.71L11,12.41V20H13V11.59L7.71,6.29Z"),
            ("IconSettings", "M12,8A4,4 0 1 1 12,16A4,4 0 1 1 12,8Z M10,2H14L14.5,5L17,6.5L20,5.5L22,9L19.5,11V13L22,15L20,18.5L17,17.5L14.5,19L14,22H10L9.5,19L7,17.5L4,18.5L2,15L4.5,13V11L2,9L4,5.5L7,6.5L9.5,5Z"),
            ("IconSubs", "M4,6H2V20A2,2 0 0 0 4,22H18V20H4Z M20,2H8A2,2 0 0 0 6,4V16A2,2 0 0 0 8,18H20A2,2 0 0 0 22,16V4A2,2 0 0 0 20,2Z"),
        })
            Resources[key] = Geometry.Parse(path);
    }

    /// <summary>
    /// A main window is created only under the classic desktop lifetime. Any other lifetime starts
    /// with no window from this method.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window is built after Initialize has run, so every resource key above already
            // exists when its content resolves them.
            var w = new MainWindow();
            desktop.MainWindow = w;
        }
        // The base call comes after the main window is assigned.
        base.OnFrameworkInitializationCompleted();
    }
}
