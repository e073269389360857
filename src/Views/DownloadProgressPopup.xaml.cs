/*
 * Shows a modal download-progress page with a bar, a percentage, megabyte counts and a localized
 * status line. Updates can come from any thread because they are queued onto the main thread. The
 * _isDownloading flag, set by UpdateProgress, decides whether cancelling asks for confirmation and
 * is passed to subscribers of both events. Each button raises its event, then pops the modal
 * without animation.
 */
using TodoReminderApp.Services;

namespace TodoReminderApp.Views;

public partial class DownloadProgressPopup : ContentPage
{
    /// <summary>
    /// Not raised if the user declines the cancel confirmation.
    /// </summary>
    public event Action<bool>? DownloadCancelled;
    public event Action<bool>? DownloadMinimized;
    
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Starts true, so cancelling before any progress report still asks for confirmation.
    /// </summary>
    private bool _isDownloading = true;

    public DownloadProgressPopup()
    {
        InitializeComponent();
        
        this.BackgroundColor = Colors.Transparent;
        
        ProgressBar.Progress = 0;
        ProgressLabel.Text = "0%";
        StatusLabel.Text = _localizer.Get("Download_Preparing");
        SizeLabel.Text = string.Empty;
    }

    public void UpdateProgress(double percentage, long bytesReceived = 0, long totalBytes = 0)
    {
        // Queued to the main thread so download code on background threads can call this.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The bar takes a 0–1 fraction, so 42.5 becomes 0.425 and the label reads "42.5%".
            ProgressBar.Progress = percentage / 100.0;
            ProgressLabel.Text = $"{percentage:F1}%";
            
            // Unknown or zero byte counts leave the previous size text in place.
            if (totalBytes > 0 && bytesReceived > 0)
            {
                // For example, 5,242,880 bytes gives 5.0MB.
                var mbReceived = bytesReceived / 1024.0 / 1024.0;
                var mbTotal = totalBytes / 1024.0 / 1024.0;
                SizeLabel.Text = $"{mbReceived:F1}MB / {mbTotal:F1}MB";
            }
            
            // A percentage of zero or below changes neither the status nor the flag, so the
            // preparing text stays.
            if (percentage >= 100)
            {
                StatusLabel.Text = _localizer.Get("Download_Completed");
                StatusLabel.TextColor = Colors.Green;
                CancelButton.TextColor = Colors.White; // Change cancel button to white when completed
                _isDownloading = false;
            }
            else if (percentage > 0)
            {
                StatusLabel.Text = _localizer.Get("Download_Downloading");
                StatusLabel.TextColor = Colors.Gray;
                _isDownloading = true;
            }
        });
    }

    public void UpdateStatus(string status, Color? color = null)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StatusLabel.Text = status;
            StatusLabel.TextColor = color ?? Colors.Gray;
        });
    }

    private async void OnMinimizeClicked(object? sender, EventArgs e)
    {
        DownloadMinimized?.Invoke(_isDownloading);
        await Navigation.PopModalAsync(false);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        // 如果正在下载，需要确认
        if (_isDownloading)
        {
            // DisplayAlert returns true only for the first button (OK).
            var confirm = await DisplayAlert(
                _localizer.Get("Download_CancelConfirmTitle"),
                _localizer.Get("Download_CancelConfirmMessage"),
                _localizer.Get("Common_Ok"),
                _localizer.Get("Download_KeepDownloading")
            );
            
            if (!confirm)
                return;
        }
        
        DownloadCancelled?.Invoke(_isDownloading);
        await Navigation.PopModalAsync(false);
    }

    private async void OnBackgroundClicked(object? sender, EventArgs e)
    {
        // Behaves the same as minimizing.
        DownloadMinimized?.Invoke(_isDownloading);
        await Navigation.PopModalAsync(false);
    }
    
    public void ShowBackgroundButton()
    {
    }

    public void HideBackgroundButton()
    {
    }
}
