/*
 * Holds the sticky-notes page's calendar state (selected day, displayed month, week or month mode)
 * together with a snapshot of all notes, and turns that state into anonymous objects for a
 * rendered view. Notes come from StickyNoteService through LoadAsync and are reloaded whenever the
 * service raises NotesChanged. Each navigation method changes the dates or mode and raises
 * StateChanged, so listeners can rebuild through BuildRenderState or BuildPreviewRenderStateAsync.
 * Labels and date formats switch between English and Chinese by reading the localizer's IsEnglish
 * flag each time a state object is built.
 */
using System.Globalization;
using Microsoft.Maui.Devices;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels;

public sealed class StickyNotesViewModel : BaseViewModel
{
    /// <summary>
    /// The two view-mode values; NormalizeCalendarView maps every input to one of them, choosing
    /// month only on a case-insensitive match.
    /// </summary>
    private const string WeekViewMode = "week";
    private const string MonthViewMode = "month";

    private readonly StickyNoteService _stickyNoteService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Starts empty so BuildRenderState works before LoadAsync has run. It is always replaced as a
    /// whole list and never edited in place.
    /// </summary>
    private IReadOnlyList<StickyNote> _notes = Array.Empty<StickyNote>();
    private DateTime _selectedDate = DateTime.Today;
    /// <summary>
    /// Every code path that writes this field leaves it on the first day of a month: GetMonthStart,
    /// AddMonths on a first-of-month, or JumpMonthAsync with day 1.
    /// </summary>
    private DateTime _displayMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private string _calendarViewMode = WeekViewMode;

    /// <summary>
    /// Subscribes to the shared localizer and to the note service, so language changes and note
    /// changes outside this view model both end in StateChanged.
    /// </summary>
    public StickyNotesViewModel(StickyNoteService stickyNoteService)
    {
        _stickyNoteService = stickyNoteService;
        Title = PageTitle;
        _localizer.LanguageChanged += OnLanguageChanged;
        _stickyNoteService.NotesChanged += OnNotesChanged;
    }

    public event EventHandler? StateChanged;

    public string PageTitle => _localizer.IsEnglish ? "Notes" : "便签笔记";

    public DateTime SelectedDate => _selectedDate.Date;

    /// <summary>
    /// Replaces the whole note snapshot and then notifies listeners inside the base class's
    /// ExecuteAsync wrapper.
    /// </summary>
    public async Task LoadAsync()
    {
        await ExecuteAsync(async () =>
        {
            _notes = await _stickyNoteService.GetAllAsync();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }, true);
    }

