/*
 * Backs a page bound to PersonalViewModel: it reloads the view model's data whenever the page
 * appears, and turns button taps and web view events into view model calls and localized alerts.
 * Saving a payment QR asks a script in PayQrWebView for a PNG data URL, unwraps the JavaScript
 * result, decodes its base64 payload and passes the bytes to the view model. Hidden payment web
 * view navigations that PaymentLinkLauncher flags are cancelled and handed to it, and a returned
 * fallback URL is loaded back into that web view.
 */
using System.Text.Json;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class ProPersonalPage : ContentPage
{
    private readonly PersonalViewModel _viewModel;
    private readonly LocalizationService _localizer = LocalizationService.Instance;

    public ProPersonalPage(PersonalViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not only the first, so returning to the page reloads the data.
        await _viewModel.LoadData();
    }

    private async void OnSavePaymentQrClicked(object? sender, EventArgs e)
    {
        try
        {
            // The script yields an empty string when the page has not defined getQrPngDataUrl, so
            // a missing function shows the not-ready notice.
            var rawResult = await PayQrWebView.EvaluateJavaScriptAsync("(window.getQrPngDataUrl && window.getQrPngDataUrl()) || ''");
            var normalized = NormalizeJavaScriptResult(rawResult);
            if (!TryParseDataUrl(normalized, out var imageBytes))
            {
                await DisplayAlert(_localizer.Get("Common_Notice"), _localizer.Get("Plans_QrNotReady"), _localizer.Get("Common_Ok"));
                return;
            }

            var savedPath = await _viewModel.SaveCurrentQrImageAsync(imageBytes);
            await DisplayAlert(
                _localizer.Get("Common_Success"),
                string.IsNullOrWhiteSpace(savedPath)
                    ? _localizer.Get("Plans_QrSaved")
                    : _localizer.Format("Plans_QrSavedPathFormat", savedPath),
                _localizer.Get("Common_Ok"));
        }
        catch (Exception ex)
        {
            await DisplayAlert(
                _localizer.Get("Plans_SaveFailed"),
                ex.Message,
                _localizer.Get("Common_Ok"));
        }
    }

    private async void OnOpenWeChatScannerClicked(object? sender, EventArgs e)
    {
        var opened = await _viewModel.OpenWeChatScannerAsync();
        if (!opened)
        {
            await DisplayAlert(_localizer.Get("Common_Notice"), _localizer.Get("Plans_WeChatOpenFailed"), _localizer.Get("Common_Ok"));
        }
    }

    private async void OnHiddenPaymentWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (!PaymentLinkLauncher.RequiresExternalHandling(e.Url))
        {
            return;
        }

        // Set before the await because an async void handler returns to the WebView at its first
        // pending await, and the cancel flag is read then.
        e.Cancel = true;
        var result = await PaymentLinkLauncher.TryHandleAsync(e.Url);
        if (result.IsHandled)
        {
            e.Cancel = true;
            _viewModel.IsOpeningPayment = false;
            return;
        }

        if (!string.IsNullOrWhiteSpace(result.FallbackUrl))
        {
            e.Cancel = true;
            // Loading the fallback starts a new navigation, which raises Navigating and goes
            // through this check again.
            HiddenPaymentWebView.Source = new UrlWebViewSource
            {
                Url = result.FallbackUrl
            };
            return;
        }

        e.Cancel = true;
        _viewModel.IsOpeningPayment = false;
        await DisplayAlert(_localizer.Get("Common_Notice"), _localizer.Get("Plans_AlipayOpenFailed"), _localizer.Get("Common_Ok"));
    }

    private void OnHiddenPaymentWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        _viewModel.IsOpeningPayment = false;
    }

    private static string NormalizeJavaScriptResult(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var value = raw.Trim();
        // A JSON-quoted result such as "ab\/c" is unescaped to ab/c. If the JSON is invalid, only
        // the outer quotes are stripped.
        if (value.StartsWith('"') && value.EndsWith('"'))
        {
            try
            {
                return JsonSerializer.Deserialize<string>(value) ?? value.Trim('"');
            }
            catch
            {
                return value.Trim('"');
            }
        }

        return value;
    }

    private static bool TryParseDataUrl(string? dataUrl, out byte[] imageBytes)
    {
        imageBytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(dataUrl))
        {
            return false;
        }

        // Only the text after the first comma is decoded, and the media type is ignored. For
        // example, "x,AQID" yields bytes 1, 2 and 3, while "abc" or "abc," returns false.
        var commaIndex = dataUrl.IndexOf(',');
        if (commaIndex < 0 || commaIndex == dataUrl.Length - 1)
        {
            return false;
        }

        var base64Payload = dataUrl[(commaIndex + 1)..];
        try
        {
            imageBytes = Convert.FromBase64String(base64Payload);
            // A whitespace-only payload decodes to no bytes and counts as failure.
            return imageBytes.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
