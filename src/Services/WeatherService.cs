using Microsoft.Extensions.Configuration;

namespace TodoReminderApp.Services;

/// <summary>
/// Asks the weather source at the WeatherApiUrl setting and hands back its bare JSON; any failure
/// (no setting, no connection, a non-success status) gives null.
/// </summary>
public class WeatherService
{
    private static readonly HttpClient HttpClient = new();
    private readonly string? _weatherApiUrl;

    public WeatherService(IConfiguration config)
    {
        _weatherApiUrl = config["WeatherApiUrl"];
    }

    public async Task<string?> GetWeatherRawAsync(WeatherQueryOptions options)
    {
        if (string.IsNullOrWhiteSpace(_weatherApiUrl))
            return null;

        var query = string.Join("&",
            $"city={Uri.EscapeDataString(options.City?.Trim() ?? string.Empty)}",
            $"adcode={Uri.EscapeDataString(options.Adcode?.Trim() ?? string.Empty)}",
            $"extended={options.Extended}",
            $"forecast={options.Forecast}",
            $"hourly={options.Hourly}",
            $"minutely={options.Minutely}",
            $"indices={options.Indices}");

        try
        {
            using var response = await HttpClient.GetAsync($"{_weatherApiUrl}?{query}");
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Weather lookup failed: {ex.Message}");
            return null;
        }
    }
}
