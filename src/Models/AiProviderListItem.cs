/*
 * Holds display data for one provider row, plus selection, enabled and detail-open flags. Its
 * properties raise no change notification, so a changed value shows only when the row is rebound
 * or replaced.
 */
namespace TodoReminderApp.Models;

/// <summary>
/// A row of the provider picker on the profile page.
/// </summary>
public class AiProviderListItem
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string IconSource { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
    public bool IsEnabled { get; set; }
    public bool CanOpenDetail { get; set; }
}
