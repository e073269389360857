namespace TodoReminderApp.Models;

/// <summary>
/// A push channel as NotificationChannelCatalog describes it: its type key, texts, icon and the
/// settings fields it needs.
/// </summary>
public class NotificationChannelDefinition
{
    public string Type { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string IconSource { get; set; } = string.Empty;
    public bool ClientSideOnly { get; set; }
    public IReadOnlyList<NotificationFieldDefinition> Fields { get; set; } = [];
}

/// <summary>
/// One settings field of a channel; the first of its Options is a choice field's default.
/// </summary>
public class NotificationFieldDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Placeholder { get; set; } = string.Empty;
    public string Hint { get; set; } = string.Empty;
    public bool Required { get; set; }
    public NotificationFieldInputType InputType { get; set; }
    public IReadOnlyList<SelectableOption> Options { get; set; } = [];
    public bool RequiresAppForwardingEnabled { get; set; }
}

public enum NotificationFieldInputType
{
    Text,
    Secret,
    Number,
    Toggle,
    Multiline,
    Choice
}
