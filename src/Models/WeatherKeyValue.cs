/*
 * A plain key and value text pair, both empty by default.
 */
namespace TodoReminderApp.Models
{
    public class WeatherKeyValue
    {
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
