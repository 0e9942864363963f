/*
 * Gives typed access to controls that are looked up by name, with no cached fields. Each property
 * read calls Part, which searches through FindControl on every access, so the result follows
 * whatever the loaded markup currently holds under that name.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using TelriRel.Services;
using TelriRel.ViewModels;
using TelriRel.Views;
using TelriRel.Views.Controls;

namespace TelriRel;

/// <summary>The controls that InitializeComponent registers by name.</summary>
public partial class MainWindow : HbChromeWindow
{
    /// <summary>
    /// The null-forgiving operator only silences the compiler, so a name with no matching control
    /// still returns null and fails when it is used.
    /// </summary>
    T Part<T>(string name) where T : Control => this.FindControl<T>(name)!;
    SplitView Drawer => Part<SplitView>("Drawer");
    StackPanel DrawerItems => Part<StackPanel>("DrawerItems");
    PathIcon MenuIconMenu => Part<PathIcon>("MenuIconMenu");
    PathIcon MenuIconBack => Part<PathIcon>("MenuIconBack");
    Button MenuBtn => Part<Button>("MenuBtn");
    Button SearchBtn => Part<Button>("SearchBtn");
    Button AddBtn => Part<Button>("AddBtn");
    Button MoreBtn => Part<Button>("MoreBtn");
    TextBlock TitleText => Part<TextBlock>("TitleText");
    TextBox SearchBox => Part<TextBox>("SearchBox");
    StackPanel GroupTabs => Part<StackPanel>("GroupTabs");
    StackPanel ModeBar => Part<StackPanel>("ModeBar");
    ScrollViewer TabsScroll => Part<ScrollViewer>("TabsScroll");
    ScrollViewer ListScroll => Part<ScrollViewer>("ListScroll");
    ItemsControl ServerList => Part<ItemsControl>("ServerList");
    HbAccountFab AccountFab => Part<HbAccountFab>("AccountFab");
    HbStatusPill Pill => Part<HbStatusPill>("Pill");
    HbPowerButton Power => Part<HbPowerButton>("Power");

    Control BuildServerRowItem(ServerRow row) => BuildRow();
}
