namespace TodoReminderApp.Helpers;

public static class TimeZoneHelper
{
    /// <summary>
    /// The local zone's IANA id (e.g. "Asia/Shanghai"), which the server understands on every
    /// platform; a Windows id without an IANA match is sent as it is.
    /// </summary>
    public static string GetLocalTimeZoneId()
    {
        var local = TimeZoneInfo.Local;
        if (local.HasIanaId)
        {
            return local.Id;
        }

        return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var ianaId) ? ianaId : local.Id;
    }
}
