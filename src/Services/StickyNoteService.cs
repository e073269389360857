using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// The user's sticky notes, kept on the app server. One instance is shared, so the list and the
/// editor hear the same NotesChanged, raised after every create, update and delete.
/// </summary>
public class StickyNoteService
{
    private static readonly Regex RootedSource = new("(src\\s*=\\s*[\"'])/(?!/)", RegexOptions.IgnoreCase);
    private static readonly Regex ImageTag = new("<img\\b", RegexOptions.IgnoreCase);
    private static readonly Regex AnyTag = new("<[^>]*>");
    private static readonly Regex Spaces = new("\\s+");

    private readonly IApiService _apiService;
    private readonly string _serverOrigin;
    private IReadOnlyList<StickyNote> _notes = Array.Empty<StickyNote>();
    private StickyNote? _selection;

    public StickyNoteService(IApiService apiService, IConfiguration config)
    {
        _apiService = apiService;
        // The server gives image addresses from its root ("/api/StickyNote/images/..."); they are
        // shown from the origin of the API address.
        _serverOrigin = Uri.TryCreate(config["BaseUrlApi"], UriKind.Absolute, out var baseUri)
            ? baseUri.GetLeftPart(UriPartial.Authority)
            : string.Empty;
    }

    public event EventHandler? NotesChanged;

    private static string ZoneQuery => "timeZoneId=" + Uri.EscapeDataString(TimeZoneHelper.GetLocalTimeZoneId());

    /// <summary>
    /// Every note of the user. When the server can't answer, the notes last loaded are returned,
    /// so a failed reload never throws or empties the calendar.
    /// </summary>
    public async Task<IReadOnlyList<StickyNote>> GetAllAsync()
    {
        var result = await _apiService.GetAsync<ApiResponse<List<StickyNote>>>($"StickyNote?{ZoneQuery}");
        if (result?.Success == true && result.Data is not null)
        {
            _notes = result.Data;
        }

        return _notes;
    }

    /// <summary>
    /// The note from the server; if the server can't answer (anything but "not found"), the
    /// remembered selection with that id.
    /// </summary>
    public async Task<StickyNote?> GetByIdAsync(Guid id)
    {
        var result = await _apiService.GetAsync<ApiResponse<StickyNote>>($"StickyNote/{id:D}?{ZoneQuery}");
        if (result?.Success == true)
        {
            return result.Data;
        }

        return result?.Code != 404 && _selection?.Id == id ? _selection : null;
    }

    /// <summary>
    /// Keeps the note the user picked in the list for the editor that opens next.
    /// </summary>
    public void RememberSelection(StickyNote note) => _selection = note;

    /// <summary>
    /// Creates the note when <paramref name="id"/> is null, otherwise updates it. Throws with the
    /// server's message when it is refused.
    /// </summary>
    public async Task<StickyNote> SaveAsync(Guid? id, DateTime noteDate, string title, string contentHtml)
    {
        var body = new { noteDate = noteDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), title, contentHtml };
        var result = id is null
            ? await _apiService.PostAsync<ApiResponse<StickyNote>>($"StickyNote?{ZoneQuery}", body)
            : await _apiService.PutAsync<ApiResponse<StickyNote>>($"StickyNote/{id:D}?{ZoneQuery}", body);
        var note = EnsureSuccess(result);
        _selection = note;
        NotesChanged?.Invoke(this, EventArgs.Empty);
        return note;
    }

    /// <summary>
    /// False when the server refuses or can't be reached; the note then stays.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid id)
    {
        var result = await _apiService.DeleteAsync<ApiResponse<object>>($"StickyNote/{id:D}");
        if (result?.Success != true)
        {
            return false;
        }

        ApplyDeletedNote(id);
        return true;
    }

    /// <summary>
    /// Forgets a note already deleted on the server (by this service or by the page's own request)
    /// and announces the change.
    /// </summary>
    public void ApplyDeletedNote(Guid id)
    {
        _notes = _notes.Where(item => item.Id != id).ToList();
        if (_selection?.Id == id)
        {
            _selection = null;
        }

        NotesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uploads an image file and returns its name and the full address it is shown from. Throws
    /// when the server refuses it.
    /// </summary>
    public async Task<StickyNoteImage> UploadImageAsync(string fileName, byte[] content)
    {
        var result = await _apiService.PostAsync<ApiResponse<StickyNoteImage>>(
            "StickyNote/upload-image",
            new { fileName, contentBase64 = Convert.ToBase64String(content) });
        var image = EnsureSuccess(result);
        return image.ImageUrl.StartsWith('/') ? image with { ImageUrl = _serverOrigin + image.ImageUrl } : image;
    }

    /// <summary>
    /// Image sources given from the server's root ("/api/...") become full addresses, because the
    /// pages are loaded from HTML strings and have no base address of their own.
    /// </summary>
    public string NormalizeContentHtmlForDisplay(string? contentHtml)
    {
        return RootedSource.Replace(contentHtml ?? string.Empty, "$1" + _serverOrigin + "/");
    }

    /// <summary>
    /// The title, or else the start of the text, or else a placeholder in the current language.
    /// </summary>
    public static string GetDisplayTitle(StickyNote note, LocalizationService localizer)
    {
        if (!string.IsNullOrWhiteSpace(note.Title))
        {
            return note.Title.Trim();
        }

        var text = GetPreviewText(note, 40);
        return text.Length > 0 ? text : localizer.IsEnglish ? "Untitled note" : "无标题便签";
    }

    /// <summary>
    /// The content as plain text on one line, cut to <paramref name="maxLength"/> characters with an
    /// ellipsis.
    /// </summary>
    public static string GetPreviewText(StickyNote note, int maxLength)
    {
        var text = Spaces.Replace(WebUtility.HtmlDecode(AnyTag.Replace(note.ContentHtml ?? string.Empty, " ")), " ").Trim();
        return text.Length <= maxLength ? text : text[..maxLength].TrimEnd() + "…";
    }

    public static int GetImageCount(StickyNote note) => ImageTag.Matches(note.ContentHtml ?? string.Empty).Count;

    private static T EnsureSuccess<T>(ApiResponse<T>? result)
    {
        if (result?.Success == true && result.Data is not null)
        {
            return result.Data;
        }

        throw new InvalidOperationException(string.IsNullOrWhiteSpace(result?.Message)
            ? LocalizationService.Instance.Get("Common_Error")
            : result.Message);
    }
}
