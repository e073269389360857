/*
 * A page that only loads its XAML; the app shows it for four seconds at startup.
 */
using Microsoft.Maui.Controls;
using System.Threading;
using TodoReminderApp.Services;
using Microsoft.Extensions.DependencyInjection;

namespace TodoReminderApp.Views
{
    public partial class SplashScreen : ContentPage
    {
        private readonly Timer _timer;

        public SplashScreen()
        {
            InitializeComponent();
        }
    }
}
