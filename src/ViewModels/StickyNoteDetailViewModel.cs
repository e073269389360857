using System.Globalization;
using System.Text.Json;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels;

/// <summary>
/// The note editor: an existing note, or a new one for a day, saved from the editor page's state.
/// </summary>
public sealed class StickyNoteDetailViewModel : BaseViewModel
{
    private static readonly JsonSerializerOptions EditorJsonOptions = new(JsonSerializerDefaults.Web);

    private static readonly FilePickerFileType ImageFileTypes = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        [DevicePlatform.Android] = ["image/*"],
        [DevicePlatform.iOS] = ["public.image"],
        [DevicePlatform.MacCatalyst] = ["public.image"],
        [DevicePlatform.WinUI] = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"]
    });

    private readonly StickyNoteService _stickyNoteService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private StickyNote _note = new() { NoteDate = DateTime.Today };
    private bool _isInitialized;
    private Guid? _noteId;
    private DateTime? _noteDate;

    public StickyNoteDetailViewModel(StickyNoteService stickyNoteService)
    {
        _stickyNoteService = stickyNoteService;
    }

    private bool IsNew => _note.Id == Guid.Empty;

    /// <summary>
    /// Loads the note, or starts a new one for the day (today when none is given). The page calls
    /// this on every appearance, the image picker's return included; the same arguments keep what
    /// is already loaded.
    /// </summary>
    public async Task InitializeAsync(Guid? noteId, DateTime? noteDate)
    {
        if (_isInitialized && _noteId == noteId && _noteDate == noteDate)
        {
            return;
        }

        _isInitialized = true;
        _noteId = noteId;
        _noteDate = noteDate;
        var note = noteId is Guid id ? await _stickyNoteService.GetByIdAsync(id) : null;
        _note = note ?? new StickyNote { NoteDate = (noteDate ?? DateTime.Today).Date };
        UpdateTitle();
    }

    public Task<object> BuildRenderStateAsync()
    {
        var theme = TimepageThemeCatalog.GetPreferredTheme();
        object state = new
        {
            IsNew,
            Theme = new
            {
                Key = theme.Key,
                Variables = theme.ToMainCssVariables()
            },
            Labels = new
            {
                TitlePlaceholder = _localizer.IsEnglish ? "Title" : "标题",
                ContentPlaceholder = _localizer.IsEnglish ? "Write your note..." : "写点什么...",
                Date = _localizer.IsEnglish ? "Date" : "日期",
                InsertImage = _localizer.IsEnglish ? "Insert image" : "插入图片"
            },
            Note = new
            {
                Id = IsNew ? string.Empty : _note.Id.ToString("D"),
                Title = _note.Title,
                NoteDate = _note.NoteDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ContentHtml = _stickyNoteService.NormalizeContentHtmlForDisplay(_note.ContentHtml)
            }
        };

        return Task.FromResult(state);
    }

    /// <summary>
    /// Saves the editor's state { title, contentHtml, noteDate }; a missing date keeps the note's
    /// day. Throws with the message to show when the state can't be read or the server refuses.
    /// </summary>
    public async Task SaveFromJsonAsync(string json)
    {
        EditorState? state = null;
        try
        {
            state = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<EditorState>(json, EditorJsonOptions);
        }
        catch (JsonException)
        {
        }

        if (state is null)
        {
            throw new InvalidOperationException(_localizer.IsEnglish ? "The editor's content could not be read." : "无法读取编辑器内容。");
        }

        var noteDate = DateTime.TryParse(state.NoteDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.Date
            : _note.NoteDate;
        _note = await _stickyNoteService.SaveAsync(IsNew ? null : _note.Id, noteDate, state.Title?.Trim() ?? string.Empty, state.ContentHtml ?? string.Empty);
        UpdateTitle();
    }

    /// <summary>
    /// Lets the user pick an image file and uploads it; null when the picker is cancelled. Throws
    /// when the upload fails.
    /// </summary>
    public async Task<StickyNoteImage?> PickImageAsync()
    {
        var file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = _localizer.IsEnglish ? "Choose an image" : "选择图片",
            FileTypes = ImageFileTypes
        });
        if (file is null)
        {
            return null;
        }

        // The pickers hand back a local file (Android and iOS copy the pick into the cache), so
        // it is read by its path.
        var content = await File.ReadAllBytesAsync(file.FullPath);
        return await _stickyNoteService.UploadImageAsync(file.FileName, content);
    }

    private void UpdateTitle()
    {
        Title = IsNew
            ? _localizer.IsEnglish ? "New Note" : "新建便签"
            : _localizer.IsEnglish ? "Edit Note" : "编辑便签";
    }

    private sealed record EditorState(string? Title, string? ContentHtml, string? NoteDate);
}
