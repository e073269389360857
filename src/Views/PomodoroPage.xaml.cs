/*
 * Shows the Pomodoro screen bound to the view model passed to the constructor, forcing portrait
 * orientation while the page is visible and restoring the default orientation when it leaves.
 */
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class PomodoroPage
{
    public PomodoroPage(PomodoroViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await PageOrientationService.SetAsync(PageOrientationMode.Portrait);
    }

    protected override async void OnDisappearing()
    {
        await PageOrientationService.SetAsync(PageOrientationMode.Default);
        base.OnDisappearing();
    }
}
