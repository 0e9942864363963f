/*
 * The account button of the main window: a round badge that shows the balance once logged in,
 * raising Clicked on a left click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace TelriRel.Views.Controls;

public class HbAccountFab : Border
{
    readonly TextBlock label = new()
    {
        Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeight.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };
    bool loggedIn;
    string? balance;

    public event System.EventHandler? Clicked;

    public bool LoggedIn { get => loggedIn; set { loggedIn = value; Paint(); } }
    public string? Balance { get => balance; set { balance = value; Paint(); } }

    public HbAccountFab()
    {
        MinWidth = 56; Height = 56;
        Padding = new Thickness(8, 0);
        CornerRadius = new CornerRadius(28);
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(0x99FF2E3Fu);
        Cursor = new Cursor(StandardCursorType.Hand);
        Child = label;
        Paint();
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Clicked?.Invoke(this, System.EventArgs.Empty);
        };
    }

    void Paint()
    {
        Background = new SolidColorBrush(loggedIn ? 0xFF1E2A3Au : 0xFF12161Eu);
        label.Text = !loggedIn ? "👤" : string.IsNullOrEmpty(balance) ? "✓" : balance;
    }
}
