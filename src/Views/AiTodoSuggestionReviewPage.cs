using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;

namespace TodoReminderApp.Views;

public sealed class AiTodoSuggestionReviewPage : ContentPage
{
    /// <summary>
    /// Editable items shown in the list. Deleting a card removes it from here, and every result
    /// snapshot is built from what remains, in list order.
    /// </summary>
    private readonly ObservableCollection<EditableAiTodoSuggestionItem> _items;
    /// <summary>
    /// Every completion goes through TrySetResult, so the first result wins and later attempts are
    /// ignored.
    /// </summary>
    private readonly TaskCompletionSource<AiTodoSuggestionReviewResult> _completionSource = new();
    private readonly bool _isEnglish;
    /// <summary>
    /// Null input becomes empty so the header label and the per-card copy button always have a
    /// string.
    /// </summary>
    private readonly string _originalInput;
    private readonly Label _countLabel;
    private readonly Label _emptyLabel;
    private readonly Button _addAllButton;
    /// <summary>
    /// Built once and handed to every editable item, so all cards' pickers share the same option
    /// instances.
    /// </summary>
    private readonly IReadOnlyList<SelectableOption> _repeatModeOptions;
    private readonly IReadOnlyList<int> _repeatMonthDayOptions;
    /// <summary>
    /// True only while CompleteAsync is popping the page. The pop triggers OnDisappearing, which
    /// checks this flag so it does not record a Cancel before CompleteAsync sets the real result.
    /// The flag also turns away a second button press during the pop.
    /// </summary>
    private bool _isClosing;

