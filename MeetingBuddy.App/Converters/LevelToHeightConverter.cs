using System.Globalization;
using Avalonia.Data.Converters;

namespace MeetingBuddy.App.Converters;

/// <summary>Maps a 0–1 audio level to a bar height in [3, 24] px. Multiply via ConverterParameter (0–1) for per-bar variation.</summary>
public sealed class LevelToHeightConverter : IValueConverter
{
    private const double Min = 3.0, Max = 24.0;
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-double value renders as Min.
        double v = value is double d ? d : 0.0;
        double multiplier = 1.0;
        if (parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var m))
            multiplier = m;
        v = Math.Clamp(v, 0, 1);
        // Clamping precedes the multiplier, so v=0.5 with parameter "0.6" gives 3 + 0.5·0.6·21 =
        // 9.3 px.
        return Min + v * multiplier * (Max - Min);
    }
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;
}
