/*
 * Checks that WeatherService.Describe turns MET symbol codes into an icon kind, wording and a
 * night flag, and that Degrees rounds to whole degrees in the region's unit.
 */
using WindowsNotch.Services;

namespace WindowsNotch.Tests;

public class WeatherTests
{
    [Fact]
    public void Met_symbol_codes_give_the_icon_kind_the_wording_and_night()
    {
        Assert.Equal((WeatherKind.Clear, "Clear", true), WeatherService.Describe("clearsky_night"));
        // A "_day" suffix reads as not night, "_night" as night, and "_polartwilight" as not
        // night.
        Assert.Equal((WeatherKind.MostlyClear, "Mostly clear", false), WeatherService.Describe("fair_day"));
        Assert.Equal((WeatherKind.Rain, "Light rain", false), WeatherService.Describe("lightrain"));
        Assert.Equal((WeatherKind.Showers, "Heavy rain showers", false), WeatherService.Describe("heavyrainshowers_day"));
        Assert.Equal((WeatherKind.Snow, "Snow showers", true), WeatherService.Describe("snowshowers_night"));
        // MET's own spelling of this code has a doubled s.
        Assert.Equal((WeatherKind.Thunder, "Light sleet showers and thunder", false),
            WeatherService.Describe("lightssleetshowersandthunder_polartwilight"));
        // A code it doesn't know falls back to Cloudy rather than failing.
        Assert.Equal((WeatherKind.Cloudy, "Cloudy", false), WeatherService.Describe("something_new"));
    }

    [Fact]
    public void Degrees_are_whole_in_the_regions_unit_without_a_minus_zero()
    {
        // The expected text follows UseFahrenheit, so the test passes in either unit: 21.6 °C is
        // 70.88 °F, so 71, and -0.4 °C is 31.28 °F, so 31.
        var f = WeatherService.UseFahrenheit;
        Assert.Equal(f ? "71°" : "22°", WeatherService.Degrees(21.6));
        // -0.4 rounds to zero, which is shown without a minus sign.
        Assert.Equal(f ? "31°" : "0°", WeatherService.Degrees(-0.4));
    }
}