    public AiTodoSuggestionReviewPage(
        IEnumerable<AiTodoSuggestionItem> items,
        string userInput,
        string aiNote,
        bool isEnglish)
    {
        _isEnglish = isEnglish;
        _originalInput = userInput ?? string.Empty;
        _repeatModeOptions = AiTodoSuggestionHelper.CreateRepeatModeOptions(isEnglish);
        _repeatMonthDayOptions = AiTodoSuggestionHelper.GetRepeatMonthDayOptions();
        // Each suggestion is normalized and wrapped by FromSuggestion. The source sequence is
        // enumerated once here, so later changes to it are not seen by the page.
        _items = new ObservableCollection<EditableAiTodoSuggestionItem>(
            items.Select(item => EditableAiTodoSuggestionItem.FromSuggestion(item, isEnglish, _repeatModeOptions, _repeatMonthDayOptions)));

        BackgroundColor = Color.FromArgb("#F8FAFC");
        Padding = new Thickness(0);

        var titleLabel = new Label
        {
            Text = isEnglish ? "AI Todo Review" : "AI 待办预览",
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0F172A")
        };

        _countLabel = new Label
        {
            FontSize = 13,
            TextColor = Color.FromArgb("#2563EB")
        };

        var headerContent = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                titleLabel,
                _countLabel,
                CreateSectionLabel(isEnglish ? "Original Input" : "原始输入"),
                CreateBodyLabel(_originalInput)
            }
        };

        // The AI note section is added only when the note has visible text.
        if (!string.IsNullOrWhiteSpace(aiNote))
        {
            headerContent.Children.Add(CreateSectionLabel(isEnglish ? "AI Note" : "AI 说明"));
            headerContent.Children.Add(CreateBodyLabel(aiNote));
        }

        var headerFrame = new Frame
        {
            Margin = new Thickness(16, 16, 16, 12),
            Padding = new Thickness(16),
            CornerRadius = 18,
            BackgroundColor = Colors.White,
            BorderColor = Color.FromArgb("#DBEAFE"),
            HasShadow = false,
            Content = headerContent
        };

        _emptyLabel = new Label
        {
            Text = isEnglish ? "No todos left to add." : "当前没有可添加的待办。",
            FontSize = 14,
            TextColor = Color.FromArgb("#64748B"),
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(16, 8),
            IsVisible = false
        };

        // Rows are not selectable; actions go through per-card buttons. The CollectionView calls
        // BuildItemTemplate for each card it needs and sets that card's BindingContext to the row
        // item.
        var collectionView = new CollectionView
        {
            ItemsSource = _items,
            SelectionMode = SelectionMode.None,
            Margin = new Thickness(16, 0, 16, 0),
            ItemTemplate = new DataTemplate(BuildItemTemplate)
        };

        var cancelButton = new Button
        {
            Text = isEnglish ? "Cancel" : "取消",
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#0F172A"),
            BorderColor = Color.FromArgb("#CBD5E1"),
            BorderWidth = 1,
            CornerRadius = 14,
            Padding = new Thickness(16, 12)
        };
        cancelButton.Clicked += async (_, _) => await CompleteAsync(AiTodoSuggestionReviewAction.Cancel);

        _addAllButton = new Button
        {
            Text = isEnglish ? "Add All" : "全部添加",
            BackgroundColor = Color.FromArgb("#2563EB"),
            TextColor = Colors.White,
            CornerRadius = 14,
            Padding = new Thickness(16, 12)
        };
        _addAllButton.Clicked += OnAddAllClicked;

        // Two equal columns, with Cancel on the left and Add All on the right. Android gets a
        // larger bottom padding than other platforms.
        var footer = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12,
            Padding = new Thickness(16, 12, 16, (DeviceInfo.Current.Platform == DevicePlatform.Android) ? 60 : 48),
            BackgroundColor = Colors.White
        };
        footer.Add(cancelButton);
        Grid.SetColumn(_addAllButton, 1);
        footer.Add(_addAllButton);

        // Both children share one cell, so the empty label sits over the list area. UpdateUiState
        // makes the label visible only when no items remain.
        var listHost = new Grid
        {
            Children =
            {
                collectionView,
                _emptyLabel
            }
        };

        // The header and footer rows size to their content, and the list row takes the remaining
        // height.
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            Children =
            {
                headerFrame,
                listHost,
                footer
            }
        };

        Grid.SetRow(headerFrame, 0);
        Grid.SetRow(listHost, 1);
        Grid.SetRow(footer, 2);

        // Sets the count text and the empty and Add All state for the initial list. It must run
        // after both labels and the button have been created.
        UpdateUiState();
    }

    /// <summary>
    /// The caller shows the page modally and awaits this. The task completes once, with the first
    /// result recorded.
    /// </summary>
    public Task<AiTodoSuggestionReviewResult> WaitForResultAsync() => _completionSource.Task;

    /// <summary>
    /// Returning true stops the platform's own back navigation. CompleteAsync does the pop itself
    /// and records Cancel. Its task is discarded because this override cannot await it.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CompleteAsync(AiTodoSuggestionReviewAction.Cancel);
        return true;
    }

    /// <summary>
    /// Handles the page going away by any route other than CompleteAsync, so an awaiting caller
    /// still gets a Cancel result with the current snapshot.
    /// </summary>
    protected override void OnDisappearing()
    {
        if (!_isClosing && !_completionSource.Task.IsCompleted)
        {
            _completionSource.TrySetResult(new AiTodoSuggestionReviewResult
            {
                Action = AiTodoSuggestionReviewAction.Cancel,
                Todos = SnapshotTodos()
            });
        }

        base.OnDisappearing();
    }

    /// <summary>
    /// Builds one card. Every binding path refers to the card's BindingContext, an
    /// EditableAiTodoSuggestionItem, and the button handlers recover that item from the sender's
    /// inherited BindingContext.
    /// </summary>
    private View BuildItemTemplate()
    {
        var titleEntry = new Entry
        {
            Placeholder = _isEnglish ? "Todo title" : "待办标题",
            FontSize = 16,
            TextColor = Color.FromArgb("#0F172A"),
            BackgroundColor = Colors.White,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing
        };
        titleEntry.SetBinding(Entry.TextProperty, nameof(EditableAiTodoSuggestionItem.Title), BindingMode.TwoWay);

        var reminderTimeLabel = new Label
        {
            Text = _isEnglish ? "Reminder Time" : "提醒时间",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#334155")
        };

        var datePicker = new DatePicker
        {
            Format = "yyyy-MM-dd",
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#0F172A"),
            Margin = new Thickness(0, 1)
        };
        // The RemindDate setter keeps only the date part, and on a monthly repeat it may move the
        // month day to match.
        datePicker.SetBinding(DatePicker.DateProperty, nameof(EditableAiTodoSuggestionItem.RemindDate), BindingMode.TwoWay);

        var timePicker = new TimePicker
        {
            Format = "HH:mm",
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#0F172A")
        };
        // Time of day is held apart from the date. ToSuggestionItem recombines the two into one
        // RemindTime.
        timePicker.SetBinding(TimePicker.TimeProperty, nameof(EditableAiTodoSuggestionItem.RemindTimeOfDay), BindingMode.TwoWay);

        var reminderTimeContent = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                reminderTimeLabel,
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    Margin = new Thickness(0, 5, 0, 0),
                    Children =
                    {
                        new Grid
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = { datePicker }
                        },
                        new Grid
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = { timePicker }
                        }
                    }
                }
            }
        };

        var repeatCheckBox = new CheckBox
        {
            Color = Color.FromArgb("#2563EB")
        };
        // Toggling this runs EnsureRepeatDefaults and refreshes section visibility in the
        // IsRepeated setter.
        repeatCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(EditableAiTodoSuggestionItem.IsRepeated), BindingMode.TwoWay);

        var repeatContent = new HorizontalStackLayout
        {
            Spacing = 10,
            Children =
            {
                repeatCheckBox,
                new Label
                {
                    Text = _isEnglish ? "Repeat reminder" : "重复提醒",
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#334155"),
                    VerticalTextAlignment = TextAlignment.Center
                }
            }
        };

        // Options are SelectableOption objects shown by DisplayName. Choosing one makes
        // SelectedRepeatModeOption parse its Code into RepeatMode.
        var repeatModePicker = new Picker
        {
            Title = _isEnglish ? "Repeat mode" : "重复模式",
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#0F172A"),
            ItemDisplayBinding = new Binding(nameof(SelectableOption.DisplayName))
        };
        repeatModePicker.SetBinding(Picker.ItemsSourceProperty, nameof(EditableAiTodoSuggestionItem.RepeatModeOptions));
        repeatModePicker.SetBinding(Picker.SelectedItemProperty, nameof(EditableAiTodoSuggestionItem.SelectedRepeatModeOption), BindingMode.TwoWay);

        var intervalEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            Placeholder = _isEnglish ? "e.g. 120" : "例如 120",
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#0F172A")
        };
        // The interval stays as raw text. ToSuggestionItem parses it, and text that does not parse
        // yields 0.
        intervalEntry.SetBinding(Entry.TextProperty, nameof(EditableAiTodoSuggestionItem.RepeatIntervalText), BindingMode.TwoWay);

        var customIntervalContent = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                CreateSectionLabel(_isEnglish ? "Repeat interval (minutes)" : "重复间隔（分钟）"),
                intervalEntry
            }
        };
        // Each repeat sub-section is visible only when repeating is on and the mode matches. The
        // Show properties are re-announced by RefreshRepeatUiState.
        customIntervalContent.SetBinding(VisualElement.IsVisibleProperty, nameof(EditableAiTodoSuggestionItem.ShowCustomRepeatOptions));

        var weeklyContent = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                CreateSectionLabel(_isEnglish ? "Repeat weekdays" : "重复星期"),
                new FlexLayout
                {
                    Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                    Direction = Microsoft.Maui.Layouts.FlexDirection.Row,
                    Children =
                    {
                        CreateWeekDayToggle(_isEnglish ? "Mon" : "周一", nameof(EditableAiTodoSuggestionItem.RepeatOnMonday)),
                        CreateWeekDayToggle(_isEnglish ? "Tue" : "周二", nameof(EditableAiTodoSuggestionItem.RepeatOnTuesday)),
                        CreateWeekDayToggle(_isEnglish ? "Wed" : "周三", nameof(EditableAiTodoSuggestionItem.RepeatOnWednesday)),
                        CreateWeekDayToggle(_isEnglish ? "Thu" : "周四", nameof(EditableAiTodoSuggestionItem.RepeatOnThursday)),
                        CreateWeekDayToggle(_isEnglish ? "Fri" : "周五", nameof(EditableAiTodoSuggestionItem.RepeatOnFriday)),
                        CreateWeekDayToggle(_isEnglish ? "Sat" : "周六", nameof(EditableAiTodoSuggestionItem.RepeatOnSaturday)),
                        CreateWeekDayToggle(_isEnglish ? "Sun" : "周日", nameof(EditableAiTodoSuggestionItem.RepeatOnSunday))
                    }
                }
            }
        };
        // The seven toggles each bind to their own day property. Changing one can move the
        // reminder date to a selected weekday.
        weeklyContent.SetBinding(VisualElement.IsVisibleProperty, nameof(EditableAiTodoSuggestionItem.ShowWeeklyRepeatOptions));

        var monthlyDayPicker = new Picker
        {
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#0F172A")
        };
        monthlyDayPicker.SetBinding(Picker.ItemsSourceProperty, nameof(EditableAiTodoSuggestionItem.RepeatMonthDayOptions));
        // SelectedItem binds to an int. The RepeatMonthDay setter clamps it to 1..31.
        monthlyDayPicker.SetBinding(Picker.SelectedItemProperty, nameof(EditableAiTodoSuggestionItem.RepeatMonthDay), BindingMode.TwoWay);

        var monthlyContent = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                CreateSectionLabel(_isEnglish ? "Repeat day of month" : "每月重复日期"),
                monthlyDayPicker
            }
        };
        monthlyContent.SetBinding(VisualElement.IsVisibleProperty, nameof(EditableAiTodoSuggestionItem.ShowMonthlyRepeatOptions));

        var repeatSummaryLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#475569")
        };
        // RepeatSummary is rebuilt from a fresh ToSuggestionItem on each read and shown whenever
        // the item raises a change for it.
        repeatSummaryLabel.SetBinding(Label.TextProperty, nameof(EditableAiTodoSuggestionItem.RepeatSummary));

        var repeatSettingsContent = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                repeatModePicker,
                customIntervalContent,
                weeklyContent,
                monthlyContent,
                repeatSummaryLabel
            }
        };
        repeatSettingsContent.SetBinding(VisualElement.IsVisibleProperty, nameof(EditableAiTodoSuggestionItem.ShowRepeatSettings));

        var repeatSectionContent = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                repeatContent,
                repeatSettingsContent
            }
        };

        var descriptionLabel = new Label
        {
            Text = _isEnglish ? "Description" : "备注",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#334155")
        };

        var descriptionEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 88,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#0F172A"),
            Placeholder = _isEnglish ? "Optional note. Copy the original input or write your own." : "可选备注，可复制原始描述或手动编辑。"
        };
        descriptionEditor.SetBinding(Editor.TextProperty, nameof(EditableAiTodoSuggestionItem.Description), BindingMode.TwoWay);

        // Replaces the description with the original input rather than appending to it.
        var copyOriginalButton = new Button
        {
            Text = _isEnglish ? "Copy Original Input" : "复制原始描述到备注",
            FontSize = 12,
            Padding = new Thickness(12, 8),
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#2563EB"),
            BorderColor = Color.FromArgb("#BFDBFE"),
            BorderWidth = 1,
            CornerRadius = 12,
            HorizontalOptions = LayoutOptions.Start
        };
        copyOriginalButton.Clicked += OnCopyOriginalInputClicked;

        var addSingleButton = new Button
        {
            Text = _isEnglish ? "Add This" : "单条添加",
            FontSize = 13,
            Padding = new Thickness(14, 10),
            BackgroundColor = Color.FromArgb("#DBEAFE"),
            TextColor = Color.FromArgb("#1D4ED8"),
            CornerRadius = 12,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center
        };
        addSingleButton.Clicked += OnAddSingleClicked;

        var deleteButton = new Button
        {
            Text = _isEnglish ? "Delete" : "删除",
            FontSize = 13,
            Padding = new Thickness(14, 10),
            BackgroundColor = Color.FromArgb("#FEE2E2"),
            TextColor = Color.FromArgb("#B91C1C"),
            CornerRadius = 12,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center
        };
        deleteButton.Clicked += OnDeleteClicked;

        var actionRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 4, 0, 0)
        };
        actionRow.Add(addSingleButton);
        Grid.SetColumn(deleteButton, 1);
        actionRow.Add(deleteButton);

        // Card content is stacked top to bottom in the order listed, ending with the Add This and
        // Delete row.
        return new Frame
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(16),
            CornerRadius = 16,
            BackgroundColor = Colors.White,
            BorderColor = Color.FromArgb("#E2E8F0"),
            HasShadow = false,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    titleEntry,
                    reminderTimeContent,
                    repeatSectionContent,
                    descriptionLabel,
                    copyOriginalButton,
                    descriptionEditor,
                    actionRow
                }
            }
        };
    }

    /// <summary>
    /// Builds one weekday toggle: a checkbox bound two-way to the named day property of the row
    /// item, beside its label.
    /// </summary>
    private static View CreateWeekDayToggle(string text, string bindingProperty)
    {
        var checkbox = new CheckBox
        {
            Color = Color.FromArgb("#2563EB")
        };
        checkbox.SetBinding(CheckBox.IsCheckedProperty, bindingProperty, BindingMode.TwoWay);

        return new HorizontalStackLayout
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 12, 6),
            Children =
            {
                checkbox,
                new Label
                {
                    Text = text,
                    FontSize = 12,
                    TextColor = Color.FromArgb("#334155"),
                    VerticalTextAlignment = TextAlignment.Center
                }
            }
        };
    }

    /// <summary>
    /// Validates every item and shows the first failure message. In that case no result is recorded
    /// and the page stays open.
    /// </summary>
    private async void OnAddAllClicked(object? sender, EventArgs e)
    {
        if (!TryValidateTodos(out var validationMessage))
        {
            await DisplayAlert(_isEnglish ? "Notice" : "提示", validationMessage, _isEnglish ? "OK" : "确定");
            return;
        }

        await CompleteAsync(AiTodoSuggestionReviewAction.AddAll);
    }

    /// <summary>
    /// Validates only the tapped card. The result records that card's Id in SelectedTodoId,
    /// alongside the snapshot of all items.
    /// </summary>
    private async void OnAddSingleClicked(object? sender, EventArgs e)
    {
        // The sender must be a Button whose inherited BindingContext is a row item; otherwise the
        // tap does nothing.
        if (sender is not Button { BindingContext: EditableAiTodoSuggestionItem item })
        {
            return;
        }

        var validationMessage = ValidateTodo(item);
        if (!string.IsNullOrWhiteSpace(validationMessage))
        {
            await DisplayAlert(_isEnglish ? "Notice" : "提示", validationMessage, _isEnglish ? "OK" : "确定");
            return;
        }

        await CompleteAsync(AiTodoSuggestionReviewAction.AddSingle, item.Id);
    }

    private void OnCopyOriginalInputClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: EditableAiTodoSuggestionItem item })
        {
            return;
        }

        // Overwrites anything already typed. The Description setter raises the change, so the
        // bound editor updates.
        item.Description = _originalInput;
    }

    private void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: EditableAiTodoSuggestionItem item })
        {
            return;
        }

        // Removing from the ObservableCollection updates the list. UpdateUiState then refreshes
        // the count and disables Add All when the count reaches zero.
        _items.Remove(item);
        UpdateUiState();
    }

    /// <summary>
    /// The snapshot is taken before the pop, so it reflects the edits as they were at the tap. The
    /// finally block sets the result even if the pop throws. After completion, a later call finds
    /// the flag cleared, skips the pop because the page is off the modal stack, and its
    /// TrySetResult is ignored.
    /// </summary>
    private async Task CompleteAsync(AiTodoSuggestionReviewAction action, string selectedTodoId = "")
    {
        // A second tap while the pop is awaited returns here without recording anything.
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        var result = new AiTodoSuggestionReviewResult
        {
            Action = action,
            SelectedTodoId = selectedTodoId,
            Todos = SnapshotTodos()
        };

        try
        {
            // Pops only when this page is on the modal stack; otherwise it just completes the
            // task.
            if (Navigation.ModalStack.Contains(this))
            {
                await Navigation.PopModalAsync();
            }
        }
        finally
        {
            _completionSource.TrySetResult(result);
            _isClosing = false;
        }
    }

    /// <summary>
    /// Converts every remaining item, trimming title and description, into a new list that later
    /// edits to the cards do not alter.
    /// </summary>
    private IReadOnlyList<AiTodoSuggestionItem> SnapshotTodos() =>
        _items.Select(item => item.ToSuggestionItem()).ToList();

    /// <summary>
    /// Checks items in list order and returns false with the first non-blank message. An empty list
    /// passes, though Add All is disabled then.
    /// </summary>
    private bool TryValidateTodos(out string validationMessage)
    {
        foreach (var item in _items)
        {
            validationMessage = ValidateTodo(item);
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return false;
            }
        }

        validationMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Validation is delegated to the helper with the converted item and the current local time. A
    /// non-blank string means the item is invalid.
    /// </summary>
    private string ValidateTodo(EditableAiTodoSuggestionItem item) =>
        AiTodoSuggestionHelper.Validate(item.ToSuggestionItem(), _isEnglish, DateTime.Now);

    private void UpdateUiState()
    {
        _countLabel.Text = _isEnglish
            ? $"Parsed {_items.Count} todo item{(_items.Count == 1 ? string.Empty : "s")}. You can edit title, time, repeat settings, and notes before adding."
            : "已解析 " + _items.Count + " 个待办事项，可先修改标题、时间、重复提醒和备注再添加。";

        var hasItems = _items.Count > 0;
        _emptyLabel.IsVisible = !hasItems;
        // With no items, Add All is disabled and dimmed, while Cancel stays usable.
        _addAllButton.IsEnabled = hasItems;
        _addAllButton.Opacity = hasItems ? 1 : 0.5;
    }

    private static Label CreateSectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontAttributes = FontAttributes.Bold,
        TextColor = Color.FromArgb("#334155")
    };

    private static Label CreateBodyLabel(string text) => new()
    {
        Text = text,
        FontSize = 14,
        TextColor = Color.FromArgb("#0F172A"),
        LineBreakMode = LineBreakMode.WordWrap
    };

    /// <summary>
    /// Bindable view-model for one card. Setters return early when the value is unchanged, which
    /// ends loops between bound controls and setters that call one another.
    /// </summary>
    private sealed class EditableAiTodoSuggestionItem : BindableObject
    {
        private string _title = string.Empty;
        private DateTime _remindDate;
        private TimeSpan _remindTimeOfDay;
        private string _description = string.Empty;
        private bool _isRepeated;
        private RepeatMode _repeatMode;
        private SelectableOption? _selectedRepeatModeOption;
        /// <summary>
        /// Same default as the fallback used in FromSuggestion and EnsureRepeatDefaults.
        /// </summary>
        private string _repeatIntervalText = "10";
        private bool _repeatOnMonday;
        private bool _repeatOnTuesday;
        private bool _repeatOnWednesday;
        private bool _repeatOnThursday;
        private bool _repeatOnFriday;
        private bool _repeatOnSaturday;
        private bool _repeatOnSunday;
        private int _repeatMonthDay = 1;
        /// <summary>
        /// Set while SyncSelectedRepeatModeOption writes the picker selection, so that write does
        /// not call back into the RepeatMode setter.
        /// </summary>
        private bool _suppressRepeatModeSelectionUpdates;
        /// <summary>
        /// Set while a whole weekday mask is applied, so the per-day setters do not each realign
        /// the date and refresh the summary.
        /// </summary>
        private bool _suppressRepeatDayUpdates;

        /// <summary>
        /// Default Id is a new GUID in "N" format, 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");

        public bool IsEnglish { get; init; }

        public IReadOnlyList<SelectableOption> RepeatModeOptions { get; init; } = Array.Empty<SelectableOption>();

        public IReadOnlyList<int> RepeatMonthDayOptions { get; init; } = Array.Empty<int>();

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                {
                    return;
                }

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public DateTime RemindDate
        {
            get => _remindDate;
            set
            {
                // Only the date part is stored; a value at 09:30 is kept at midnight of the same
                // day.
                var normalized = value.Date;
                if (_remindDate == normalized)
                {
                    return;
                }

                _remindDate = normalized;
                // On a monthly repeat, picking a new date moves the month day to that date's day.
                // For example, month day 5 and a new date on the 20th give month day 20. The
                // comparison uses the stored month day clamped to 1..31.
                var clampedMonthDay = Math.Clamp(_repeatMonthDay, 1, 31);
                if (IsRepeated &&
                    RepeatMode == RepeatMode.Monthly &&
                    clampedMonthDay != normalized.Day)
                {
                    _repeatMonthDay = normalized.Day;
                    OnPropertyChanged(nameof(RepeatMonthDay));
                    OnPropertyChanged(nameof(RepeatSummary));
                }
                OnPropertyChanged(nameof(RemindDate));
            }
        }

        public TimeSpan RemindTimeOfDay
        {
            get => _remindTimeOfDay;
            set
            {
                if (_remindTimeOfDay == value)
                {
                    return;
                }

                _remindTimeOfDay = value;
                OnPropertyChanged(nameof(RemindTimeOfDay));
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (_description == value)
                {
                    return;
                }

                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        public bool IsRepeated
        {
            get => _isRepeated;
            set
            {
                if (_isRepeated == value)
                {
                    return;
                }

                // The field is set before EnsureRepeatDefaults because that method reads
                // IsRepeated. Turning repeat on in weekly mode with no days selected selects the
                // reminder date's weekday.
                _isRepeated = value;
                EnsureRepeatDefaults();
                RefreshRepeatUiState();
                OnPropertyChanged(nameof(IsRepeated));
                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        public RepeatMode RepeatMode
        {
            get => _repeatMode;
            set
            {
                if (_repeatMode == value)
                {
                    return;
                }

                // Order matters here. Defaults fill in missing days, month day or interval, then
                // the picker selection is synced with suppression on. Next the date is aligned to
                // the selected weekdays, and only then are the sections shown or hidden.
                _repeatMode = value;
                EnsureRepeatDefaults();
                SyncSelectedRepeatModeOption();
                AlignRemindDateToRepeatMode();
                RefreshRepeatUiState();
                OnPropertyChanged(nameof(RepeatMode));
                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        public SelectableOption? SelectedRepeatModeOption
        {
            get => _selectedRepeatModeOption;
            set
            {
                // Uses reference equality, so a distinct but equal-looking option counts as a
                // change.
                if (ReferenceEquals(_selectedRepeatModeOption, value))
                {
                    return;
                }

                _selectedRepeatModeOption = value;
                OnPropertyChanged(nameof(SelectedRepeatModeOption));

                // The option's Code is parsed as a RepeatMode name. A null option or an unknown
                // code leaves the mode unchanged.
                if (!_suppressRepeatModeSelectionUpdates && value != null &&
                    Enum.TryParse<RepeatMode>(value.Code, out var repeatMode))
                {
                    // The RepeatMode setter calls SyncSelectedRepeatModeOption, which finds the
                    // matching option. That option is usually this same instance, so the nested
                    // set returns early.
                    RepeatMode = repeatMode;
                }
            }
        }

        public string RepeatIntervalText
        {
            get => _repeatIntervalText;
            set
            {
                if (_repeatIntervalText == value)
                {
                    return;
                }

                // The raw text is stored without parsing; parsing happens only in
                // ToSuggestionItem.
                _repeatIntervalText = value;
                OnPropertyChanged(nameof(RepeatIntervalText));
                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        public bool RepeatOnMonday
        {
            get => _repeatOnMonday;
            set
            {
                // SetRepeatDay raises the change under this property's name and returns true only
                // on a real change, which triggers date alignment.
                if (SetRepeatDay(ref _repeatOnMonday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnTuesday
        {
            get => _repeatOnTuesday;
            set
            {
                if (SetRepeatDay(ref _repeatOnTuesday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnWednesday
        {
            get => _repeatOnWednesday;
            set
            {
                if (SetRepeatDay(ref _repeatOnWednesday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnThursday
        {
            get => _repeatOnThursday;
            set
            {
                if (SetRepeatDay(ref _repeatOnThursday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnFriday
        {
            get => _repeatOnFriday;
            set
            {
                if (SetRepeatDay(ref _repeatOnFriday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnSaturday
        {
            get => _repeatOnSaturday;
            set
            {
                if (SetRepeatDay(ref _repeatOnSaturday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnSunday
        {
            get => _repeatOnSunday;
            set
            {
                if (SetRepeatDay(ref _repeatOnSunday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public int RepeatMonthDay
        {
            get => _repeatMonthDay;
            set
            {
                // Out-of-range values are clamped: 0 becomes 1 and 40 becomes 31. Month length is
                // not checked here.
                var clamped = Math.Clamp(value, 1, 31);
                if (_repeatMonthDay == clamped)
                {
                    return;
                }

                _repeatMonthDay = clamped;
                OnPropertyChanged(nameof(RepeatMonthDay));
                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        /// <summary>
        /// These computed flags raise no change of their own; RefreshRepeatUiState announces them.
        /// </summary>
        public bool ShowRepeatSettings => IsRepeated;

        public bool ShowCustomRepeatOptions => ShowRepeatSettings && RepeatMode == RepeatMode.CustomInterval;

        public bool ShowWeeklyRepeatOptions => ShowRepeatSettings && RepeatMode == RepeatMode.Weekly;

        public bool ShowMonthlyRepeatOptions => ShowRepeatSettings && RepeatMode == RepeatMode.Monthly;

        /// <summary>
        /// A fresh item is built on each read, so the summary always reflects the current fields.
        /// </summary>
        public string RepeatSummary => AiTodoSuggestionHelper.BuildRepeatSummary(ToSuggestionItem(), IsEnglish);

        /// <summary>
        /// The initializer runs the setters in the order listed, with the options set before
        /// IsRepeated and RepeatMode. The date is set before IsRepeated, so the monthly sync in the
        /// RemindDate setter cannot fire during setup. Any weekday flags set during the RepeatMode
        /// step are then overwritten by SetRepeatWeekDaysFromMask, which sets all seven from the
        /// normalized mask. A month day of 0 or less falls back to the reminder date's day.
        /// </summary>
        public static EditableAiTodoSuggestionItem FromSuggestion(
            AiTodoSuggestionItem item,
            bool isEnglish,
            IReadOnlyList<SelectableOption> repeatModeOptions,
            IReadOnlyList<int> repeatMonthDayOptions)
        {
            var normalized = AiTodoSuggestionHelper.Normalize(item);
            var editable = new EditableAiTodoSuggestionItem
            {
                Id = string.IsNullOrWhiteSpace(normalized.Id) ? Guid.NewGuid().ToString("N") : normalized.Id,
                IsEnglish = isEnglish,
                RepeatModeOptions = repeatModeOptions,
                RepeatMonthDayOptions = repeatMonthDayOptions,
                Title = normalized.Title,
                RemindDate = normalized.RemindTime.Date,
                RemindTimeOfDay = normalized.RemindTime.TimeOfDay,
                Description = normalized.Description ?? string.Empty,
                IsRepeated = normalized.IsRepeated,
                RepeatMode = normalized.RepeatMode,
                RepeatIntervalText = normalized.RepeatInterval > 0 ? normalized.RepeatInterval.ToString() : "10",
                RepeatMonthDay = normalized.RepeatMonthDay > 0 ? normalized.RepeatMonthDay : normalized.RemindTime.Day
            };

            editable.SetRepeatWeekDaysFromMask(normalized.RepeatWeekDays);
            // Called explicitly because the RepeatMode setter returns early when the mode equals
            // the field's default value, which would leave the picker unselected.
            editable.SyncSelectedRepeatModeOption();
            editable.RefreshRepeatUiState();
            editable.OnPropertyChanged(nameof(RepeatSummary));
            return editable;
        }

        public AiTodoSuggestionItem ToSuggestionItem()
        {
            // Empty or unparsable text leaves repeatInterval at 0.
            _ = int.TryParse(RepeatIntervalText, out var repeatInterval);
            return new AiTodoSuggestionItem
            {
                Id = Id,
                Title = Title.Trim(),
                RemindTime = RemindDate.Date.Add(RemindTimeOfDay),
                Description = Description?.Trim() ?? string.Empty,
                IsRepeated = IsRepeated,
                RepeatMode = RepeatMode,
                RepeatInterval = repeatInterval,
                RepeatWeekDays = GetRepeatWeekDaysMask(),
                RepeatMonthDay = RepeatMonthDay
            };
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each day setter raises its own
        /// change.
        /// </summary>
        private bool SetRepeatDay(ref bool field, bool value, [CallerMemberName] string propertyName = "")
        {
            if (field == value)
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Only fills gaps while repeating and never overwrites set values. Weekly with no days
        /// selected takes the reminder date's weekday. Monthly with a month day of 0 or less takes
        /// the date's day. Custom with blank interval text becomes "10".
        /// </summary>
        private void EnsureRepeatDefaults()
        {
            if (!IsRepeated)
            {
                return;
            }

            if (RepeatMode == RepeatMode.Weekly && GetRepeatWeekDaysMask() == 0)
            {
                // Goes through SetRepeatWeekDaysFromMask, so no date alignment runs from inside
                // this default.
                SetRepeatWeekDaysFromMask(AiTodoSuggestionHelper.ToWeekDayMask(RemindDate.DayOfWeek));
            }

            if (RepeatMode == RepeatMode.Monthly && _repeatMonthDay <= 0)
            {
                _repeatMonthDay = RemindDate.Day;
                OnPropertyChanged(nameof(RepeatMonthDay));
            }

            if (RepeatMode == RepeatMode.CustomInterval && string.IsNullOrWhiteSpace(RepeatIntervalText))
            {
                RepeatIntervalText = "10";
            }
        }

        /// <summary>
        /// Suppression keeps the selection write from re-entering the RepeatMode setter. When no
        /// option's Code matches, the first option is chosen, and the result is null if the list is
        /// empty.
        /// </summary>
        private void SyncSelectedRepeatModeOption()
        {
            _suppressRepeatModeSelectionUpdates = true;
            SelectedRepeatModeOption = RepeatModeOptions.FirstOrDefault(option => option.Code == RepeatMode.ToString())
                ?? RepeatModeOptions.FirstOrDefault();
            _suppressRepeatModeSelectionUpdates = false;
        }

        private void RefreshRepeatUiState()
        {
            OnPropertyChanged(nameof(ShowRepeatSettings));
            OnPropertyChanged(nameof(ShowCustomRepeatOptions));
            OnPropertyChanged(nameof(ShowWeeklyRepeatOptions));
            OnPropertyChanged(nameof(ShowMonthlyRepeatOptions));
        }

        /// <summary>
        /// Skipped during a bulk mask application. Otherwise it moves the date to a selected
        /// weekday and refreshes the summary.
        /// </summary>
        private void OnRepeatWeekDaysChanged()
        {
            if (_suppressRepeatDayUpdates)
            {
                return;
            }

            AlignRemindDateToRepeatMode();
            OnPropertyChanged(nameof(RepeatSummary));
        }

        /// <summary>
        /// Sets each day flag from its own bit. With suppression on, each changed day still raises
        /// its own change, but callers must refresh the summary themselves.
        /// </summary>
        private void SetRepeatWeekDaysFromMask(int mask)
        {
            _suppressRepeatDayUpdates = true;
            try
            {
                RepeatOnMonday = (mask & AiTodoSuggestionHelper.MondayMask) == AiTodoSuggestionHelper.MondayMask;
                RepeatOnTuesday = (mask & AiTodoSuggestionHelper.TuesdayMask) == AiTodoSuggestionHelper.TuesdayMask;
                RepeatOnWednesday = (mask & AiTodoSuggestionHelper.WednesdayMask) == AiTodoSuggestionHelper.WednesdayMask;
                RepeatOnThursday = (mask & AiTodoSuggestionHelper.ThursdayMask) == AiTodoSuggestionHelper.ThursdayMask;
                RepeatOnFriday = (mask & AiTodoSuggestionHelper.FridayMask) == AiTodoSuggestionHelper.FridayMask;
                RepeatOnSaturday = (mask & AiTodoSuggestionHelper.SaturdayMask) == AiTodoSuggestionHelper.SaturdayMask;
                RepeatOnSunday = (mask & AiTodoSuggestionHelper.SundayMask) == AiTodoSuggestionHelper.SundayMask;
            }
            finally
            {
                _suppressRepeatDayUpdates = false;
            }
        }

        /// <summary>
        /// ORs in the mask constant of each selected day; 0 means no day is selected.
        /// </summary>
        private int GetRepeatWeekDaysMask()
        {
            var mask = 0;
            if (RepeatOnMonday) mask |= AiTodoSuggestionHelper.MondayMask;
            if (RepeatOnTuesday) mask |= AiTodoSuggestionHelper.TuesdayMask;
            if (RepeatOnWednesday) mask |= AiTodoSuggestionHelper.WednesdayMask;
            if (RepeatOnThursday) mask |= AiTodoSuggestionHelper.ThursdayMask;
            if (RepeatOnFriday) mask |= AiTodoSuggestionHelper.FridayMask;
            if (RepeatOnSaturday) mask |= AiTodoSuggestionHelper.SaturdayMask;
            if (RepeatOnSunday) mask |= AiTodoSuggestionHelper.SundayMask;
            return mask;
        }

        /// <summary>
        /// Acts only for a weekly repeat with at least one day selected. The helper picks the
        /// aligned time, and only its date is assigned, through the RemindDate setter, so the time
        /// of day is kept.
        /// </summary>
        private void AlignRemindDateToRepeatMode()
        {
            if (!IsRepeated || RepeatMode != RepeatMode.Weekly)
            {
                return;
            }

            var repeatDayMask = GetRepeatWeekDaysMask();
            if (repeatDayMask == 0)
            {
                return;
            }

            var currentRemindTime = RemindDate.Date.Add(RemindTimeOfDay);
            var aligned = AiTodoSuggestionHelper.AlignToRepeatWeekDay(currentRemindTime, repeatDayMask);
            if (aligned.Date != RemindDate)
            {
                RemindDate = aligned.Date;
            }
        }
    }
}
