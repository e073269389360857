using Microsoft.Maui.Controls;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class WeatherForecastPage : ContentPage
{
    private readonly WeatherForecastViewModel _viewModel;

    public WeatherForecastPage(WeatherForecastViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    /// <summary>
    /// The first appearance loads the weather (by the caller's address while City and Adcode are
    /// blank); later appearances keep what is shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.EnsureLoadedAsync();
    }
}
