/*
 * Launch activity of a MAUI Android app. On creation it starts a notification foreground service,
 * sends the user to the exact-alarm settings screen on Android 12+ when exact alarms are not
 * allowed, and switches the window to edge-to-edge drawing. It then handles notification
 * permission: a runtime request on Android 13+, or on older versions a dialog shown at most once,
 * gated by a stored preference flag. On each resume it asks UpdateService to continue a pending
 * install.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using System.Diagnostics;
using Application = Android.App.Application;
using TodoReminderApp.Services;
using TodoReminderApp.Platforms.Android;

namespace TodoReminderApp
{
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        /// <summary>
        /// Preferences key for the older-Android dialog; once it is true, the dialog never appears
        /// again, even if notifications stay off.
        /// </summary>
        private const string NotificationPromptedKey = "notification_permission_prompted";

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // 启动前台服务保活
            StartForegroundService();

            // 申请精确闹钟权限（Android 12+）
            RequestExactAlarmPermission();

            // 启用边到边显示
            Google.Android.Material.Internal.EdgeToEdgeUtils.ApplyEdgeToEdge(this.Window, true);
            // Android 10+: don't auto-contrast status bar icons with content
            if (OperatingSystem.IsAndroidVersionAtLeast(29))
            {
                Window!.StatusBarContrastEnforced = false;
                Window!.NavigationBarContrastEnforced = false;
            }

            // 请求通知权限（Android 13+）
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
            {
                if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.PostNotifications) != Android.Content.PM.Permission.Granted)
                {
                    // Runs only while the permission is not granted, so this prompt can recur on
                    // every launch until the user allows it.
                    ActivityCompat.RequestPermissions(this, new string[] { Manifest.Permission.PostNotifications }, 99999998);
                }
            }
            else
            {
                // Android 12 及以下，弹窗提示开启消息通知（每次启动都检查）
                TryShowNotificationEnableDialog();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Runs each time the activity returns to the foreground, including after the user
            // comes back from a settings screen this activity opened.
            TodoReminderApp.Services.UpdateService.TryResumePendingInstall();
        }

        /// <summary>
        /// 检查并弹窗提示开启通知权限（每次启动检查，仅首次弹窗）
        /// </summary>
        private void TryShowNotificationEnableDialog()
        {
            // Returns before the flag is read or written, so a user who turns notifications off
            // later still gets the single prompt.
            if (IsNotificationEnabled(this))
                return;

            // 仅首次弹窗
            if (Microsoft.Maui.Storage.Preferences.Get(NotificationPromptedKey, false))
                return;

            // The flag is stored before the dialog appears, so dismissing it with cancel still
            // counts as the one allowed prompt.
            Microsoft.Maui.Storage.Preferences.Set(NotificationPromptedKey, true);
            ShowNotificationEnableDialog();
        }

        private void ShowNotificationEnableDialog()
        {
            new Android.App.AlertDialog.Builder(this)
                .SetTitle("开启消息通知")
                .SetMessage("为了不错过提醒，请在系统设置中开启消息通知。")
                .SetPositiveButton("去设置", (s, e) =>
                {
                    // The package extra makes the settings screen open this app's own notification
                    // page instead of a general list.
                    var intent = new Intent("android.settings.APP_NOTIFICATION_SETTINGS");
                    intent.PutExtra("android.provider.extra.APP_PACKAGE", this.PackageName);
                    this.StartActivity(intent);
                })
                .SetNegativeButton("取消", (s, e) => { })
                .Show();
        }

        public bool IsNotificationEnabled(Android.Content.Context context)
        {
            return NotificationManagerCompat.From(context).AreNotificationsEnabled();
        }

        private void RequestExactAlarmPermission()
        {
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.S) // Android 12+
            {
                var alarmManager = GetSystemService(AlarmService) as AlarmManager;
                // If the service lookup yields null or exact alarms are already allowed, nothing
                // is shown; otherwise the settings screen opens on every launch until the user
                // grants it.
                if (alarmManager != null && !alarmManager.CanScheduleExactAlarms())
                {
                    Intent intent = new Intent("android.settings.REQUEST_SCHEDULE_EXACT_ALARM");
                    StartActivity(intent);
                }
            }
        }

        private void StartForegroundService()
        {
            Intent serviceIntent = new Intent(this, typeof(NotificationForegroundService));
            // From API 26 a background-started service must be started as a foreground service,
            // and the service is expected to call StartForeground promptly.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                StartForegroundService(serviceIntent);
            }
            else
            {
                StartService(serviceIntent);
            }
        }

        private void RequestIgnoreBatteryOptimization()
        {
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                var pm = GetSystemService(PowerService) as Android.OS.PowerManager;
                var packageName = PackageName;
                
                if (pm != null && !pm.IsIgnoringBatteryOptimizations(packageName))
                {
                    Intent intent = new Intent("android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS");
                    // The package: URI names this app, so the system dialog asks about exempting
                    // this app only.
                    intent.SetData(Android.Net.Uri.Parse($"package:{packageName}"));
                    StartActivity(intent);
                }
            }
        }
    }
}
