namespace TodoReminderApp.Models;

/// <summary>
/// Which app notifications this device forwards through the notification channels (stored locally).
/// </summary>
public class AppForwardingSettings
{
    public bool Enabled { get; set; }
    public bool AutoDismissNotifications { get; set; }
    public bool OnlyWhenLocked { get; set; }
    public bool OnlyForwardSmsApplications { get; set; }
    public bool ForwardSelectedApplicationsOnly { get; set; }
    public List<string>? SelectedApplicationPackages { get; set; } = [];
    public List<SelectedApplicationInfo>? SelectedApplications { get; set; } = [];
}

/// <summary>An app on the forwarding whitelist.</summary>
public class SelectedApplicationInfo
{
    public string AppName { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
}

/// <summary>An app installed on the device.</summary>
public class InstalledApplicationInfo
{
    public string AppName { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public bool IsSystemApp { get; set; }
}

/// <summary>A row of the installed-app picker; IsSelected is the row's check box.</summary>
public class AppPackageListItem
{
    public string AppName { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public bool IsSystemApp { get; set; }
    public string AppTypeText { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
}
