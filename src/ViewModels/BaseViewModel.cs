/*
 * Supplies view models with change notification: SetProperty stores a value and raises
 * PropertyChanged only when the value differs. ExecuteAsync runs an async operation under an
 * optional busy flag and turns any exception into a logged message and an error alert.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        private bool _isBusy;
        private string _title = string.Empty;

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with the default equality comparer and returns true only on a real change,
        /// which lets callers raise notifications for dependent properties. The property name is
        /// supplied by CallerMemberName.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected async Task ExecuteAsync(Func<Task> operation, bool showBusy = true)
        {
            // With showBusy set, a call made while already busy is dropped. Without it, the
            // operation always runs and IsBusy is left alone.
            if (showBusy && IsBusy)
                return;

            try
            {
                if (showBusy)
                    IsBusy = true;

                await operation();
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown: the message is written to the console and shown in
                // an alert with an OK button.
                Console.WriteLine($"Operation error: {ex.Message}");
                var localizer = TodoReminderApp.Services.LocalizationService.Instance;
                await Application.Current?.MainPage?.DisplayAlert(
                    localizer.Get("Common_Error"),
                    ex.Message,
                    localizer.Get("Common_Ok"));
            }
            finally
            {
                if (showBusy)
                    IsBusy = false;
            }
        }
    }
}
