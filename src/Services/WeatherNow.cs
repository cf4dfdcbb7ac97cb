using System.Globalization;

namespace WindowsNotch.Services;

/// <summary>The sky, grouped as finely as the island has icons for.</summary>
public enum WeatherKind
{
    Clear,
    MostlyClear,
    PartlyCloudy,
    Cloudy,
    Fog,
    Rain,
    Showers,
    Sleet,
    Snow,
    Thunder
}

/// <summary>
/// The weather this hour: the temperature, MET Norway's symbol code ("partlycloudy_day"), the
/// high and low over the rest of today, and when the reading is for (UTC).
/// </summary>
public sealed record WeatherNow(double TempC, string Symbol, double? HighC, double? LowC, DateTime At);

/// <summary>How a forecast is worded and shown; kept apart from the fetching so it needs no Windows.</summary>
public sealed partial class WeatherService
{
    /// <summary>Fahrenheit where the region doesn't use the metric system.</summary>
    public static bool UseFahrenheit => !RegionInfo.CurrentRegion.IsMetric;

    /// <summary>"22°", whole degrees in the region's unit.</summary>
    public static string Degrees(double celsius)
    {
        var value = UseFahrenheit ? celsius * 9 / 5 + 32 : celsius;
        // Through int, so -0.4 shows as "0°", not "-0°".
        return ((int)Math.Round(value, MidpointRounding.AwayFromZero)).ToString(CultureInfo.CurrentCulture) + "°";
    }

    /// <summary>
    /// MET Norway's symbol codes, "[light|heavy]kind[andthunder][_day|_night|_polartwilight]", as
    /// an icon kind, a label ("Light rain showers") and whether it is night. Unknown codes are cloudy.
    /// </summary>
    public static (WeatherKind Kind, string Label, bool Night) Describe(string symbol)
    {
        var parts = symbol.ToLowerInvariant().Split('_');
        var code = parts[0];
        var night = parts.Length > 1 && parts[1] == "night";

        var level = code.StartsWith("light") ? "light " : code.StartsWith("heavy") ? "heavy " : "";
        if (level.Length > 0) code = code[(level.Length - 1)..];
        // MET spells two of its codes "lightssleet…" and "lightssnow…".
        if (code.StartsWith("ss")) code = code[1..];
        var thunder = code.EndsWith("andthunder");
        if (thunder) code = code[..^"andthunder".Length];

        var (kind, label) = code switch
        {
            "clearsky" => (WeatherKind.Clear, "clear"),
            "fair" => (WeatherKind.MostlyClear, "mostly clear"),
            "partlycloudy" => (WeatherKind.PartlyCloudy, "partly cloudy"),
            "fog" => (WeatherKind.Fog, "fog"),
            "rain" => (WeatherKind.Rain, "rain"),
            "rainshowers" => (WeatherKind.Showers, "rain showers"),
            "sleet" => (WeatherKind.Sleet, "sleet"),
            "sleetshowers" => (WeatherKind.Sleet, "sleet showers"),
            "snow" => (WeatherKind.Snow, "snow"),
            "snowshowers" => (WeatherKind.Snow, "snow showers"),
            _ => (WeatherKind.Cloudy, "cloudy")
        };
        if (thunder)
        {
            kind = WeatherKind.Thunder;
            label += " and thunder";
        }

        label = level + label;
        return (kind, char.ToUpperInvariant(label[0]) + label[1..], night);
    }
}
