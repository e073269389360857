using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

/// <summary>
/// One channel's switch and fields (route NotificationChannelDetailPage?ChannelType=...). The
/// view model is the binding context from the start, so Shell hands it the ChannelType query and
/// it loads itself.
/// </summary>
public partial class NotificationChannelDetailPage : ContentPage
{
    public NotificationChannelDetailPage(NotificationChannelDetailViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
