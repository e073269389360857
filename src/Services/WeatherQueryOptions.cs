namespace TodoReminderApp.Services;

/// <summary>
/// What a weather lookup asks for. Adcode wins over City; both blank means the caller's address.
/// </summary>
public class WeatherQueryOptions
{
    public string City { get; set; } = string.Empty;
    public string Adcode { get; set; } = string.Empty;
    public bool Extended { get; set; }
    public bool Forecast { get; set; }
    public bool Hourly { get; set; }
    public bool Minutely { get; set; }
    public bool Indices { get; set; }
}
