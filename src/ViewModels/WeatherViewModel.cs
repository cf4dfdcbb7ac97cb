using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

namespace WindowsNotch.ViewModels;

/// <summary>
/// The hover card's weather corner: a glyph, the temperature, the condition, and the day's high
/// and low along the bottom edge. Hidden when its setting is off (unless a demo is shown) or
/// while there is no forecast.
/// </summary>
public sealed class WeatherViewModel : ObservableObject
{
    private readonly WeatherService? _service;
    private readonly AppSettings _settings;
    private WeatherNow? _demo;

    public WeatherViewModel(WeatherService? service, AppSettings settings)
    {
        _service = service;
        _settings = settings;

        if (_service is not null)
            _service.Changed += (_, _) => Notify();
    }

    /// <summary>The demo's weather while one is shown, else the service's.</summary>
    private WeatherNow? Now => _demo ?? _service?.Now;

    /// <summary>
    /// Without a symbol, the condition is described as cloudy, but the members that use it still
    /// check Now first.
    /// </summary>
    private (WeatherKind Kind, string Label, bool Night) Look =>
        WeatherService.Describe(Now?.Symbol ?? "cloudy");

    /// <summary>
    /// A demo shows weather even when the setting is off, though the status line still reads "Off".
    /// </summary>
    public bool HasWeather => (_settings.ShowWeather || _demo is not null) && Now is not null;

    /// <summary>"62°" — the current temperature.</summary>
    public string TempText => Now is { } n ? WeatherService.Degrees(n.TempC) : string.Empty;

    /// <summary>"Partly cloudy" — the wording for the condition.</summary>
    public string ConditionText => Now is not null ? Look.Label : string.Empty;

    /// <summary>"H 60°  L 47°", the bottom edge of the weather cell.</summary>
    public string HighLowText => Now is { HighC: { } high, LowC: { } low }
        ? "H " + WeatherService.Degrees(high) + "  L " + WeatherService.Degrees(low)
        : string.Empty;

    /// <summary>The fuller line behind the cell — the condition, the day's range, and the place and
    /// credit. Empty until there is anything worth saying.</summary>
    public string ToolTip =>
        Now is not null
            ? string.Join(" · ", new[] { ConditionText, HighLowText, _service?.Place, "Forecast by MET Norway" }
                .Where(s => !string.IsNullOrEmpty(s)))
            : string.Empty;

    /// <summary>The condition glyph, looked up in the application's resources.</summary>
    public Geometry? Icon
    {
        get
        {
            if (Now is null)
                return null;

            var (kind, _, night) = Look;
            var key = kind switch
            {
                WeatherKind.Clear => night ? "MoonIcon" : "SunIcon",
                WeatherKind.MostlyClear or WeatherKind.PartlyCloudy
                    => night ? "CloudMoonIcon" : "CloudSunIcon",
                WeatherKind.Fog => "FogIcon",
                WeatherKind.Rain or WeatherKind.Showers or WeatherKind.Sleet => "RainIcon",
                WeatherKind.Snow => "SnowIcon",
                WeatherKind.Thunder => "ThunderIcon",
                _ => "CloudIcon"
            };
            // An unknown key or the lack of an application gives a null glyph rather than an
            // exception.
            return Application.Current?.TryFindResource(key) as Geometry;
        }
    }

    /// <summary>The status line for Weather.</summary>
    public string StatusText
    {
        get
        {
            if (!_settings.ShowWeather)
                return "Off";
            // A problem is only reported while there is no forecast; a stale forecast is shown
            // instead of the error.
            if (_service?.Problem is { } problem && Now is null)
                return problem;
            return Now is not null
                ? _service?.Place is { } place
                    ? $"{place}: {TempText}, {ConditionText.ToLowerInvariant()}"
                    : "Your location: " + TempText + ", " + ConditionText.ToLowerInvariant()
                : "Looking up the weather…";
        }
    }

    /// <summary>Re-reads the properties after a settings or forecast change.</summary>
    public void Notify()
    {
        // Each property is derived rather than stored, so every one of them has to be raised here
        // after a change.
        foreach (var property in new[]
                 {
                     nameof(HasWeather), nameof(TempText), nameof(ConditionText), nameof(HighLowText),
                     nameof(ToolTip), nameof(Icon), nameof(StatusText)
                 })
            OnPropertyChanged(property);
    }

    internal void ShowDemo(double tempC, string symbol, double? highC, double? lowC)
    {
        // The demo's weather replaces the service's until the view model is recreated, and nothing
        // here clears it.
        _demo = new WeatherNow(tempC, symbol, highC, lowC, DateTime.UtcNow);
        Notify();
    }
}
