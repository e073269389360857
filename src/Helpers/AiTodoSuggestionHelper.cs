using TodoReminderApp.Models;

namespace TodoReminderApp.Helpers;

public static class AiTodoSuggestionHelper
{
    /// <summary>
    /// Each weekday is one bit flag, with Monday in the lowest bit, and a repeat mask ORs them
    /// together, so Monday plus Friday is 1 | 16 = 17. DayOfWeek numbers days differently (Sunday
    /// is 0), so always convert with ToWeekDayMask.
    /// </summary>
    public const int MondayMask = 1;
    public const int TuesdayMask = 2;
    public const int WednesdayMask = 4;
    public const int ThursdayMask = 8;
    public const int FridayMask = 16;
    public const int SaturdayMask = 32;
    public const int SundayMask = 64;

    /// <summary>
    /// Built once, and GetRepeatMonthDayOptions returns this same instance on every call. The range
    /// 1 to 31 matches the clamp in NormalizeRepeatMonthDay.
    /// </summary>
    private static readonly IReadOnlyList<int> MonthDayOptions = Enumerable.Range(1, 31).ToList();

    /// <summary>
    /// Code holds the RepeatMode member name, so a picked option can be parsed back to the enum.
    /// Only DisplayName depends on the language flag.
    /// </summary>
    public static IReadOnlyList<SelectableOption> CreateRepeatModeOptions(bool isEnglish)
    {
        return
        [
            new SelectableOption { Code = RepeatMode.Daily.ToString(), DisplayName = isEnglish ? "Daily" : "每天" },
            new SelectableOption { Code = RepeatMode.Weekly.ToString(), DisplayName = isEnglish ? "Weekly" : "每周" },
            new SelectableOption { Code = RepeatMode.Monthly.ToString(), DisplayName = isEnglish ? "Monthly" : "每月" },
            new SelectableOption { Code = RepeatMode.CustomInterval.ToString(), DisplayName = isEnglish ? "Custom interval" : "自定义重复" }
        ];
    }

    public static IReadOnlyList<int> GetRepeatMonthDayOptions()
    {
        return MonthDayOptions;
    }

    /// <summary>
    /// Builds a new item and leaves the input untouched. An undefined RepeatMode falls back to
    /// CustomInterval, and a negative interval becomes 0. A blank Id gets a fresh Guid on every
    /// call, so normalizing the same item twice gives different Ids unless the first result is
    /// kept.
    /// </summary>
    public static AiTodoSuggestionItem Normalize(AiTodoSuggestionItem item)
    {
        var remindTime = item.RemindTime;
        var repeatMode = Enum.IsDefined(typeof(RepeatMode), item.RepeatMode)
            ? item.RepeatMode
            : RepeatMode.CustomInterval;
        var repeatInterval = Math.Max(0, item.RepeatInterval);
        var repeatWeekDays = item.RepeatWeekDays;
        var repeatMonthDay = item.RepeatMonthDay;
        var isRepeated = item.IsRepeated;

        // A one-time item has every repeat field zeroed and its mode set to CustomInterval, so
        // leftover suggestion values never reach the request.
        if (!isRepeated)
        {
            repeatMode = RepeatMode.CustomInterval;
            repeatInterval = 0;
            repeatWeekDays = 0;
            repeatMonthDay = 0;
        }
        else
        {
            switch (repeatMode)
            {
                case RepeatMode.Daily:
                    // A daily repeat is stored as a fixed interval of 1440 minutes (one day),
                    // whatever interval was supplied.
                    repeatInterval = 1440;
                    repeatWeekDays = 0;
                    repeatMonthDay = 0;
                    break;
                case RepeatMode.Weekly:
                    repeatInterval = 0;
                    // An empty mask falls back to the reminder's own weekday, and the date then
                    // moves forward to the first selected day. For example, a Thursday time with
                    // mask Monday|Friday becomes the following Friday.
                    repeatWeekDays = NormalizeRepeatWeekDays(repeatWeekDays, remindTime.DayOfWeek);
                    repeatMonthDay = 0;
                    remindTime = AlignToRepeatWeekDay(remindTime, repeatWeekDays);
                    break;
                case RepeatMode.Monthly:
                    repeatInterval = 0;
                    repeatWeekDays = 0;
                    // A zero or negative day falls back to the reminder's day of month, and the
                    // result is clamped to 1..31, so 40 becomes 31.
                    repeatMonthDay = NormalizeRepeatMonthDay(repeatMonthDay, remindTime.Day);
                    break;
                default:
                    repeatWeekDays = 0;
                    repeatMonthDay = 0;
                    break;
            }
        }

        return new AiTodoSuggestionItem
        {
            Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id,
            Title = item.Title?.Trim() ?? string.Empty,
            RemindTime = remindTime,
            Description = item.Description?.Trim() ?? string.Empty,
            IsRepeated = isRepeated,
            RepeatMode = repeatMode,
            RepeatInterval = repeatInterval,
            RepeatWeekDays = repeatWeekDays,
            RepeatMonthDay = repeatMonthDay
        };
    }

