using Microsoft.Maui.Controls;

namespace TodoReminderApp.Views;

public partial class WeatherForecastPage : ContentPage
{
    /// <summary>
    /// Sets no BindingContext; the XAML bindings need one assigned from outside.
    /// </summary>
    public WeatherForecastPage()
    {
        InitializeComponent();
    }
}