    /// <summary>
    /// The time part is dropped, so picking the same day again at a different time does nothing and
    /// raises no event. The displayed month follows the new date: selecting 3 Feb while January is
    /// shown moves the grid to 1 Feb.
    /// </summary>
    public Task SetSelectedDateAsync(DateTime date)
    {
        var normalizedDate = date.Date;
        if (_selectedDate.Date == normalizedDate)
        {
            return Task.CompletedTask;
        }

        _selectedDate = normalizedDate;
        _displayMonth = GetMonthStart(normalizedDate);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always forces week mode. An offset of -1 from Wednesday 3 Jan gives Wednesday 27 Dec, and
    /// the displayed month becomes 1 Dec.
    /// </summary>
    public Task NavigateWeekAsync(int weekOffset)
    {
        _calendarViewMode = WeekViewMode;
        _selectedDate = _selectedDate.AddDays(weekOffset * 7).Date;
        _displayMonth = GetMonthStart(_selectedDate);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The check runs after normalising, so asking for "Month" while already in month mode is a
    /// no-op. Week view is drawn around the selected date, so entering it re-anchors the displayed
    /// month to that date; entering month view keeps the month already shown.
    /// </summary>
    public Task SetCalendarViewAsync(string view)
    {
        var normalizedView = NormalizeCalendarView(view);
        if (string.Equals(_calendarViewMode, normalizedView, StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        _calendarViewMode = normalizedView;
        if (IsWeekView(_calendarViewMode))
        {
            _displayMonth = GetMonthStart(_selectedDate);
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Week mode moves the selected date by whole weeks. Month mode moves the displayed month
    /// instead and only moves the selected date when it falls outside that month. Example: selected
    /// 31 Jan, offset 1 gives display 1 Feb, and the selection becomes 1 Feb, not an invalid 31
    /// Feb.
    /// </summary>
    public Task NavigatePeriodAsync(int offset, string view)
    {
        _calendarViewMode = NormalizeCalendarView(view);
        if (IsWeekView(_calendarViewMode))
        {
            _selectedDate = _selectedDate.AddDays(offset * 7).Date;
            _displayMonth = GetMonthStart(_selectedDate);
        }
        else
        {
            _displayMonth = _displayMonth.AddMonths(offset);
            if (_selectedDate.Month != _displayMonth.Month || _selectedDate.Year != _displayMonth.Year)
            {
                _selectedDate = new DateTime(_displayMonth.Year, _displayMonth.Month, 1);
            }
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A month outside 1..12 is ignored and raises no event. The year is clamped into 1970..2100
    /// and the day is cut to the target month's length: selected 31 Mar, jump to February 2023,
    /// gives min(31, 28) = 28 Feb 2023.
    /// </summary>
    public Task JumpMonthAsync(int year, int month)
    {
        if (month < 1 || month > 12)
        {
            return Task.CompletedTask;
        }

        var clampedYear = Math.Clamp(year, 1970, 2100);
        _displayMonth = new DateTime(clampedYear, month, 1);
        var day = Math.Min(_selectedDate.Day, DateTime.DaysInMonth(clampedYear, month));
        _selectedDate = new DateTime(clampedYear, month, day);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the service. GetLoadedNoteById below searches only the in-memory snapshot and returns
    /// null when the id is not in it.
    /// </summary>
    public Task<StickyNote?> GetNoteByIdAsync(Guid id)
    {
        return _stickyNoteService.GetByIdAsync(id);
    }

    public StickyNote? GetLoadedNoteById(Guid id)
    {
        return _notes.FirstOrDefault(item => item.Id == id);
    }

    public void RememberSelection(StickyNote note)
    {
        _stickyNoteService.RememberSelection(note);
    }

    public Task<bool> DeleteNoteAsync(Guid id)
    {
        return _stickyNoteService.DeleteAsync(id);
    }

    /// <summary>
    /// Removes a note from the local snapshot without reloading. Guid.Empty and ids that are not
    /// loaded return early, so the service is not told and no StateChanged is raised.
    /// </summary>
    public void ApplyDeletedNote(Guid id)
    {
        if (id == Guid.Empty)
        {
            return;
        }

        var remaining = _notes.Where(item => item.Id != id).ToList();
        // Equal counts mean no note matched the id.
        if (remaining.Count == _notes.Count)
        {
            return;
        }

        _notes = remaining;
        _stickyNoteService.ApplyDeletedNote(id);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds the state for previewing one note. It is computed synchronously and wrapped in a
    /// finished Task; the content HTML goes through the service's display normalisation.
    /// </summary>
    public Task<object> BuildPreviewRenderStateAsync(StickyNote note)
    {
        var theme = TimepageThemeCatalog.GetPreferredTheme();
        var title = StickyNoteService.GetDisplayTitle(note, _localizer);
        var dateLabel = note.NoteDate.ToString(_localizer.IsEnglish ? "MMM d, yyyy" : "yyyy年M月d日", CultureInfo.CurrentUICulture);
        var updatedLabel = _localizer.IsEnglish
            ? "Updated " + note.UpdatedAt.ToString("MMM d HH:mm", CultureInfo.CurrentUICulture)
            : "更新于 " + note.UpdatedAt.ToString("M月d日 HH:mm", CultureInfo.CurrentUICulture);

        object state = new
        {
            Labels = new
            {
                Close = _localizer.Get("Common_Close")
            },
            Theme = new
            {
                Key = theme.Key,
                Variables = theme.ToMainCssVariables()
            },
            Note = new
            {
                Title = title,
                DateLabel = dateLabel,
                UpdatedLabel = updatedLabel,
                ContentHtml = _stickyNoteService.NormalizeContentHtmlForDisplay(note.ContentHtml)
            }
        };

        return Task.FromResult(state);
    }

    /// <summary>
    /// Builds the full page state: week strip, six-week month grid, the selected day's note list,
    /// all notes, theme colours and localised labels. It reads the fields only and changes no
    /// state.
    /// </summary>
    public object BuildRenderState()
    {
        var theme = TimepageThemeCatalog.GetPreferredTheme();
        var monthStart = GetMonthStart(_displayMonth);
        // The last day of the displayed month, so its Day is the month length: February 2024 ends
        // on the 29th, giving 29 month dates.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        var monthDates = Enumerable.Range(0, monthEnd.Day)
            .Select(offset => monthStart.AddDays(offset).Date)
            .ToList();
        // Steps back to the Monday on or before the 1st. If the month starts on a Thursday, the
        // offset is 3 and the grid begins three days earlier in the previous month.
        var gridStart = monthStart.AddDays(-GetMondayOffset(monthStart.DayOfWeek));
        var weekStart = GetMondayWeekStart(_selectedDate);
        var weekDates = Enumerable.Range(0, 7)
            .Select(offset => weekStart.AddDays(offset).Date)
            .ToList();
        // The selected day's notes, with the most recently updated first and ties broken by newest
        // creation time.
        var selectedDayNotes = _notes
            .Where(item => item.NoteDate.Date == _selectedDate.Date)
            .OrderByDescending(item => item.UpdatedAt)
            .ThenByDescending(item => item.CreatedAt)
            .ToList();

        var weekDays = weekDates.Select(date =>
        {
            // Each cell recounts across the whole snapshot, so cost grows with days shown times
            // notes loaded.
            var noteCount = GetNoteCountForDate(date);
            var isSelected = date == _selectedDate.Date;
            var isToday = date == DateTime.Today;
            return new
            {
                Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                WeekdayLabel = BuildWeekdayLabel(date),
                Day = date.Day,
                CountLabel = noteCount > 0 ? noteCount.ToString(CultureInfo.CurrentUICulture) : string.Empty,
                IsToday = isToday,
                IsSelected = isSelected,
                Surface = GetSurfaceColor(noteCount, theme),
                Border = isSelected ? theme.Accent : isToday ? theme.AccentSoft : theme.Border,
                Text = theme.Text,
                Muted = theme.Muted
            };
        }).ToList();
        // The week total is the sum of the seven daily counts.
        var weekNoteCount = weekDates.Sum(GetNoteCountForDate);

        // Always 42 cells, six rows of seven. Any month fits, since at most 6 leading days plus 31
        // days is 37.
        var monthCells = Enumerable.Range(0, 42).Select(offset =>
        {
            var date = gridStart.AddDays(offset).Date;
            var noteCount = GetNoteCountForDate(date);
            // Padding days from the neighbouring months are flagged so they get outside colours
            // and muted text.
            var isCurrentMonth = date.Month == monthStart.Month && date.Year == monthStart.Year;
            var isSelected = date == _selectedDate.Date;
            var isToday = date == DateTime.Today;
            return new
            {
                Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Day = date.Day,
                CountLabel = noteCount > 0 ? noteCount.ToString(CultureInfo.CurrentUICulture) : string.Empty,
                IsCurrentMonth = isCurrentMonth,
                IsToday = isToday,
                Surface = GetSurfaceColor(noteCount, isCurrentMonth, theme),
                Border = isSelected ? theme.Accent : isToday ? theme.AccentSoft : "transparent",
                Text = GetDayTextColor(isCurrentMonth, theme),
                Muted = isCurrentMonth ? theme.Muted : theme.Border
            };
        }).ToList();
        // Counts only real days of the displayed month, not the padding cells in the grid.
        var monthNoteCount = monthDates.Sum(GetNoteCountForDate);

        var weekdayLabels = _localizer.IsEnglish
            ? new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }
            : new[] { "一", "二", "三", "四", "五", "六", "日" };

        // "window" only on Windows devices that are not phones; everything else gets "modal".
        return new
        {
            Presentation = OperatingSystem.IsWindows() && DeviceInfo.Idiom != DeviceIdiom.Phone ? "window" : "modal",
            View = new
            {
                Mode = _calendarViewMode
            },
            Labels = new
            {
                EmptyTitle = _localizer.IsEnglish ? "No notes for this day" : "当天暂无便签",
                EmptyDescription = _localizer.IsEnglish ? "Use the add button in the top-right corner to create a sticky note." : "点击右上角添加按钮创建新的便签。",
                Preview = _localizer.IsEnglish ? "Preview" : "悬浮预览",
                Open = _localizer.IsEnglish ? "Open" : "打开",
                Delete = _localizer.IsEnglish ? "Delete" : "删除",
                DeleteTitle = _localizer.IsEnglish ? "Delete note" : "删除便签",
                DeleteMessage = _localizer.IsEnglish ? "This note will be permanently deleted." : "这条便签将被永久删除。",
                Today = _localizer.IsEnglish ? "Today" : "今天",
                Images = _localizer.IsEnglish ? "Images" : "图片",
                WeekView = _localizer.IsEnglish ? "Week view" : "周视图",
                MonthView = _localizer.IsEnglish ? "Month view" : "月视图",
                JumpToMonth = _localizer.IsEnglish ? "Jump to month" : "跳转到月份",
                JumpToMonthHint = _localizer.IsEnglish ? "Choose a year first, then jump straight to the month you want to review." : "先选年，再直接跳到要查看的月份。",
                PreviewTitle = _localizer.IsEnglish ? "Sticky note preview" : "便签悬浮预览",
                Close = _localizer.Get("Common_Close"),
                MonthNames = BuildMonthNames()
            },
            Theme = new
            {
                Key = theme.Key,
                Variables = theme.ToMainCssVariables()
            },
            Calendar = new
            {
                Culture = CultureInfo.CurrentUICulture.Name,
                IsEnglish = _localizer.IsEnglish,
                ViewMode = _calendarViewMode,
                SelectedDate = _selectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DisplayMonth = _displayMonth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Colors = new
                {
                    Border = theme.Border,
                    Text = theme.Text,
                    Muted = theme.Muted,
                    Accent = theme.Accent,
                    AccentSoft = theme.AccentSoft,
                    EmptySurface = theme.EmptySurface,
                    OutsideSurface = theme.OutsideSurface,
                    SuccessSurface = theme.SuccessSurface,
                    WarningSurface = theme.WarningSurface,
                    BusySurface = theme.BusySurface
                },
                Notes = _notes.Select(note => new
                {
                    Id = note.Id.ToString("D"),
                    Title = StickyNoteService.GetDisplayTitle(note, _localizer),
                    Preview = StickyNoteService.GetPreviewText(note, 140),
                    Date = note.NoteDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    UpdatedAt = note.UpdatedAt,
                    ImageCount = StickyNoteService.GetImageCount(note),
                    HasImages = StickyNoteService.GetImageCount(note) > 0
                }).ToList()
            },
            Month = new
            {
                Title = monthStart.ToString(_localizer.IsEnglish ? "MMMM yyyy" : "yyyy年M月", CultureInfo.CurrentUICulture),
                Description = _localizer.IsEnglish ? "Month view gives you the full note density at a glance while keeping day selection instant." : "月视图会一屏展示当月便签密度，同时保留快速选日能力。",
                Hint = _localizer.IsEnglish ? "Tap any date cell to open that day's note stack, or tap the title to jump between months." : "点击任意日期可切换到当日便签，点击标题可快速跳月。",
                WeekdayLabels = weekdayLabels,
                Year = monthStart.Year,
                Month = monthStart.Month,
                Days = monthCells,
                Badge = BuildMonthBadge(monthStart, monthNoteCount)
            },
            Week = new
            {
                Title = BuildWeekTitle(weekDates[0], weekDates[weekDates.Count - 1]),
                Description = _localizer.IsEnglish ? "Compact week view mirrors the new Timepage strip and keeps more space for your notes." : "紧凑周视图已对齐新版 Timepage 的简化周条，为下方便签列表留出更多空间。",
                Hint = _localizer.IsEnglish ? "Tap any day in the strip to jump to that note stack." : "点击上方任意日期，可立即切换到对应的便签列表。",
                Badge = BuildWeekBadge(weekNoteCount),
                Days = weekDays
            },
            Day = new
            {
                Date = _selectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Title = _selectedDate.ToString(_localizer.IsEnglish ? "dddd, MMM d" : "M月d日 dddd", CultureInfo.CurrentUICulture),
                Summary = selectedDayNotes.Count > 0
                    ? _localizer.IsEnglish ? $"{selectedDayNotes.Count} notes scheduled" : $"共 {selectedDayNotes.Count} 条便签"
                    : _localizer.IsEnglish ? "Nothing pinned on this day" : "这一天还没有便签",
                Notes = selectedDayNotes.Select(note => new
                {
                    Id = note.Id.ToString("D"),
                    Title = StickyNoteService.GetDisplayTitle(note, _localizer),
                    Preview = StickyNoteService.GetPreviewText(note, 140),
                    DateLabel = note.NoteDate.ToString(_localizer.IsEnglish ? "MMM d" : "M月d日", CultureInfo.CurrentUICulture),
                    UpdatedLabel = note.UpdatedAt.ToString(_localizer.IsEnglish ? "MMM d HH:mm" : "M月d日 HH:mm", CultureInfo.CurrentUICulture),
                    ImageCount = StickyNoteService.GetImageCount(note),
                    HasImages = StickyNoteService.GetImageCount(note) > 0
                }).ToList()
            }
        };
    }

    /// <summary>
    /// Compares date parts only, so a note's time of day does not affect which cell it counts
    /// toward.
    /// </summary>
    private int GetNoteCountForDate(DateTime date)
    {
        return _notes.Count(item => item.NoteDate.Date == date.Date);
    }

    /// <summary>
    /// In English the start date shows a year only when the week crosses a year boundary: "Dec 30,
    /// 2024 - Jan 5, 2025" versus "Jan 6 - Jan 12, 2025". The Chinese form shows no year.
    /// </summary>
    private string BuildWeekTitle(DateTime weekStart, DateTime weekEnd)
    {
        if (_localizer.IsEnglish)
        {
            if (weekStart.Year != weekEnd.Year)
            {
                return weekStart.ToString("MMM d, yyyy", CultureInfo.CurrentUICulture) + " - " + weekEnd.ToString("MMM d, yyyy", CultureInfo.CurrentUICulture);
            }

            return weekStart.ToString("MMM d", CultureInfo.CurrentUICulture) + " - " + weekEnd.ToString("MMM d, yyyy", CultureInfo.CurrentUICulture);
        }

        return weekStart.ToString("M月d日", CultureInfo.CurrentUICulture) + " - " + weekEnd.ToString("M月d日", CultureInfo.CurrentUICulture);
    }

    /// <summary>
    /// The count is inserted as-is, with no singular form for one note.
    /// </summary>
    private string BuildWeekBadge(int weekNoteCount)
    {
        return _localizer.IsEnglish
            ? $"{weekNoteCount} notes this week"
            : $"本周 {weekNoteCount} 条便签";
    }

    private string BuildMonthBadge(DateTime monthStart, int monthNoteCount)
    {
        if (_localizer.IsEnglish)
        {
            return $"{monthNoteCount} notes in {monthStart.ToString("MMMM", CultureInfo.CurrentUICulture)}";
        }

        return $"{monthStart.ToString("M月", CultureInfo.CurrentUICulture)} 共 {monthNoteCount} 条便签";
    }

    /// <summary>
    /// Uses the culture's abbreviated weekday name and upper-cases it only for English.
    /// </summary>
    private string BuildWeekdayLabel(DateTime date)
    {
        var label = date.ToString("ddd", CultureInfo.CurrentUICulture);
        return _localizer.IsEnglish
            ? label.ToUpper(CultureInfo.CurrentUICulture)
            : label;
    }

    /// <summary>
    /// .NET's AbbreviatedMonthNames has 13 entries, the last usually empty, so blanks are dropped
    /// before checking for exactly 12. Otherwise all twelve names come from GetFallbackMonthName.
    /// </summary>
    private string[] BuildMonthNames()
    {
        var names = CultureInfo.CurrentUICulture.DateTimeFormat.AbbreviatedMonthNames
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Take(12)
            .ToArray();
        if (names.Length == 12)
        {
            return names;
        }

        return Enumerable.Range(1, 12).Select(GetFallbackMonthName).ToArray();
    }

    /// <summary>
    /// Week-strip cells always use the in-month colours.
    /// </summary>
    private static string GetSurfaceColor(int noteCount, TimepageThemeDefinition theme)
    {
        return GetSurfaceColor(noteCount, true, theme);
    }

    /// <summary>
    /// Colour bands by count: 0 gives empty (or outside for padding days), 1-2 success, 3-5
    /// warning, 6 or more busy. For example, 4 notes gives the warning surface.
    /// </summary>
    private static string GetSurfaceColor(int noteCount, bool isCurrentMonth, TimepageThemeDefinition theme)
    {
        if (noteCount <= 0)
        {
            return isCurrentMonth ? theme.EmptySurface : theme.OutsideSurface;
        }

        if (noteCount <= 2)
        {
            return theme.SuccessSurface;
        }

        if (noteCount <= 5)
        {
            return theme.WarningSurface;
        }

        return theme.BusySurface;
    }

    private static string GetDayTextColor(bool isCurrentMonth, TimepageThemeDefinition theme)
    {
        return isCurrentMonth ? theme.Text : theme.Muted;
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so Sunday gives -1 and becomes 6. A Sunday therefore belongs
    /// to the week that started the Monday before; Sunday 7 Jan maps to Monday 1 Jan.
    /// </summary>
    private static DateTime GetMondayWeekStart(DateTime date)
    {
        var offset = (int)date.DayOfWeek - 1;
        if (offset < 0)
        {
            offset += 7;
        }

        return date.Date.AddDays(-offset);
    }

    private static DateTime GetMonthStart(DateTime date)
    {
        return new DateTime(date.Year, date.Month, 1);
    }

    /// <summary>
    /// Same Monday-first rule as GetMondayWeekStart, returned as the number of days since Monday
    /// (Monday 0 through Sunday 6).
    /// </summary>
    private static int GetMondayOffset(DayOfWeek dayOfWeek)
    {
        var offset = (int)dayOfWeek - 1;
        return offset >= 0 ? offset : offset + 7;
    }

    /// <summary>
    /// Any value other than "month", null included, counts as week view.
    /// </summary>
    private static bool IsWeekView(string view)
    {
        return string.Equals(NormalizeCalendarView(view), WeekViewMode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null or unknown value compares unequal and falls through to week mode.
    /// </summary>
    private static string NormalizeCalendarView(string view)
    {
        return string.Equals(view, MonthViewMode, StringComparison.OrdinalIgnoreCase)
            ? MonthViewMode
            : WeekViewMode;
    }

    /// <summary>
    /// Refreshes the title in the new language; labels are rebuilt on the next render because they
    /// are read at build time.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Title = PageTitle;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reloads the whole note list rather than patching it, then notifies listeners.
    /// </summary>
    private async void OnNotesChanged(object? sender, EventArgs e)
    {
        _notes = await _stickyNoteService.GetAllAsync();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The fixed year only supplies a valid date in the wanted month; day 1 exists in every month.
    /// </summary>
    private string GetFallbackMonthName(int month)
    {
        var date = new DateTime(2000, month, 1);
        return date.ToString(_localizer.IsEnglish ? "MMM" : "M月", CultureInfo.CurrentUICulture);
    }
}