    /// <summary>
    /// Returns an empty string when the item passes, otherwise the first failing message in the
    /// chosen language. The checks run on the normalized item, so the time compared with nowLocal
    /// is the weekly-aligned one, which can be up to six days later than the supplied time.
    /// </summary>
    public static string Validate(AiTodoSuggestionItem item, bool isEnglish, DateTime nowLocal)
    {
        var normalized = Normalize(item);

        if (string.IsNullOrWhiteSpace(normalized.Title))
        {
            return isEnglish
                ? "The todo title cannot be empty."
                : "待办标题不能为空。";
        }

        if (normalized.IsRepeated)
        {
            if (normalized.RepeatMode == RepeatMode.CustomInterval && normalized.RepeatInterval <= 0)
            {
                return isEnglish
                    ? $"The custom repeat interval for \"{normalized.Title}\" must be greater than 0 minutes."
                    : $"“{normalized.Title}” 的自定义重复间隔必须大于 0 分钟。";
            }

            if (normalized.RepeatMode == RepeatMode.Weekly && normalized.RepeatWeekDays == 0)
            {
                return isEnglish
                    ? $"Select at least one weekday for \"{normalized.Title}\"."
                    : $"“{normalized.Title}” 至少需要选择一个每周重复日。";
            }
        }

        // A time equal to now counts as past. nowLocal is compared as given, with no time-zone or
        // Kind conversion.
        if (normalized.RemindTime <= nowLocal)
        {
            return isEnglish
                ? $"The reminder time for \"{normalized.Title}\" must be in the future."
                : $"“{normalized.Title}” 的提醒时间必须晚于当前时间。";
        }

        return string.Empty;
    }

    /// <summary>
    /// Fields a suggestion does not carry are fixed: medium priority, no group, random and weather
    /// reminders off, and the local time zone id. An empty description is sent as null.
    /// </summary>
    public static TodoCreateRequest BuildCreateRequest(AiTodoSuggestionItem item)
    {
        var normalized = Normalize(item);

        return new TodoCreateRequest
        {
            Title = normalized.Title,
            Description = string.IsNullOrWhiteSpace(normalized.Description) ? null : normalized.Description,
            RemindTime = normalized.RemindTime,
            TimeZoneId = TimeZoneHelper.GetLocalTimeZoneId(),
            Priority = Constants.Priorities.Medium,
            GroupId = null,
            IsRepeated = normalized.IsRepeated,
            RepeatMode = normalized.RepeatMode,
            RepeatInterval = normalized.RepeatInterval,
            RepeatWeekDays = normalized.RepeatWeekDays,
            RepeatMonthDay = normalized.RepeatMonthDay,
            IsRandomReminder = false,
            RandomMinMinutes = 0,
            RandomMaxMinutes = 0,
            IsWeatherReminder = false,
            WeatherLocation = null,
            WeatherRainEnabled = false,
            WeatherRainCheckInterval = 0
        };
    }

