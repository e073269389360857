using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using System.Threading;

namespace TodoReminderApp.Views;

public sealed class AiTodoTestInputPage : ContentPage
{
    /// <summary>
    /// Backs WaitForResultAsync. It is completed through TrySetResult from CompleteAsync or
    /// OnDisappearing, so whichever runs first decides the result and later attempts are ignored.
    /// </summary>
    private readonly TaskCompletionSource<Result?> _completionSource;
    /// <summary>
    /// Receives the trimmed input and the token of the current `_parseCts`. A cancelled request
    /// surfaces as OperationCanceledException, which OnParseClicked turns into a status message.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<AiTodoSuggestionResult>> _parseHandler;
    private readonly ObservableCollection<PreviewTodoItem> _previewItems;
    private readonly bool _isEnglish;
    private readonly Editor _inputEditor;
    private readonly Label _statusLabel;
    private readonly Label _summaryLabel;
    private readonly Label _noteLabel;
    private readonly Editor _rawResponseEditor;
    /// <summary>
    /// Created only in quick mode, so SetBusyState must check it for null before toggling it.
    /// </summary>
    private readonly Button? _quickParseButton;
    private readonly Button _parseButton;
    private readonly Button _continueButton;
    private readonly ActivityIndicator _busyIndicator;
    /// <summary>
    /// Picks the layout in the constructor. It also decides whether a successful parse completes
    /// the page immediately and whether raw output and the preview list are filled.
    /// </summary>
    private readonly bool _autoContinueOnSuccess;
    /// <summary>
    /// Assigned only in the quick-mode branch. The preview layout uses a local frame, so this stays
    /// null there, and OnPageSizeChanged checks for that.
    /// </summary>
    private readonly Frame _sheetCard;
    /// <summary>
    /// Replaced on every parse so only the newest request can be cancelled. OnDisappearing cancels
    /// and disposes it.
    /// </summary>
    private CancellationTokenSource? _parseCts;
    /// <summary>
    /// Together with `_latestFutureTodos`, this decides whether continuing is allowed. Both are
    /// reset whenever the input text changes.
    /// </summary>
    private AiTodoSuggestionResult? _latestSuggestion;
    /// <summary>
    /// Holds only the parsed items whose reminder time is later than the moment of parsing, in
    /// ascending time order. These are what a Result hands back as PreviewTodos.
    /// </summary>
    private IReadOnlyList<AiTodoSuggestionItem> _latestFutureTodos;
    /// <summary>
    /// Set while CompleteAsync pops the page, so that OnDisappearing, fired by that pop, does not
    /// complete the task with null first.
    /// </summary>
    private bool _isClosing;

