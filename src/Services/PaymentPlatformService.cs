namespace TodoReminderApp.Services;

/// <summary>
/// How payment is presented on this device: desktops always show a QR code to scan with a phone;
/// on a phone WeChat shows a QR code and Alipay opens its link (in the app on Android, else in the
/// browser).
/// </summary>
public class PaymentPlatformService
{
    public bool IsDesktopPlatform
        => DeviceInfo.Current.Platform == DevicePlatform.WinUI || DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

    public bool ShouldDisplayPaymentQr(string channelCode)
        => IsDesktopPlatform || channelCode == "wechat";

    public bool ShouldOpenPaymentInAppWebView(string channelCode)
        => !ShouldDisplayPaymentQr(channelCode) && DeviceInfo.Current.Platform == DevicePlatform.Android;

    public bool CanOpenWeChatScanner(string channelCode)
        => !IsDesktopPlatform && channelCode == "wechat";

    /// <summary>Saves the PNG under the pictures folder (the app data folder where there is none); returns its path.</summary>
    public async Task<string?> SaveQrImageAsync(byte[] imageBytes, string fileName)
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        folder = string.IsNullOrEmpty(folder) ? FileSystem.AppDataDirectory : folder;
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName + ".png");
        await File.WriteAllBytesAsync(path, imageBytes);
        return path;
    }

    public async Task<bool> OpenWeChatScannerAsync()
    {
        try
        {
            return await Launcher.Default.TryOpenAsync("weixin://scanqrcode");
        }
        catch
        {
            return false;
        }
    }

    public Task OpenInBrowserAsync(string url)
        => Browser.Default.OpenAsync(url, BrowserLaunchMode.External);
}