    public static string BuildRepeatSummary(AiTodoSuggestionItem item, bool isEnglish)
    {
        var normalized = Normalize(item);
        if (!normalized.IsRepeated)
        {
            return isEnglish ? "One-time reminder" : "单次提醒";
        }

        return normalized.RepeatMode switch
        {
            RepeatMode.Daily => isEnglish ? "Repeats daily" : "每天重复",
            RepeatMode.Weekly => isEnglish
                ? $"Repeats weekly on {BuildWeekDayList(normalized.RepeatWeekDays, true)}"
                : $"每周重复：{BuildWeekDayList(normalized.RepeatWeekDays, false)}",
            RepeatMode.Monthly => isEnglish
                ? $"Repeats monthly on day {normalized.RepeatMonthDay}"
                : $"每月 {normalized.RepeatMonthDay} 号重复",
            _ => isEnglish
                ? $"Repeats every {normalized.RepeatInterval} minute(s)"
                : $"每隔 {normalized.RepeatInterval} 分钟重复"
        };
    }

    /// <summary>
    /// Only an exact 0 triggers the fallback; any nonzero mask is kept as it is.
    /// </summary>
    public static int NormalizeRepeatWeekDays(int repeatWeekDays, DayOfWeek fallbackDayOfWeek)
    {
        return repeatWeekDays == 0 ? ToWeekDayMask(fallbackDayOfWeek) : repeatWeekDays;
    }

    public static int NormalizeRepeatMonthDay(int repeatMonthDay, int fallbackDay)
    {
        return Math.Clamp(repeatMonthDay > 0 ? repeatMonthDay : fallbackDay, 1, 31);
    }

    /// <summary>
    /// Checks the given date and the six days after it, and keeps the first day whose flag is in
    /// the mask. The result keeps the original hour and minute, drops the seconds, and has
    /// Unspecified Kind. For example, Thursday 08:30:45 with mask 1 gives the next Monday at
    /// 08:30:00. A mask with no day bits returns remindTime unchanged.
    /// </summary>
    public static DateTime AlignToRepeatWeekDay(DateTime remindTime, int weekMask)
    {
        for (var offset = 0; offset < 7; offset++)
        {
            var candidate = remindTime.Date.AddDays(offset);
            if ((weekMask & ToWeekDayMask(candidate.DayOfWeek)) != 0)
            {
                return new DateTime(candidate.Year, candidate.Month, candidate.Day, remindTime.Hour, remindTime.Minute, 0);
            }
        }

        return remindTime;
    }

    public static int ToWeekDayMask(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Monday => MondayMask,
            DayOfWeek.Tuesday => TuesdayMask,
            DayOfWeek.Wednesday => WednesdayMask,
            DayOfWeek.Thursday => ThursdayMask,
            DayOfWeek.Friday => FridayMask,
            DayOfWeek.Saturday => SaturdayMask,
            DayOfWeek.Sunday => SundayMask,
            _ => 0
        };
    }

    /// <summary>
    /// Lists days from Monday to Sunday. A mask with no day bits yields a generic phrase instead of
    /// an empty string. English joins with a comma and space, Chinese with the enumeration comma.
    /// </summary>
    private static string BuildWeekDayList(int weekMask, bool isEnglish)
    {
        var values = new List<string>();
        AppendWeekDay(values, weekMask, MondayMask, isEnglish ? "Mon" : "周一");
        AppendWeekDay(values, weekMask, TuesdayMask, isEnglish ? "Tue" : "周二");
        AppendWeekDay(values, weekMask, WednesdayMask, isEnglish ? "Wed" : "周三");
        AppendWeekDay(values, weekMask, ThursdayMask, isEnglish ? "Thu" : "周四");
        AppendWeekDay(values, weekMask, FridayMask, isEnglish ? "Fri" : "周五");
        AppendWeekDay(values, weekMask, SaturdayMask, isEnglish ? "Sat" : "周六");
        AppendWeekDay(values, weekMask, SundayMask, isEnglish ? "Sun" : "周日");
        return values.Count == 0
            ? (isEnglish ? "the selected day" : "所选日期")
            : string.Join(isEnglish ? ", " : "、", values);
    }

    /// <summary>
    /// Tests that every bit of targetMask is set; with single-bit day flags this is the same as any
    /// overlap.
    /// </summary>
    private static void AppendWeekDay(ICollection<string> values, int weekMask, int targetMask, string text)
    {
        if ((weekMask & targetMask) == targetMask)
        {
            values.Add(text);
        }
    }
}
