namespace TodoReminderApp.Models;

/// <summary>
/// A sticky note pinned to a calendar day, as the server keeps it. ContentHtml is the editor's
/// HTML and may hold images by address.
/// </summary>
public class StickyNote
{
    public Guid Id { get; set; }
    public DateTime NoteDate { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ContentHtml { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// An image uploaded for a note: its file name and the address the editor shows it from.
/// </summary>
public record StickyNoteImage(string FileName, string ImageUrl);
