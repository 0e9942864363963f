/*
 * Turns pointer input into a click that fires only when a left press is released inside the
 * control's own bounds, using the pressArmed flag that the press, release and capture-lost
 * handlers share. Text is copied into the Label text block once in the constructor and again on
 * each change through OnPropertyChanged. IsRunning is only stored here, and the markup styles
 * switch the colours and dots from it.
 */
namespace TelriRel.Views.Controls;

using Avalonia.Controls;
using Avalonia.Input;

/// Container pill for the status text, with the whole pill as a clickable area.
/// Behaviour:
///   * a left click over the pill raises the Clicked event;
///   * while IsRunning is set, the pill uses the connected colours and the
///     pulsing dot replaces the static one;
///   * hover (pointer inside): hand cursor and a tooltip;
///   * a press that is released outside the pill is not a click.
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public partial class HbStatusPill : UserControl
{
    /// <summary>
    /// Set by a left press and cleared on release or lost capture, so a release with no press on
    /// this pill raises nothing.
    /// </summary>
    private bool pressArmed;

    public HbStatusPill()
    {
        InitializeComponent();
        Background = Avalonia.Media.Brushes.Transparent;   // hit area even on empty space
        Label.Text = Text;
        Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(this, T.S("hb_pill_test_tip"));
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                pressArmed = true;
            }
        };
        PointerReleased += (_, e) =>
        {
            if (pressArmed && e.InitialPressMouseButton == MouseButton.Left)
            {
                pressArmed = false;
                var tip = e.GetCurrentPoint(this);
                // A Rect built from Bounds.Size sits at the origin, matching the position taken
                // relative to this, so a press dragged off the pill fails here.
                if (new Avalonia.Rect(Bounds.Size).Contains(tip.Position))
                {
                    Clicked?.Invoke(this, System.EventArgs.Empty);
                }
            }
        };
        // Clearing here stops an interrupted press from arming a later release.
        PointerCaptureLost += (_, __) => pressArmed = false;
    }

    public static readonly Avalonia.StyledProperty<string> TextProperty =
        Avalonia.AvaloniaProperty.Register<HbStatusPill, string>(nameof(Text), "");

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public static readonly Avalonia.StyledProperty<bool> IsRunningProperty =
        Avalonia.AvaloniaProperty.Register<HbStatusPill, bool>(nameof(IsRunning), false);

    public bool IsRunning
    {
        get => GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // Label is null until InitializeComponent runs; the constructor's copy of Text covers
        // changes made before then.
        if (change.Property == TextProperty && Label != null)
        {
            Label.Text = this.Text;
        }
    }

    /// Click over the pill (released inside it).
    public event System.EventHandler? Clicked;
}
