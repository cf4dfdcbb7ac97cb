using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using Windows.Devices.Geolocation;

namespace WindowsNotch.Services;

/// <summary>
/// The weather for Windows' location, or for the one typed city: the forecast from MET Norway's
/// Locationforecast, the city's position from Open-Meteo's place-name search. Asks only while on,
/// and again every half hour.
/// </summary>
public sealed partial class WeatherService : IDisposable
{
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(30);

    /// <summary>MET Norway turns away requests that don't say which app is asking.</summary>
    private static readonly HttpClient s_http = CreateClient();

    private readonly DispatcherTimer _timer;
    private string? _city;
    private bool _enabled;
    /// <summary>Counts the lookups, so only the latest one's answer is kept.</summary>
    private int _asked;
    private string? _foundCity;
    private (string Name, double Lat, double Lon) _found;

    public WeatherService(Dispatcher dispatcher)
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = RefreshEvery };
        _timer.Tick += (_, _) => Refresh();
    }

    /// <summary>Raised when a lookup ends, with a forecast or a problem, and when the city changes.</summary>
    public event EventHandler? Changed;

    public WeatherNow? Now { get; private set; }

    /// <summary>The typed city as found ("Oslo, Norway"); null for Windows' location.</summary>
    public string? Place { get; private set; }

    /// <summary>Why the last lookup gave no forecast, worded for the status line; null after a good one.</summary>
    public string? Problem { get; private set; }

    /// <summary>The place to ask about; null asks Windows where this PC is.</summary>
    public string? City
    {
        get => _city;
        set
        {
            if (_city == value) return;
            _city = value;
            // The old place's weather must not show under the new one.
            Now = null;
            Place = null;
            Problem = null;
            if (!_enabled) return;
            Changed?.Invoke(this, EventArgs.Empty);
            Refresh();
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (value)
            {
                _timer.Start();
                Refresh();
            }
            else
            {
                _timer.Stop();
                // An answer still on its way is dropped.
                _asked++;
            }
        }
    }

    private async void Refresh()
    {
        var asked = ++_asked;
        var city = _city;
        WeatherNow? now = null;
        string? place = null;
        string? problem;
        try
        {
            double lat, lon;
            if (city is null)
            {
                if (await Geolocator.RequestAccessAsync() != GeolocationAccessStatus.Allowed)
                    throw new UnauthorizedAccessException();
                var position = await new Geolocator().GetGeopositionAsync(RefreshEvery, TimeSpan.FromSeconds(20));
                (lat, lon) = (position.Coordinate.Point.Position.Latitude, position.Coordinate.Point.Position.Longitude);
            }
            else
            {
                if (_foundCity != city)
                {
                    var search = await s_http.GetStringAsync(
                        "https://geocoding-api.open-meteo.com/v1/search?count=1&format=json&name=" + Uri.EscapeDataString(city)
                        + "&language=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
                    if (ReadPlace(search) is not { } found)
                    {
                        Finish(asked, null, null, $"No place called \"{city}\" was found");
                        return;
                    }
                    (_foundCity, _found) = (city, found);
                }

                (place, lat, lon) = _found;
            }

            // MET Norway asks for at most four decimals, which also lets its cache answer.
            var forecast = await s_http.GetStringAsync(string.Create(CultureInfo.InvariantCulture,
                $"https://api.met.no/weatherapi/locationforecast/2.0/compact?lat={Math.Round(lat, 4)}&lon={Math.Round(lon, 4)}"));
            now = ReadForecast(forecast, DateTime.UtcNow);
            problem = now is null ? "No forecast for this place" : null;
        }
        catch (UnauthorizedAccessException)
        {
            problem = "Location is off for apps in Windows' settings; type a city instead";
        }
        catch (HttpRequestException)
        {
            problem = "The forecast can't be reached";
        }
        catch (TaskCanceledException)
        {
            problem = "The forecast didn't answer in time";
        }
        catch (Exception e)
        {
            ErrorLog.Write("looking up the weather", e);
            problem = city is null ? "This PC's location isn't known" : "The forecast couldn't be read";
        }

        Finish(asked, now, place, problem);
    }

    private void Finish(int asked, WeatherNow? now, string? place, string? problem)
    {
        // Switched off, or asked again with another city, while this one was on its way.
        if (asked != _asked) return;
        // A failed lookup keeps the last forecast, which the view shows in place of the problem.
        if (now is not null)
        {
            Now = now;
            Place = place;
        }
        Problem = problem;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The first match of an Open-Meteo place search, named "Oslo, Norway"; null when none.</summary>
    private static (string Name, double Lat, double Lon)? ReadPlace(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0)
            return null;
        var first = results[0];
        var name = first.GetProperty("name").GetString() ?? "";
        if (first.TryGetProperty("country", out var country) && country.GetString() is { Length: > 0 } c)
            name += ", " + c;
        return (name, first.GetProperty("latitude").GetDouble(), first.GetProperty("longitude").GetDouble());
    }

    /// <summary>
    /// From a Locationforecast "compact" answer: the hour now (temperature and the next hour's
    /// symbol) and the high and low over the rest of the local day.
    /// </summary>
    private static WeatherNow? ReadForecast(string json, DateTime utcNow)
    {
        using var doc = JsonDocument.Parse(json);
        WeatherNow? now = null;
        var day = DateTime.MinValue;
        double high = double.MinValue, low = double.MaxValue;
        foreach (var step in doc.RootElement.GetProperty("properties").GetProperty("timeseries").EnumerateArray())
        {
            var at = step.GetProperty("time").GetDateTime().ToUniversalTime();
            // Hours already over are skipped; the series can start up to an hour back.
            if (at.AddHours(1) <= utcNow) continue;
            if (now is not null && at.ToLocalTime().Date != day) break;

            var data = step.GetProperty("data");
            var temp = data.GetProperty("instant").GetProperty("details").GetProperty("air_temperature").GetDouble();
            if (now is null)
            {
                // The shortest period given: one hour near now, six or twelve further out.
                var symbol = new[] { "next_1_hours", "next_6_hours", "next_12_hours" }
                    .Select(p => data.TryGetProperty(p, out var period) ? period.GetProperty("summary").GetProperty("symbol_code").GetString() : null)
                    .FirstOrDefault(s => s is not null);
                if (symbol is null) continue;
                now = new WeatherNow(temp, symbol, null, null, at);
                day = at.ToLocalTime().Date;
            }

            high = Math.Max(high, temp);
            low = Math.Min(low, temp);
        }

        return now is null ? null : now with { HighC = high, LowC = low };
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Islet/{AppInfo.Version} (Windows desktop island)");
        return http;
    }

    public void Dispose()
    {
        _timer.Stop();
        _asked++;
    }
}
