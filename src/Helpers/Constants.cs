namespace TodoReminderApp.Helpers;

public static class Constants
{
    public const string AuthTokenKey = "auth_token";
    public const string CurrentUserIsProKey = "current_user_is_pro";
    public const string CurrentUserKey = "current_user";

    public const string NotificationChannelId = "TodoReminder";
    public const string NotificationChannelName = "待办事项提醒";

    /// <summary>
    /// Priority levels run from 1 (low) to 3 (high); the two lookups below treat unknown values
    /// differently.
    /// </summary>
    public static class Priorities
    {
        public const int Low = 1;
        public const int Medium = 2;
        public const int High = 3;

        /// <summary>
        /// Returns the Chinese label; any value outside 1..3 gets the unknown-priority label.
        /// </summary>
        public static string GetPriorityText(int priority)
        {
            return priority switch
            {
                High => "高优先级",
                Medium => "中等优先级",
                Low => "低优先级",
                _ => "未知优先级"
            };
        }

        /// <summary>
        /// Returns the English name; an unknown value reads as Medium instead of failing.
        /// </summary>
        public static string GetPriorityString(int priority)
        {
            return priority switch
            {
                High => "High",
                Medium => "Medium",
                Low => "Low",
                _ => "Medium"
            };
        }
    }

    public static class TodoStatus
    {
        public const string Pending = "Pending";
        public const string Completed = "Completed";
    }
}
