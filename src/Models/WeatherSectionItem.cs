using System.Collections.ObjectModel;

namespace TodoReminderApp.Models;

/// <summary>
/// One entry of a weather section (a forecast day, an hour, an index) with its flattened fields.
/// </summary>
public class WeatherSectionItem
{
    public string Title { get; set; } = string.Empty;
    public ObservableCollection<WeatherKeyValue> Details { get; } = [];
}
