using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

/// <summary>
/// The native list of notification channels with their state; a row opens its detail page.
/// </summary>
public partial class NotificationChannelsPage : ContentPage
{
    private readonly NotificationChannelsViewModel _viewModel;

    public NotificationChannelsPage(NotificationChannelsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }

    /// <summary>
    /// Each appearance reloads, so a channel saved on the detail page shows its new state.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.LoadAsync();
    }
}
