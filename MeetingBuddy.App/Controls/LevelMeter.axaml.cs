/*
 * Exposes a double Level as an Avalonia styled property, defaulting to 0, so bindings and styles
 * can drive the meter's markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace MeetingBuddy.App.Controls;

// Lightweight five-bar input-level meter.
public partial class LevelMeter : UserControl
{
    public static readonly StyledProperty<double> LevelProperty =
        AvaloniaProperty.Register<LevelMeter, double>(nameof(Level));

    public double Level
    {
        get => GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public LevelMeter()
    {
        // Loads the paired markup so the meter's visual parts exist.
        InitializeComponent();
    }
}