    public AiTodoTestInputPage(
        string providerName,
        bool isEnglish,
        Func<string, CancellationToken, Task<AiTodoSuggestionResult>> parseHandler,
        string initialInput = "",
        bool autoContinueOnSuccess = false)
    {
        _completionSource = new TaskCompletionSource<Result?>();
        _previewItems = new ObservableCollection<PreviewTodoItem>();
        // Starts as an empty array rather than null so the Count checks in the continue logic work
        // before any parse.
        _latestFutureTodos = Array.Empty<AiTodoSuggestionItem>();
        _isEnglish = isEnglish;
        _parseHandler = parseHandler;
        _autoContinueOnSuccess = autoContinueOnSuccess;

        // The colour string carries an alpha component, giving a translucent backdrop behind the
        // white card.
        BackgroundColor = Color.FromArgb("#660F172A");
        Padding = new Thickness(16, 28);

        var titleLabel = new Label
        {
            Text = autoContinueOnSuccess
                ? (isEnglish ? "AI Quick Input" : "AI 快捷输入")
                : (isEnglish ? "AI Todo Test" : "AI 待办测试"),
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0F172A")
        };

        var providerLabel = new Label
        {
            Text = isEnglish ? $"Current provider: {providerName}" : $"当前渠道：{providerName}",
            FontSize = 13,
            TextColor = Color.FromArgb("#475569")
        };

        var hintLabel = new Label
        {
            Text = autoContinueOnSuccess
                ? (isEnglish
                    ? "Enter your reminder text and continue directly to the review page when parsing succeeds."
                    : "输入提醒描述，解析成功后会直接进入确认页。")
                : (isEnglish
                    ? "Use multiple lines if needed. Preview the parsed reminder result before opening the final review page."
                    : "支持多行输入。可以先预览解析结果，再进入最终确认页。"),
            FontSize = 13,
            TextColor = Color.FromArgb("#64748B")
        };

        // The initial text is assigned before TextChanged is hooked up, so a prefilled input does
        // not trigger the reset and "input updated" status in OnInputTextChanged.
        _inputEditor = new Editor
        {
            Text = initialInput ?? string.Empty,
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = autoContinueOnSuccess ? 120 : 160,
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#0F172A"),
            Placeholder = isEnglish
                ? "Example:\nTomorrow 9am remind me to send the updated proposal.\nIf there is still no reply by Friday afternoon, remind me again."
                : "例如：\n明天上午 9 点提醒我发送更新后的方案。\n如果到周五下午还没有回复，再提醒我跟进。"
        };
        _inputEditor.TextChanged += OnInputTextChanged;

        _statusLabel = new Label
        {
            Text = isEnglish
                ? (autoContinueOnSuccess
                    ? "Enter a reminder description, then tap Parse."
                    : "Enter a reminder description, then tap Preview.")
                : (autoContinueOnSuccess
                    ? "请输入提醒描述，然后点击解析。"
                    : "请输入提醒描述，然后点击预览。"),
            FontSize = 14,
            TextColor = Color.FromArgb("#1D4ED8"),
            LineBreakMode = LineBreakMode.WordWrap
        };

        _summaryLabel = new Label
        {
            Text = string.Empty,
            FontSize = 13,
            TextColor = Color.FromArgb("#475569"),
            IsVisible = false
        };

        _noteLabel = new Label
        {
            Text = string.Empty,
            FontSize = 13,
            TextColor = Color.FromArgb("#334155"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false
        };

        var previewTitleLabel = new Label
        {
            Text = isEnglish ? "Preview" : "预览结果",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0F172A")
        };

        // Rebuilt from `_previewItems` on each render. In quick mode this view is built but never
        // placed in the visual tree.
        var previewCollectionView = new CollectionView
        {
            ItemsSource = _previewItems,
            SelectionMode = SelectionMode.None,
            HeightRequest = 220,
            EmptyView = new Label
            {
                Text = isEnglish ? "No preview items yet." : "暂时没有可预览的待办。",
                TextColor = Color.FromArgb("#94A3B8"),
                Margin = new Thickness(0, 16),
                HorizontalTextAlignment = TextAlignment.Center
            },
            ItemTemplate = new DataTemplate(() =>
            {
                // The template creates a fresh set of labels per item. Each label binds by
                // property name to PreviewTodoItem.
                var titleLabel = new Label
                {
                    FontSize = 15,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#0F172A")
                };
                titleLabel.SetBinding(Label.TextProperty, nameof(PreviewTodoItem.Title));

                var timeLabel = new Label
                {
                    FontSize = 13,
                    TextColor = Color.FromArgb("#2563EB")
                };
                timeLabel.SetBinding(Label.TextProperty, nameof(PreviewTodoItem.RemindTimeText));

                var statusLabel = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#B45309")
                };
                statusLabel.SetBinding(Label.TextProperty, nameof(PreviewTodoItem.StatusText));
                // Hides the amber status line for items with empty StatusText, which are the
                // future items.
                statusLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(PreviewTodoItem.HasStatus));

                var descriptionLabel = new Label
                {
                    FontSize = 13,
                    TextColor = Color.FromArgb("#475569"),
                    LineBreakMode = LineBreakMode.WordWrap
                };
                descriptionLabel.SetBinding(Label.TextProperty, nameof(PreviewTodoItem.Description));

                var frame = new Frame
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(14),
                    CornerRadius = 14,
                    HasShadow = false,
                    BorderColor = Color.FromArgb("#E2E8F0"),
                    BackgroundColor = Colors.White,
                    Content = new VerticalStackLayout
                    {
                        Spacing = 6,
                        Children =
                        {
                            titleLabel,
                            timeLabel,
                            statusLabel,
                            descriptionLabel
                        }
                    }
                };

                return frame;
            })
        };

        var rawTitleLabel = new Label
        {
            Text = isEnglish ? "AI Raw Output" : "AI 原始返回",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0F172A")
        };

        // Read-only and hidden until a preview-mode parse returns a non-blank RawResponse.
        _rawResponseEditor = new Editor
        {
            IsReadOnly = true,
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 110,
            MaximumHeightRequest = 180,
            BackgroundColor = Color.FromArgb("#0F172A"),
            TextColor = Color.FromArgb("#E2E8F0"),
            IsVisible = false
        };

        _busyIndicator = new ActivityIndicator
        {
            Color = Color.FromArgb("#2563EB"),
            IsVisible = false,
            IsRunning = false,
            VerticalOptions = LayoutOptions.Center
        };

        _parseButton = new Button
        {
            Text = autoContinueOnSuccess
                ? (isEnglish ? "Parse and Continue" : "解析并继续")
                : (isEnglish ? "Preview Parse" : "预览解析"),
            BackgroundColor = Color.FromArgb("#2563EB"),
            TextColor = Colors.White,
            CornerRadius = 14,
            Padding = new Thickness(16, 12)
        };
        _parseButton.Clicked += OnParseClicked;

        _continueButton = new Button
        {
            Text = isEnglish ? "Open Review Page" : "进入待办确认页",
            BackgroundColor = Color.FromArgb("#0F766E"),
            TextColor = Colors.White,
            CornerRadius = 14,
            Padding = new Thickness(16, 12),
            IsEnabled = false,
            IsVisible = !autoContinueOnSuccess,
            Opacity = 0.55
        };
        _continueButton.Clicked += OnContinueClicked;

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
        // Cancelling completes the page with a null result.
        cancelButton.Clicked += async (_, _) => await CompleteAsync(null);

        // The parse button fills the star column, and the busy spinner sits in the auto-sized
        // column beside it.
        var parseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12
        };
        parseRow.Add(_parseButton);
        parseRow.Add(_busyIndicator, 1, 0);

        View headerSection;
        Grid actionRow;

        // Quick mode builds a bottom sheet holding only the header, input and status, then returns
        // early. The summary, note, preview list, raw output and continue button are never shown
        // in this mode.
        if (autoContinueOnSuccess)
        {
            _quickParseButton = new Button
            {
                Text = isEnglish ? "Parse" : "解析",
                BackgroundColor = Color.FromArgb("#EEF2FF"),
                TextColor = Color.FromArgb("#1D4ED8"),
                CornerRadius = 12,
                Padding = new Thickness(12, 8)
            };
            _quickParseButton.Clicked += OnParseClicked;

            var cancelLinkButton = new Button
            {
                Text = isEnglish ? "Cancel" : "取消",
                BackgroundColor = Colors.White,
                TextColor = Color.FromArgb("#0F172A"),
                BorderColor = Color.FromArgb("#CBD5E1"),
                BorderWidth = 1,
                CornerRadius = 14,
                Padding = new Thickness(16, 12)
            };
            // Completes with null, the same as the preview-mode cancel button.
            cancelLinkButton.Clicked += async (_, _) => await CompleteAsync(null);

            var quickHeaderRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };
            quickHeaderRow.Add(titleLabel, 0, 0);
            quickHeaderRow.Add(_quickParseButton, 1, 0);

            headerSection = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    quickHeaderRow,
                    providerLabel,
                    hintLabel,
                    _inputEditor,
                    _statusLabel
                }
            };

            actionRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 12
            };
            // In quick mode the parse button and spinner share the bottom row with cancel, each
            // taking half the width.
            actionRow.Add(parseRow, 0, 0);
            actionRow.Add(cancelLinkButton, 1, 0);

            var quickOuterGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                },
                RowSpacing = 16
            };

            // Only the header content scrolls. The action row stays pinned in the auto row below
            // it.
            quickOuterGrid.Add(new ScrollView
            {
                Content = headerSection
            }, 0, 0);

            quickOuterGrid.Add(actionRow, 0, 1);

            // Lifts the sheet further off the bottom edge on Android, by 28 instead of 10.
            var safeBottomPadding = DeviceInfo.Current.Platform == DevicePlatform.Android ? 28 : 10;

            _sheetCard = new Frame
            {
                MaximumWidthRequest = 760,
                MinimumHeightRequest = 320,
                CornerRadius = 28,
                Padding = new Thickness(20, 18, 20, 20),
                BackgroundColor = Colors.White,
                HasShadow = false,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 0, safeBottomPadding),
                Content = quickOuterGrid
            };

            // Only the quick sheet tracks page size. The handler recomputes the card height
            // whenever the page is resized.
            SizeChanged += OnPageSizeChanged;

            Content = new Grid
            {
                Padding = new Thickness(12, 24, 12, 0),
                Children =
                {
                    _sheetCard
                }
            };
            // Skips the preview-mode layout below.
            return;
        }

        // Preview mode puts every control in one scrolling column, with cancel and continue side
        // by side at the bottom.
        actionRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12
        };
        actionRow.Add(cancelButton, 0, 0);
        actionRow.Add(_continueButton, 1, 0);

        headerSection = new VerticalStackLayout
        {
            Spacing = 14,
            Children =
            {
                titleLabel,
                providerLabel,
                hintLabel,
                _inputEditor,
                parseRow,
                _statusLabel,
                _summaryLabel,
                _noteLabel,
                previewTitleLabel,
                previewCollectionView,
                rawTitleLabel,
                _rawResponseEditor,
                actionRow
            }
        };

        var sheetCard = new Frame
        {
            MaximumWidthRequest = 760,
            CornerRadius = 24,
            Padding = new Thickness(20, 20, 20, DeviceInfo.Current.Platform == DevicePlatform.Android ? 28 : 20),
            BackgroundColor = Colors.White,
            HasShadow = false,
            VerticalOptions = LayoutOptions.Center,
            Content = new ScrollView
            {
                Content = headerSection
            }
        };

        Content = new Grid
        {
            Children =
            {
                sheetCard
            }
        };
    }

    /// <summary>
    /// Returns the same task on every call. It completes with a Result after confirmation, or null
    /// if the page is cancelled, backed out of, or removed.
    /// </summary>
    public Task<Result?> WaitForResultAsync()
    {
        return _completionSource.Task;
    }

    /// <summary>
    /// Returning true suppresses the default back navigation. CompleteAsync pops the modal itself
    /// and sets a null result, and is started without awaiting because this override is
    /// synchronous.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CompleteAsync(null);
        return true;
    }

    /// <summary>
    /// Cancels any in-flight parse. If the page is removed by anything other than CompleteAsync, it
    /// completes the caller's task with null so the awaiter is not left hanging.
    /// </summary>
    protected override void OnDisappearing()
    {
        _parseCts?.Cancel();
        _parseCts?.Dispose();
        _parseCts = null;

        // Skipped during CompleteAsync, whose finally block sets the real result after the pop.
        if (!_isClosing && !_completionSource.Task.IsCompleted)
        {
            _completionSource.TrySetResult(null);
        }

        base.OnDisappearing();
    }

    private void OnInputTextChanged(object? sender, TextChangedEventArgs e)
    {
        _latestSuggestion = null;
        _latestFutureTodos = Array.Empty<AiTodoSuggestionItem>();
        _previewItems.Clear();
        _summaryLabel.Text = string.Empty;
        _summaryLabel.IsVisible = false;
        _noteLabel.Text = string.Empty;
        _noteLabel.IsVisible = false;
        _rawResponseEditor.Text = string.Empty;
        _rawResponseEditor.IsVisible = false;
        SetStatus(
            _isEnglish
                ? (_autoContinueOnSuccess ? "Input updated. Tap Parse to continue." : "Input changed. Preview again to refresh the parsed result.")
                : (_autoContinueOnSuccess ? "输入已更新，点击解析后继续。" : "输入已更新，请重新预览解析结果。"),
            Color.FromArgb("#1D4ED8"));
        // Disables and dims continue, because `_latestSuggestion` is now null.
        UpdateContinueState();
    }

    /// <summary>
    /// An async void event handler shared by both parse buttons. Blank or whitespace-only input
    /// shows an alert and never reaches the parse delegate.
    /// </summary>
    private async void OnParseClicked(object? sender, EventArgs e)
    {
        var input = _inputEditor.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            await DisplayAlert(
                _isEnglish ? "Notice" : "提示",
                _isEnglish ? "Please enter a reminder description first." : "请先输入提醒描述。",
                _isEnglish ? "OK" : "确定");
            return;
        }

        // Cancels and disposes any previous request before starting a new one, so a late reply
        // from an older request cannot be rendered after this one.
        _parseCts?.Cancel();
        _parseCts?.Dispose();
        _parseCts = new CancellationTokenSource();
        // Disables the parse buttons while the request runs, so repeated taps do not pile up
        // requests.
        SetBusyState(true);

        try
        {
            var suggestion = await _parseHandler(input, _parseCts.Token);
            // RenderSuggestionPreview sets `_latestSuggestion` and `_latestFutureTodos`, which the
            // quick-mode check below reads.
            RenderSuggestionPreview(suggestion);
            // Quick mode finishes only when the parse succeeded and at least one reminder lies in
            // the future. Otherwise the page stays open with the status message that the render
            // set.
            if (_autoContinueOnSuccess &&
                _latestSuggestion?.Success == true &&
                _latestFutureTodos.Count > 0)
            {
                await CompleteAsync(new Result
                {
                    Confirmed = true,
                    UserInput = _inputEditor.Text?.Trim() ?? string.Empty,
                    Suggestion = _latestSuggestion,
                    PreviewTodos = _latestFutureTodos
                });
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus(
                _isEnglish ? "The current preview request was cancelled." : "当前预览请求已取消。",
                Color.FromArgb("#B45309"));
        }
        finally
        {
            SetBusyState(false);
        }
    }

    private async void OnContinueClicked(object? sender, EventArgs e)
    {
        if (_latestSuggestion is null || _latestFutureTodos.Count == 0)
        {
            return;
        }

        await CompleteAsync(new Result
        {
            Confirmed = true,
            UserInput = _inputEditor.Text?.Trim() ?? string.Empty,
            Suggestion = _latestSuggestion,
            PreviewTodos = _latestFutureTodos
        });
    }

    private void RenderSuggestionPreview(AiTodoSuggestionResult suggestion)
    {
        _latestSuggestion = suggestion;
        _previewItems.Clear();

        // Raw model output is shown only in preview mode, and only when it is not blank.
        _rawResponseEditor.Text = _autoContinueOnSuccess
            ? string.Empty
            : suggestion.RawResponse ?? string.Empty;
        _rawResponseEditor.IsVisible = !_autoContinueOnSuccess && !string.IsNullOrWhiteSpace(_rawResponseEditor.Text);

        if (!suggestion.Success)
        {
            _latestFutureTodos = Array.Empty<AiTodoSuggestionItem>();
            _summaryLabel.IsVisible = false;
            _noteLabel.Text = string.Empty;
            _noteLabel.IsVisible = false;
            // The failure message is shown as-is. A blank message falls back to the generic text
            // inside SetStatus.
            SetStatus(suggestion.Message, Color.FromArgb("#B91C1C"));
            UpdateContinueState();
            return;
        }

        // Sorts ascending by reminder time. The future filter then keeps items strictly later than
        // DateTime.Now, read separately for each item as it is checked.
        var orderedTodos = suggestion.Todos
            .OrderBy(item => item.RemindTime)
            .ToList();
        var futureTodos = orderedTodos
            .Where(item => item.RemindTime > DateTime.Now)
            .ToList();

        _latestFutureTodos = futureTodos;

        if (_autoContinueOnSuccess)
        {
            _summaryLabel.IsVisible = false;
            _noteLabel.Text = string.Empty;
            _noteLabel.IsVisible = false;

            // A successful but unmatched or empty result gets the suggestion's message, or a "no
            // valid title and time" fallback when that message is blank.
            if (!suggestion.Matched || suggestion.Todos.Count == 0)
            {
                SetStatus(
                    string.IsNullOrWhiteSpace(suggestion.Message)
                        ? (_isEnglish ? "No valid title and time were found yet." : "还没有识别到有效的标题和时间。")
                        : suggestion.Message,
                    Color.FromArgb("#B45309"));
            }
            else if (futureTodos.Count == 0)
            {
                SetStatus(
                    _isEnglish
                        ? "The parsed reminder times are all in the past. Please revise the input and try again."
                        : "解析出的提醒时间都在过去，请修改输入后重试。",
                    Color.FromArgb("#B45309"));
            }
            else
            {
                SetStatus(
                    _isEnglish ? "Parsed successfully. Opening the review page..." : "解析成功，正在打开确认页...",
                    Color.FromArgb("#0F766E"));
            }

            UpdateContinueState();
            return;
        }

        // Preview mode lists every parsed item, past ones included, and marks the past ones as not
        // going to be added.
        foreach (var item in orderedTodos)
        {
            // An item exactly at the current time counts as past, matching the strict greater-than
            // filter used for futureTodos.
            var isPast = item.RemindTime <= DateTime.Now;
            _previewItems.Add(new PreviewTodoItem
            {
                Title = string.IsNullOrWhiteSpace(item.Title)
                    ? (_isEnglish ? "(Untitled)" : "（未命名）")
                    : item.Title,
                RemindTimeText = item.RemindTime.ToString("yyyy-MM-dd HH:mm"),
                StatusText = isPast
                    ? (_isEnglish ? "Past time - will not be added" : "时间已过，不会添加")
                    : string.Empty,
                Description = BuildPreviewDescription(item)
            });
        }

        var hiddenCount = Math.Max(0, suggestion.Todos.Count - futureTodos.Count);
        _summaryLabel.IsVisible = true;
        _summaryLabel.Text = _isEnglish
            ? $"Parsed {suggestion.Todos.Count} item(s), {futureTodos.Count} future item(s) ready for review."
            : $"共解析 {suggestion.Todos.Count} 条，其中 {futureTodos.Count} 条可继续确认。";
        // A message from the suggestion takes priority over the filtered-count note.
        if (!string.IsNullOrWhiteSpace(suggestion.Message))
        {
            _noteLabel.Text = suggestion.Message;
            _noteLabel.IsVisible = true;
        }
        else if (hiddenCount > 0)
        {
            _noteLabel.Text = _isEnglish
                ? $"Filtered out {hiddenCount} past item(s)."
                : $"已过滤 {hiddenCount} 条过去时间的待办。";
            _noteLabel.IsVisible = true;
        }
        else
        {
            _noteLabel.Text = string.Empty;
            _noteLabel.IsVisible = false;
        }

        // Uses the same three-way status choice as quick mode, but the wording asks the user to
        // preview again instead of retry.
        if (!suggestion.Matched || suggestion.Todos.Count == 0)
        {
            SetStatus(
                string.IsNullOrWhiteSpace(suggestion.Message)
                    ? (_isEnglish ? "No valid title and time were found yet." : "还没有识别到有效的标题和时间。")
                    : suggestion.Message,
                Color.FromArgb("#B45309"));
        }
        else if (futureTodos.Count == 0)
        {
            SetStatus(
                _isEnglish
                    ? "The parsed reminder times are all in the past. Please revise the input and preview again."
                    : "解析出的提醒时间都在过去，请修改后重新预览。",
                Color.FromArgb("#B45309"));
        }
        else
        {
            SetStatus(
                _isEnglish ? "Preview looks good. You can continue to the review page." : "预览结果已准备好，可以继续进入确认页。",
                Color.FromArgb("#0F766E"));
        }

        UpdateContinueState();
    }

    private void SetBusyState(bool isBusy)
    {
        if (_quickParseButton is not null)
        {
            _quickParseButton.IsEnabled = !isBusy;
            _quickParseButton.Opacity = isBusy ? 0.55 : 1;
        }

        _parseButton.IsEnabled = !isBusy;
        _continueButton.IsEnabled = !isBusy && _latestFutureTodos.Count > 0;
        _busyIndicator.IsVisible = isBusy;
        _busyIndicator.IsRunning = isBusy;
    }

    private void SetStatus(string message, Color color)
    {
        // A blank message becomes a generic "preview finished" text, so the status label is never
        // empty after a render.
        _statusLabel.Text = string.IsNullOrWhiteSpace(message)
            ? (_isEnglish ? "Preview finished." : "预览已完成。")
            : message;
        _statusLabel.TextColor = color;
    }

    private void UpdateContinueState()
    {
        var canContinue = _latestSuggestion?.Success == true && _latestFutureTodos.Count > 0;
        _continueButton.IsEnabled = canContinue;
        _continueButton.Opacity = canContinue ? 1 : 0.55;
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // Does nothing in preview mode, before layout (height 0), or when the card is absent.
        if (!_autoContinueOnSuccess || _sheetCard is null || Height <= 0)
        {
            return;
        }

        // Clamps the sheet to 52% of the page height, between 320 and 460. For example, height 800
        // gives 416, height 500 gives 260 raised to 320, and height 1000 gives 520 capped at 460.
        _sheetCard.HeightRequest = Math.Max(320, Math.Min(Height * 0.52, 460));
    }

    /// <summary>
    /// Ignores repeat calls while a close is in progress. It sets `_isClosing` before popping so
    /// OnDisappearing leaves the result alone, and it pops only when this page is on the modal
    /// stack.
    /// </summary>
    private async Task CompleteAsync(Result? result)
    {
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        try
        {
            if (Navigation.ModalStack.Contains(this))
            {
                await Navigation.PopModalAsync();
            }
        }
        finally
        {
            // Runs even if the pop throws, so the caller's task still completes. TrySetResult
            // ignores the call if OnDisappearing already completed the task.
            _completionSource.TrySetResult(result);
            _isClosing = false;
        }
    }

    /// <summary>
    /// Builds the multi-line card text. The first line is the repeat summary from the helper,
    /// followed by the item's description or a "no extra note" placeholder. Blank parts are dropped
    /// before joining with newlines.
    /// </summary>
    private string BuildPreviewDescription(AiTodoSuggestionItem item)
    {
        var parts = new List<string>
        {
            AiTodoSuggestionHelper.BuildRepeatSummary(item, _isEnglish)
        };

        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            parts.Add(item.Description);
        }
        else
        {
            parts.Add(_isEnglish ? "No extra note." : "没有额外备注。");
        }

        return string.Join(Environment.NewLine, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    public sealed class Result
    {
        public bool Confirmed { get; init; }
        public string UserInput { get; init; } = string.Empty;
        public AiTodoSuggestionResult? Suggestion { get; init; }
        public IReadOnlyList<AiTodoSuggestionItem> PreviewTodos { get; init; } = Array.Empty<AiTodoSuggestionItem>();
    }

    /// <summary>
    /// Holds display-ready strings for one list card. Properties are init-only with no change
    /// notification, so each render replaces whole items rather than editing them.
    /// </summary>
    private sealed class PreviewTodoItem
    {
        /// <summary>
        /// Drives the status label's visibility. It is true only for items given the past-time
        /// warning.
        /// </summary>
        public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);
        public string Title { get; init; } = string.Empty;
        public string RemindTimeText { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
    }
}
