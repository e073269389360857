/*
 * A MAUI content page whose layout comes from its paired XAML markup.
 */
using System;
using Microsoft.Maui.Controls;

namespace TodoReminderApp.Views;

public partial class TrayPopup : ContentPage
{
    public TrayPopup()
    {
        // Builds the XAML-declared controls; named elements are null before this runs.
        InitializeComponent();
    }

    public void OnViewClicked(object sender, EventArgs e)
    {
    }
}
