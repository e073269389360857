using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;
using TodoReminderApp.Helpers;

namespace TodoReminderApp.Views;

public partial class AddEditTodoPage : ContentPage
{
    /// <summary>
    /// The view model is the binding context: Shell hands it the route's query (TodoId,
    /// WeatherReminder, ...), and the overview sets its TodoId or RemindTime before pushing.
    /// </summary>
    public AddEditTodoPage(AddEditTodoViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    /// <summary>
    /// Each pop is guarded by its stack count: a navigation stack must hold more than its root
    /// page, and a modal stack at least one page. With no stack to pop and no Shell, nothing
    /// happens.
    /// </summary>
    private async Task CloseAsync()
    {
        // Prefer the page's own navigation, then fall back to the Shell's stacks.
        if (Navigation?.NavigationStack is { Count: > 1 })
            await Navigation.PopAsync();
        else if (Navigation?.ModalStack is { Count: > 0 })
            await Navigation.PopModalAsync();
        else if (Shell.Current?.Navigation?.ModalStack is { Count: > 0 })
            await Shell.Current.Navigation.PopModalAsync();
        else if (Shell.Current?.Navigation?.NavigationStack is { Count: > 1 })
            await Shell.Current.Navigation.PopAsync();
        else if (Shell.Current is not null)
            await Shell.Current.GoToAsync("..");
    }
}
