/*
 * Holds update metadata deserialized from JSON: a version string and several download URLs. Each
 * property maps to a lowercase JSON name and defaults to an empty string when the JSON omits it.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Plugin.LocalNotification;
using TodoReminderApp.ViewModels;
namespace TodoReminderApp.Services;

// 更新信息类
public class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("apkurl")]
    public string ApkUrl { get; set; } = string.Empty;

    [JsonPropertyName("pcurl")]
    public string PcUrl { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;
}
