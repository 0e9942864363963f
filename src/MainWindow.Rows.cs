/*
 * Builds, in code, the visual for each profile row of the window's list: a tappable card whose
 * parts bind by property name to the row's data and show or hide through bound flags. BuildRow
 * makes the card and CreateRowAction makes its icon buttons. Those buttons reach past the row to
 * the window's own view model for their commands and pass the row as the parameter. Brushes, icons
 * and the selected-card background come from window resources through FindResource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using TelriRel.Models;
using TelriRel.ViewModels;
using TelriRel.Services;
namespace TelriRel;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public partial class MainWindow : Views.HbChromeWindow
{
    /// <summary>
    /// Each read of this property makes a new template, and both factory arguments are ignored. The
    /// template only supplies the control tree, and its bindings resolve against whatever
    /// ProfileRow the items control assigns as DataContext.
    /// </summary>
    private FuncDataTemplate<ProfileRow> ProfileRowTemplate => new((_, _) => BuildRow());

    // One visual row per profile: a tappable card with flag, title, badge, subtitle,
    // latency / error line and the Share / Edit / Delete buttons, followed by a divider.
    private Control BuildRow()
    {
        // The root stacks the pressable card above the divider, so the divider sits outside the
        // border that handles presses.
        var root = new StackPanel();

        // The alpha byte is zero, so this brush is fully transparent. A non-null background still
        // makes the whole border hit-testable, so presses on empty space inside the card reach the
        // handler.
        var rowBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
        };
        rowBorder.PointerPressed += OnRowPressed;
        root.Children.Add(rowBorder);

        // A grid with no row or column definitions puts every child in one cell. The selection
        // card is added first, so it draws behind the content.
        var grid = new Grid();
        rowBorder.Child = grid;

        // Shown only while the row's IsSelected is true. Its border colour has partial alpha
        // (0x59), so it is translucent.
        var selectedCard = new Border
        {
            Margin = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(12),
            Background = (IBrush?)this.FindResource("HbSelectedCard"),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0x59FF2E3F)),
            BorderThickness = new Thickness(1),
            [!Visual.IsVisibleProperty] = new Binding("IsSelected"),
        };
        grid.Children.Add(selectedCard);

        var content = new StackPanel { Margin = new Thickness(16, 8, 20, 8) };
        grid.Children.Add(content);

        // Header: action buttons on the right, flag + title filling the rest.
        var header = new DockPanel();
        content.Children.Add(header);

        // DockPanel fills the remaining space with its last child. The actions are docked right
        // and added before titleLine, which then takes the rest of the header width.
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);
        actions.Children.Add(CreateRowAction("ShareProfileCommand", "IconShare"));
        actions.Children.Add(CreateRowAction("EditProfileCommand", "IconEdit"));
        actions.Children.Add(CreateRowAction("DeleteProfileCommand", "IconDelete"));
        header.Children.Add(actions);

        var titleLine = new DockPanel();
        header.Children.Add(titleLine);

        var flag = new Image
        {
            [!Image.SourceProperty] = new Binding("FlagImage"),
            [!Visual.IsVisibleProperty] = new Binding("HasFlag"),
            Width = 26,
            Height = 20,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
        };
        // Docked left ahead of the title. When HasFlag is false the image is not shown, so it
        // takes no space and the title starts at the left edge.
        DockPanel.SetDock(flag, Dock.Left);
        titleLine.Children.Add(flag);

        // Wraps to at most two lines and ends with an ellipsis when the name is longer than that.
        var titleText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ServerDisplay"),
            FontSize = 16,
            Foreground = (IBrush?)this.FindResource("HbSnowBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleLine.Children.Add(titleText);

        // Badge (shown only when it has text) next to the subtitle.
        var badgeLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
            Spacing = 8,
        };
        content.Children.Add(badgeLine);

        // A 24 by 24 border with corner radius 12 draws as a circle. It is visible only when
        // LockGlyph is neither null nor empty.
        var badge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = (IBrush?)this.FindResource("HbSelectedCard"),
            [!Visual.IsVisibleProperty] = new Binding("LockGlyph") { Converter = StringConverters.IsNotNullOrEmpty },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("LockGlyph"),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFFFF2E3F)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        badgeLine.Children.Add(badge);

        var subtitle = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LeadText"),
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFB9C3D0)),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeLine.Children.Add(subtitle);

        // Latency on the right (green when reachable, red otherwise), error text filling the rest.
        var statusLine = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        content.Children.Add(statusLine);

        // Both latency blocks bind the same text. One binds to IsLatencyOk and the other to its
        // negation ("!IsLatencyOk"), so only one colour is shown at a time.
        var latencyOk = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LatencyText"),
            FontSize = 12,
            MaxLines = 1,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF00E676)),
            [!Visual.IsVisibleProperty] = new Binding("IsLatencyOk"),
        };
        DockPanel.SetDock(latencyOk, Dock.Right);
        statusLine.Children.Add(latencyOk);

        var latencyBad = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LatencyText"),
            FontSize = 12,
            MaxLines = 1,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFFF2E3F)),
            [!Visual.IsVisibleProperty] = new Binding("!IsLatencyOk"),
        };
        DockPanel.SetDock(latencyBad, Dock.Right);
        statusLine.Children.Add(latencyBad);

        // Added last to the dock panel, so it fills whatever width the latency text leaves and is
        // trimmed to one line.
        var errorText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ErrorText"),
            FontSize = 12,
            Foreground = (IBrush?)this.FindResource("HbRedSoftBrush"),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        statusLine.Children.Add(errorText);

        // One pixel high, with a mostly transparent fill (alpha 0x1F).
        var divider = new Rectangle
        {
            Height = 1,
            Fill = new SolidColorBrush(Color.FromUInt32(0x1FF2F5FA)),
        };
        root.Children.Add(divider);

        return root;
    }

    // Icon button bound to a command of the window's view model, with the row as parameter.
    private Button CreateRowAction(string commandName, string iconKey)
    {
        // The row's DataContext is the ProfileRow, so the command path climbs to the nearest
        // Window ancestor and reads its DataContext. For "EditProfileCommand" the path becomes
        // "DataContext.EditProfileCommand". The empty-path parameter binding passes the row's own
        // DataContext, which is the ProfileRow.
        var button = new Button
        {
            Width = 36,
            Height = 36,
            Padding = new Thickness(6),
            [!Button.CommandProperty] = new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new PathIcon
            {
                Data = (Geometry?)this.FindResource(iconKey),
                Width = 24,
                Height = 24,
                Foreground = (IBrush?)this.FindResource("HbSnowBrush"),
            },
        };
        // The style class lets window styles target these icon buttons.
        button.Classes.Add("iconbtn");
        return button;
    }
}
