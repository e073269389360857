/*
 * Holds a weather query and the UI state built from its JSON response. Search and Refresh share
 * one command. It resets the collections, passes the City, Adcode and Use* toggles to
 * WeatherService, keeps the raw reply and parses it. Parsing puts the root's plain and nested
 * fields into CurrentDetails. It turns the forecast, hourly, minutely and indices arrays into
 * titled sections and sets the Has* flags and StatusMessage from what it found. A language change
 * parses the stored reply again, so labels are localized anew without a new request.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels;

public class WeatherForecastViewModel : BaseViewModel
{
    private readonly WeatherService _weatherService;
    /// <summary>
    /// Subscribed to LanguageChanged in the constructor and never unsubscribed in this class, so
    /// the singleton keeps this instance reachable.
    /// </summary>
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private string _city = string.Empty;
    private string _adcode = string.Empty;
    private bool _useExtended;
    private bool _useForecast = true;
    private bool _useHourly;
    private bool _useMinutely;
    private bool _useIndices;
    private string _statusMessage = string.Empty;
    private string _locationTitle = string.Empty;
    private string _defaultWeatherLocation = string.Empty;
    private string _currentSummary = string.Empty;
    private bool _hasCurrent;
    private bool _hasForecast;
    private bool _hasHourly;
    private bool _hasMinutely;
    private bool _hasIndices;
    private bool _hasLoaded;
    /// <summary>
    /// The last reply from the service, kept even when blank. OnLanguageChanged uses it to decide
    /// whether to reparse or show the search hint.
    /// </summary>
    private string? _lastRawResponse;

    public WeatherForecastViewModel(WeatherService weatherService)
    {
        _weatherService = weatherService;
        SearchCommand = new Command(async () => await LoadWeatherAsync());
        // The same instance as SearchCommand, so refreshing reruns the search with the current
        // inputs.
        RefreshCommand = SearchCommand;
        AddWeatherReminderCommand = new Command(async () => await AddWeatherReminderAsync());
        _localizer.LanguageChanged += OnLanguageChanged;
        ResetData();
        StatusMessage = _localizer.Get("Weather_SearchHint");
    }

    public string City
    {
        get => _city;
        set => SetProperty(ref _city, value);
    }

    public string Adcode
    {
        get => _adcode;
        set => SetProperty(ref _adcode, value);
    }

    public bool UseExtended
    {
        get => _useExtended;
        set => SetProperty(ref _useExtended, value);
    }

    public bool UseForecast
    {
        get => _useForecast;
        set => SetProperty(ref _useForecast, value);
    }

    public bool UseHourly
    {
        get => _useHourly;
        set => SetProperty(ref _useHourly, value);
    }

    public bool UseMinutely
    {
        get => _useMinutely;
        set => SetProperty(ref _useMinutely, value);
    }

    public bool UseIndices
    {
        get => _useIndices;
        set => SetProperty(ref _useIndices, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string LocationTitle
    {
        get => _locationTitle;
        set => SetProperty(ref _locationTitle, value);
    }

    public string DefaultWeatherLocation
    {
        get => _defaultWeatherLocation;
        set => SetProperty(ref _defaultWeatherLocation, value);
    }

    public string CurrentSummary
    {
        get => _currentSummary;
        set => SetProperty(ref _currentSummary, value);
    }

    public bool HasCurrent
    {
        get => _hasCurrent;
        set => SetProperty(ref _hasCurrent, value);
    }

    public bool HasForecast
    {
        get => _hasForecast;
        set => SetProperty(ref _hasForecast, value);
    }

    public bool HasHourly
    {
        get => _hasHourly;
        set => SetProperty(ref _hasHourly, value);
    }

    public bool HasMinutely
    {
        get => _hasMinutely;
        set => SetProperty(ref _hasMinutely, value);
    }

    public bool HasIndices
    {
        get => _hasIndices;
        set => SetProperty(ref _hasIndices, value);
    }

    public ObservableCollection<WeatherKeyValue> CurrentDetails { get; } = [];

    public ObservableCollection<WeatherSectionItem> ForecastItems { get; } = [];

    public ObservableCollection<WeatherSectionItem> HourlyItems { get; } = [];

    public ObservableCollection<WeatherSectionItem> MinutelyItems { get; } = [];

    public ObservableCollection<WeatherSectionItem> IndicesItems { get; } = [];

    public ICommand SearchCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand AddWeatherReminderCommand { get; }

    /// <summary>
    /// Runs the first load only once. The flag is set before awaiting, so a second call made during
    /// that load returns at once.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (_hasLoaded)
            return;

        _hasLoaded = true;
        await LoadWeatherAsync();
    }

    private async Task AddWeatherReminderAsync()
    {
        // Picks the first non-blank of Adcode, City, LocationTitle, then DefaultWeatherLocation.
        // LocationTitle is never blank after a reset, because it holds a localized fallback.
        var location = !string.IsNullOrWhiteSpace(Adcode)
            ? Adcode
            : !string.IsNullOrWhiteSpace(City)
                ? City
                : !string.IsNullOrWhiteSpace(LocationTitle)
                    ? LocationTitle
                    : DefaultWeatherLocation;

        var queryParts = new List<string>
        {
            "WeatherReminder=true"
        };

        if (!string.IsNullOrWhiteSpace(location))
        {
            // Escaped so spaces or "&" in a location cannot split the query string.
            queryParts.Add($"WeatherLocation={Uri.EscapeDataString(location)}");
        }

        await Shell.Current.GoToAsync($"AddEditTodoPage?{string.Join("&", queryParts)}");
    }

    private async Task LoadWeatherAsync()
    {
        await ExecuteAsync(async () =>
        {
            ResetData();
            StatusMessage = _localizer.Get("Weather_Loading");

            var options = new WeatherQueryOptions
            {
                City = City,
                Adcode = Adcode,
                Extended = UseExtended,
                Forecast = UseForecast,
                Hourly = UseHourly,
                Minutely = UseMinutely,
                Indices = UseIndices
            };

            var raw = await _weatherService.GetWeatherRawAsync(options);
            // Stored before the blank check, so a failed load also clears what a later language
            // change would reparse.
            _lastRawResponse = raw;
            if (string.IsNullOrWhiteSpace(raw))
            {
                StatusMessage = _localizer.Get("Weather_LoadFailed");
                return;
            }

            ParseResponse(raw);
        }, true);
    }

    private void ParseResponse(string raw)
    {
        // Needed here as well as in LoadWeatherAsync, because OnLanguageChanged calls this method
        // directly and the collections must not collect duplicates.
        ResetData();

        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;

        // These root keys are read as sections below, so the loop leaves them out of the current
        // details. The comparison ignores case.
        var sectionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "forecast",
            "hourly",
            "minutely",
            "indices"
        };

        foreach (var property in root.EnumerateObject())
        {
            if (sectionNames.Contains(property.Name))
                continue;

            // Nested objects are flattened into "parent / child" entries, and arrays are dropped
            // (see AddDetail).
            AddDetail(property.Name, property.Value, CurrentDetails);
        }

        var locationTitle = BuildLocationTitle(root);
        // DefaultWeatherLocation is set only once, from the first reply that yields a title. Later
        // searches leave it unchanged, and it serves as the last fallback for reminders.
        if (string.IsNullOrWhiteSpace(DefaultWeatherLocation) && !string.IsNullOrWhiteSpace(locationTitle))
        {
            DefaultWeatherLocation = locationTitle;
        }

        LocationTitle = string.IsNullOrWhiteSpace(locationTitle)
            ? _localizer.Get("Weather_LocationFallback")
            : locationTitle;

        CurrentSummary = BuildSummary(root);
        // Current data counts as present when there is at least one detail row or a non-empty
        // summary.
        HasCurrent = CurrentDetails.Count > 0 || !string.IsNullOrWhiteSpace(CurrentSummary);

        if (root.TryGetProperty("forecast", out var forecastArray) && forecastArray.ValueKind == JsonValueKind.Array)
        {
            BuildSectionItems(forecastArray, ForecastItems, _localizer.Get("Weather_SectionForecast"));
        }

        if (root.TryGetProperty("hourly", out var hourlyArray) && hourlyArray.ValueKind == JsonValueKind.Array)
        {
            BuildSectionItems(hourlyArray, HourlyItems, _localizer.Get("Weather_SectionHourly"));
        }

        if (root.TryGetProperty("minutely", out var minutelyArray) && minutelyArray.ValueKind == JsonValueKind.Array)
        {
            BuildSectionItems(minutelyArray, MinutelyItems, _localizer.Get("Weather_SectionMinutely"));
        }

        if (root.TryGetProperty("indices", out var indicesArray) && indicesArray.ValueKind == JsonValueKind.Array)
        {
            BuildSectionItems(indicesArray, IndicesItems, _localizer.Get("Weather_SectionIndices"));
        }

        HasForecast = ForecastItems.Count > 0;
        HasHourly = HourlyItems.Count > 0;
        HasMinutely = MinutelyItems.Count > 0;
        HasIndices = IndicesItems.Count > 0;

        // A report time takes priority over every other status, even when every section came out
        // empty.
        var reportTime = GetPrimitiveValue(root, "report_time");
        if (!string.IsNullOrWhiteSpace(reportTime))
        {
            StatusMessage = _localizer.Format("Weather_UpdatedAtFormat", reportTime);
            return;
        }

        if (!HasCurrent && !HasForecast && !HasHourly && !HasMinutely && !HasIndices)
        {
            // "message" is preferred to "error", and the service text is shown as it is, without
            // localizing.
            var message = GetPrimitiveValue(root, "message") ?? GetPrimitiveValue(root, "error");
            StatusMessage = string.IsNullOrWhiteSpace(message)
                ? _localizer.Get("Weather_NoData")
                : message;
            return;
        }

        StatusMessage = _localizer.Get("Weather_Loaded");
    }

    private void ResetData()
    {
        CurrentDetails.Clear();
        ForecastItems.Clear();
        HourlyItems.Clear();
        MinutelyItems.Clear();
        IndicesItems.Clear();
        // Shows a localized placeholder instead of an empty title until a reply is parsed.
        LocationTitle = _localizer.Get("Weather_InfoFallback");
        CurrentSummary = string.Empty;
        HasCurrent = false;
        HasForecast = false;
        HasHourly = false;
        HasMinutely = false;
        HasIndices = false;
    }

    /// <summary>
    /// Returns only the root's "district" value, or null when it is absent or not a primitive.
    /// </summary>
    private string? BuildLocationTitle(JsonElement root)
    {
        var province = GetPrimitiveValue(root, "province");
        var city = GetPrimitiveValue(root, "city");
        var district = GetPrimitiveValue(root, "district");
        return district;
    }

    /// <summary>
    /// Joins the non-blank parts with " | ". For example, weather "Sunny", temperature 25 and
    /// humidity 40 give "Sunny | 25 C | " followed by the localized humidity text. The result is
    /// empty when all three are missing.
    /// </summary>
    private string? BuildSummary(JsonElement root)
    {
        var weather = GetPrimitiveValue(root, "weather");
        var temperature = GetPrimitiveValue(root, "temperature");
        var humidity = GetPrimitiveValue(root, "humidity");

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(weather))
            parts.Add(weather);
        if (!string.IsNullOrWhiteSpace(temperature))
            parts.Add($"{temperature} C");
        if (!string.IsNullOrWhiteSpace(humidity))
            parts.Add(_localizer.Format("Weather_SummaryHumidityFormat", humidity));

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Returns null for a missing key and for object, array or null values. A number keeps its raw
    /// JSON text, so 25.0 stays "25.0". Booleans become "True" or "False", not localized.
    /// </summary>
    private static string? GetPrimitiveValue(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value))
            return null;

        if (value.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null)
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Flattens a value into key/value rows. Each level's key is passed through ResolveLabel and
    /// joined to the parent with " / ", so {"wind":{"speed":3}} adds the row "wind / speed" = "3",
    /// using localized labels where they exist. Null values are skipped, and so are arrays at any
    /// depth.
    /// </summary>
    private void AddDetail(string key, JsonElement value, ObservableCollection<WeatherKeyValue> target, string? prefix = null)
    {
        if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
            return;

        var displayKey = ResolveLabel(key);
        var fullKey = string.IsNullOrWhiteSpace(prefix) ? displayKey : $"{prefix} / {displayKey}";

        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    AddDetail(property.Name, property.Value, target, fullKey);
                }
                break;
            case JsonValueKind.Array:
                break;
            default:
                target.Add(new WeatherKeyValue
                {
                    Key = fullKey,
                    Value = ToDisplay(value)
                });
                break;
        }
    }

    private void BuildSectionItems(JsonElement array, ObservableCollection<WeatherSectionItem> target, string sectionName)
    {
        // The counter starts at 1 and rises for every element, including elements that use a real
        // title. The third untitled element is therefore named "<section> 3".
        var index = 1;
        foreach (var item in array.EnumerateArray())
        {
            var fallbackTitle = $"{sectionName} {index}";
            var (title, titleField) = GetItemTitle(item, fallbackTitle);

            var section = new WeatherSectionItem
            {
                Title = title
            };

            if (item.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in item.EnumerateObject())
                {
                    // The field used as the title is left out of the details, so it is not shown
                    // twice.
                    if (!string.IsNullOrWhiteSpace(titleField)
                        && string.Equals(property.Name, titleField, StringComparison.OrdinalIgnoreCase))
                        continue;

                    AddDetail(property.Name, property.Value, section.Details);
                }
            }
            else
            {
                // A non-object element, such as a bare number, becomes a single row under the
                // localized "Weather_Value" label.
                section.Details.Add(new WeatherKeyValue
                {
                    Key = _localizer.Get("Weather_Value"),
                    Value = ToDisplay(item)
                });
            }

            target.Add(section);
            index++;
        }
    }

    /// <summary>
    /// The order sets priority: the first candidate that is present, primitive and non-blank
    /// becomes the title.
    /// </summary>
    private static readonly string[] TitleCandidates = ["date", "fx_date", "day", "week", "weekday", "time", "fx_time", "datetime", "timestamp", "hour"];

    /// <summary>
    /// Returns the chosen field name with the title so the caller can skip that field. A null field
    /// means the fallback title was used.
    /// </summary>
    private static (string Title, string? TitleField) GetItemTitle(JsonElement element, string fallbackTitle)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var candidate in TitleCandidates)
            {
                if (!element.TryGetProperty(candidate, out var property))
                    continue;

                if (property.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null)
                    continue;

                var value = property.ValueKind == JsonValueKind.String
                    ? property.GetString()
                    : property.ToString();

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return (value, candidate);
                }
            }
        }

        return (fallbackTitle, null);
    }

    /// <summary>
    /// Looks up "WeatherKey_&lt;key&gt;", for example "WeatherKey_humidity". A result equal to that
    /// resource key is treated as not found, and the raw JSON key is shown instead.
    /// </summary>
    private string ResolveLabel(string key)
    {
        var resourceKey = $"WeatherKey_{key}";
        var value = _localizer.Get(resourceKey);
        return string.Equals(value, resourceKey, StringComparison.Ordinal)
            ? key
            : value;
    }

    /// <summary>
    /// Unlike GetPrimitiveValue, this localizes booleans with the Weather_True and Weather_False
    /// resources. Numbers keep their raw JSON text.
    /// </summary>
    private string ToDisplay(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => _localizer.Get("Weather_True"),
            JsonValueKind.False => _localizer.Get("Weather_False"),
            _ => value.ToString() ?? string.Empty
        };
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Reparsing the stored reply rebuilds every label, section name and status in the new
        // language without a network call.
        if (!string.IsNullOrWhiteSpace(_lastRawResponse))
        {
            try
            {
                ParseResponse(_lastRawResponse);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                ResetData();
                StatusMessage = _localizer.Get("Weather_LoadFailed");
            }
            return;
        }

        // With no stored reply there is nothing to translate, so only the hint text is refreshed.
        ResetData();
        StatusMessage = _localizer.Get("Weather_SearchHint");
    }
}
