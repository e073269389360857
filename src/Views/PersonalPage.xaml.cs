using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

/// <summary>
/// The profile: user and membership, invite code, language and todo layout, reminder settings,
/// notification channels and AI access, all from the shared PersonalViewModel.
/// </summary>
public partial class PersonalPage : ContentPage
{
    private readonly PersonalViewModel _viewModel;

    public PersonalPage(PersonalViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.LoadData();
    }

    private async void OnRedeemCenterClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync(nameof(RedemptionCenterPage));
    }

    /// <summary>
    /// The switch follows the view model one way; only a change the user made (a value that
    /// differs from the view model's) is saved, not the echo of a load.
    /// </summary>
    private async void OnManagedAiDefaultToggled(object? sender, ToggledEventArgs e)
    {
        if (e.Value != _viewModel.UseManagedAiDefault)
        {
            await _viewModel.HandleManagedAiDefaultChangedAsync(e.Value);
        }
    }
}
