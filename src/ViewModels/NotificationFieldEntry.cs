/*
 * One editable field on the channel detail page, holding the definition's fixed metadata and a
 * single string Value that every input kind shares. ToggleValue and SelectedOption are views over
 * Value: the toggle parses Value as a bool and writes "true" or "false", and the choice view keeps
 * SelectedOption on the option whose Code equals Value. Setting Value re-runs
 * RefreshSelectedOption and raises ToggleValue, so every view stays in step. The Is* flags let the
 * page show the control that matches InputType.
 */
using System.Collections.Generic;
using System.Linq;
using TodoReminderApp.Models;

namespace TodoReminderApp.ViewModels
{
    public sealed class NotificationFieldEntry : BaseViewModel
    {
        private string _value = string.Empty;
        private SelectableOption? _selectedOption;

        public string Key { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Placeholder { get; init; } = string.Empty;
        public string Hint { get; init; } = string.Empty;
        public bool Required { get; init; }
        public NotificationFieldInputType InputType { get; init; }
        public IReadOnlyList<SelectableOption> Options { get; init; } = System.Array.Empty<SelectableOption>();

        public string Value
        {
            get => _value;
            set
            {
                // SetProperty only reports real changes, and each side assigns the other only when
                // the strings differ. Together these stop Value and SelectedOption from updating
                // each other forever.
                if (SetProperty(ref _value, value))
                {
                    RefreshSelectedOption();
                    OnPropertyChanged(nameof(ToggleValue));
                }
            }
        }

        public bool ToggleValue
        {
            // Text that cannot be parsed, such as "", "yes" or "1", reads as false. The parse
            // ignores case, so "True" reads as true.
            get => bool.TryParse(Value, out var boolValue) && boolValue;
            set
            {
                var normalized = value ? "true" : "false";
                // The comparison is case-sensitive, so switching on while Value is "True" rewrites
                // it as "true".
                if (!string.Equals(Value, normalized))
                    Value = normalized;
            }
        }

        public SelectableOption? SelectedOption
        {
            get => _selectedOption;
            set
            {
                // Assigning null clears the selection but leaves Value unchanged.
                if (SetProperty(ref _selectedOption, value) && value != null && !string.Equals(Value, value.Code))
                    Value = value.Code;
            }
        }

        public bool IsText => InputType == NotificationFieldInputType.Text;
        public bool IsSecret => InputType == NotificationFieldInputType.Secret;
        public bool IsNumber => InputType == NotificationFieldInputType.Number;
        public bool IsToggle => InputType == NotificationFieldInputType.Toggle;
        public bool IsMultiline => InputType == NotificationFieldInputType.Multiline;
        public bool IsChoice => InputType == NotificationFieldInputType.Choice;

        public void RefreshSelectedOption()
        {
            if (Options.Count == 0)
            {
                // With no options the selection is cleared and Value is left alone.
                _selectedOption = null;
                OnPropertyChanged(nameof(SelectedOption));
                return;
            }

            // If no option code matches Value, the first option is shown selected and its code is
            // written into Value, so the saved value matches the displayed choice.
            _selectedOption = Options.FirstOrDefault(option => string.Equals(option.Code, Value))
                              ?? Options.FirstOrDefault();
            // _selectedOption is written directly, bypassing its setter, so the change notice must
            // be raised here.
            OnPropertyChanged(nameof(SelectedOption));
            if (_selectedOption != null && !string.Equals(Value, _selectedOption.Code))
                Value = _selectedOption.Code;
        }
    }
}
