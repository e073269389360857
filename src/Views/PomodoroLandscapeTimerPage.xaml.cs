/*
 * Shows a landscape flip-clock for a pomodoro timer whose state lives in a shared view model. A
 * "minutes" query value sets the duration, and the first appearance passes it to the view model.
 * Each appearance forces landscape orientation and paints all four digits without animation. Later
 * digit changes are merged into one main-thread loop that flips each changed card in turn, using a
 * cache of shown values. Leaving the page stops the session and restores orientation and the
 * status bar.
 */
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class PomodoroLandscapeTimerPage : ContentPage, IQueryAttributable
{
    private readonly PomodoroTimerViewModel _viewModel;
    /// <summary>
    /// Maps each card key ("MinuteTens", "MinuteOnes", "SecondTens", "SecondOnes") to the digit the
    /// card currently shows. A card flips only when this differs from the view model.
    /// </summary>
    private readonly Dictionary<string, string> _digitCache = new();
    private bool _isInitialized;
    private bool _isPageVisible;
    /// <summary>
    /// True from the moment a refresh loop is queued until it finishes, so at most one loop runs at
    /// a time.
    /// </summary>
    private bool _digitRefreshPending;
    /// <summary>
    /// Used when no parsable "minutes" query value arrives.
    /// </summary>
    private int _durationMinutes = 25;

    public PomodoroLandscapeTimerPage(PomodoroTimerViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.TimerCompleted += OnTimerCompleted;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("minutes", out var rawValue))
        {
            // Takes effect only before the first appearance, because EnsureInitialized passes the
            // duration to the view model just once per page instance.
            _durationMinutes = ParseMinutes(rawValue);
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _isPageVisible = true;
        await Services.PageOrientationService.SetAsync(Services.PageOrientationMode.Landscape);
        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
        {
            await Services.PageOrientationService.SetStatusBarColorAsync("#0F172A", false);
        }
        EnsureInitialized();
        // Writes all four digits straight to the labels and overwrites the cache. On reappearance
        // the cards match the view model with no flip animation.
        ApplyDigits(initial: true);
    }

    protected override async void OnDisappearing()
    {
        _isPageVisible = false;
        // The session stops whenever the page is hidden, including on back navigation from
        // OnCloseClicked.
        _viewModel.StopSession();
        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
        {
            await Services.PageOrientationService.ResetStatusBarAsync();
        }
        await Services.PageOrientationService.SetAsync(Services.PageOrientationMode.Default);
        base.OnDisappearing();
    }

    private void EnsureInitialized()
    {
        if (_isInitialized)
        {
            return;
        }

        _isInitialized = true;
        _viewModel.Initialize(_durationMinutes, PomodoroDisplayMode.Landscape);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PomodoroTimerViewModel.MinuteTensDigit)
            && e.PropertyName != nameof(PomodoroTimerViewModel.MinuteOnesDigit)
            && e.PropertyName != nameof(PomodoroTimerViewModel.SecondTensDigit)
            && e.PropertyName != nameof(PomodoroTimerViewModel.SecondOnesDigit))
        {
            return;
        }

        // 先合并短时间内的多次数字属性变更，避免分钟和秒钟补零更新时各自重复入队动画。
        if (_digitRefreshPending)
        {
            return;
        }

        // Digit changes that arrive while a refresh is running are skipped. The running refresh
        // reads each digit from the view model only when it reaches that card, so it runs again
        // while a card's digit differs from the view model's: a stopped timer sends no later change.
        _digitRefreshPending = true;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                do
                {
                    await ApplyDigitsAsync();
                }
                // Indexing the cache cannot throw here: the first pass of ApplyDigitsAsync stores
                // any missing key through SetDigit.
                while (_digitCache["MinuteTens"] != _viewModel.MinuteTensDigit
                    || _digitCache["MinuteOnes"] != _viewModel.MinuteOnesDigit
                    || _digitCache["SecondTens"] != _viewModel.SecondTensDigit
                    || _digitCache["SecondOnes"] != _viewModel.SecondOnesDigit);
            }
            finally
            {
                _digitRefreshPending = false;
            }
        });
    }

    private void OnTimerCompleted(object? sender, PomodoroTimerCompletedEventArgs e)
    {
        // A completion that happens while the page is hidden shows no alert.
        if (!_isPageVisible)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await DisplayAlert(e.Title, e.Message, Services.LocalizationService.Instance.Get("Common_Ok"));
        });
    }

    private void ApplyDigits(bool initial)
    {
        SetDigit("MinuteTens", MinuteTensTopLabel, MinuteTensBottomLabel, _viewModel.MinuteTensDigit, initial);
        SetDigit("MinuteOnes", MinuteOnesTopLabel, MinuteOnesBottomLabel, _viewModel.MinuteOnesDigit, initial);
        SetDigit("SecondTens", SecondTensTopLabel, SecondTensBottomLabel, _viewModel.SecondTensDigit, initial);
        SetDigit("SecondOnes", SecondOnesTopLabel, SecondOnesBottomLabel, _viewModel.SecondOnesDigit, initial);
    }

    private async Task ApplyDigitsAsync()
    {
        await UpdateDigitAsync("MinuteTens", MinuteTensCard, MinuteTensTopLabel, MinuteTensBottomLabel, _viewModel.MinuteTensDigit);
        await UpdateDigitAsync("MinuteOnes", MinuteOnesCard, MinuteOnesTopLabel, MinuteOnesBottomLabel, _viewModel.MinuteOnesDigit);
        await UpdateDigitAsync("SecondTens", SecondTensCard, SecondTensTopLabel, SecondTensBottomLabel, _viewModel.SecondTensDigit);
        await UpdateDigitAsync("SecondOnes", SecondOnesCard, SecondOnesTopLabel, SecondOnesBottomLabel, _viewModel.SecondOnesDigit);
    }

    private void SetDigit(string key, Label topLabel, Label bottomLabel, string value, bool initial)
    {
        topLabel.Text = value;
        bottomLabel.Text = value;

        // With initial false, an existing cache entry is left unchanged. Only a missing key is
        // filled.
        if (initial || !_digitCache.ContainsKey(key))
        {
            _digitCache[key] = value;
        }
    }

    private async Task UpdateDigitAsync(string key, Border card, Label topLabel, Label bottomLabel, string nextValue)
    {
        // A card with no cached digit is set directly, without animation.
        if (!_digitCache.TryGetValue(key, out var current))
        {
            SetDigit(key, topLabel, bottomLabel, nextValue, initial: true);
            return;
        }

        if (current == nextValue)
        {
            return;
        }

        // The cache takes the new digit before the animation starts. The loop check in
        // OnViewModelPropertyChanged compares against this target, not against what is drawn
        // mid-flip.
        _digitCache[key] = nextValue;
        card.AnchorY = 0.5;
        // The card turns edge-on (90°) over 110 ms while dimming, so the text swap below is
        // hidden. It then jumps to -90° and turns back to flat over 160 ms. Each changed card
        // takes about 270 ms, and cards flip one after another, so a pass that changes all four
        // digits takes about 1.08 s.
        await Task.WhenAll(
            card.RotateXTo(90, 110, Easing.CubicIn),
            card.FadeTo(0.82, 110, Easing.CubicIn));

        topLabel.Text = nextValue;
        bottomLabel.Text = nextValue;
        card.RotationX = -90;

        await Task.WhenAll(
            card.RotateXTo(0, 160, Easing.CubicOut),
            card.FadeTo(1, 160, Easing.CubicOut));
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    private static int ParseMinutes(object? rawValue)
    {
        if (rawValue is int minutes)
        {
            return minutes;
        }

        // An int is returned as is. Otherwise the value's string is URL-unescaped and parsed: "15"
        // gives 15, while null or "abc" gives 25. Values such as "0" or "-5" parse and are
        // returned unchanged.
        return int.TryParse(Uri.UnescapeDataString(rawValue?.ToString() ?? string.Empty), out var parsedMinutes)
            ? parsedMinutes
            : 25;
    }
}
