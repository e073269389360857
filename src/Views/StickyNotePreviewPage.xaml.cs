/*
 * Shows a page whose web view displays an HTML document built from the render-state JSON passed to
 * the constructor.
 */
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using TodoReminderApp.Services;

namespace TodoReminderApp.Views;

public partial class StickyNotePreviewPage : ContentPage
{
    private readonly string _renderStateJson;

    public StickyNotePreviewPage(string renderStateJson)
    {
        InitializeComponent();
        _renderStateJson = renderStateJson;
        // Not awaited, so the constructor returns at once and the web view gets its source only
        // once building finishes.
        _ = InitializeDocumentAsync();
    }

    private async Task InitializeDocumentAsync()
    {
        PreviewWebView.Source = await StickyNotePreviewHtmlDocumentBuilder.BuildAsync(_renderStateJson);
    }

    private void OnPreviewWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
    }
}
