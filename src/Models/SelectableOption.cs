namespace TodoReminderApp.Models;

/// <summary>
/// A picker entry: the code sent or saved, and the text shown.
/// </summary>
public class SelectableOption
{
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    public override string ToString() => DisplayName;
}
