/*
 * Hosts a to-do page that shows one of two HTML-based views, classic or timepage, chosen by the
 * view model's layout mode, and places it in a phone host or a desktop host. The lifecycle
 * handlers decide when to reload data. They weigh first appearance, the query-set refresh flag, a
 * static appearance-refresh request and empty collections. Handlers for layout, language and theme
 * changes post work to the main thread, which reapplies the overview label, the chrome colors and
 * the host placement. Each HTML view and the overview page is created once and reused.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using TodoReminderApp.Controls;
using TodoReminderApp.Helpers;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

[QueryProperty(nameof(NeedRefresh), nameof(NeedRefresh))]
[QueryProperty(nameof(OpenBackdrop), nameof(OpenBackdrop))]
public partial class TodoListPage : ContentPage
{
    private static readonly Brush ClassicPageBackgroundBrush = new SolidColorBrush(Color.FromArgb("#F6F8FB"));
    private static readonly Brush ClassicTopBarBackgroundBrush = new SolidColorBrush(Color.FromArgb("#F8FAFC"));
    private static readonly Brush ClassicTopBarStrokeBrush = new SolidColorBrush(Color.FromArgb("#E2E8F0"));
    private static readonly Color ClassicTopBarTitleColor = Color.FromArgb("#0F172A");
    private static readonly Color ClassicTopBarSubtitleColor = Color.FromArgb("#64748B");
    private static readonly Color ClassicTopBarButtonBackgroundColor = Colors.White;
    private static readonly Color ClassicTopBarButtonTextColor = Color.FromArgb("#0F172A");
    private static readonly Brush ClassicDrawerBackgroundBrush =
        new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(Color.FromArgb("#FFFFFF"), 0.0f),
                new GradientStop(Color.FromArgb("#F7FBFF"), 1.0f)
            },
            new Point(0, 0),
            new Point(1, 1));

    private static readonly Brush ClassicDrawerStrokeBrush = new SolidColorBrush(Color.FromArgb("#D7E3F3"));
    private static readonly Color ClassicDrawerTitleColor = Color.FromArgb("#0F172A");
    private static readonly Color ClassicDrawerSubtitleColor = Color.FromArgb("#475569");
    private static readonly Color ClassicDrawerMutedColor = Color.FromArgb("#64748B");
    private static readonly Color ClassicDrawerButtonBackgroundColor = Color.FromArgb("#F8FAFC");
    private static readonly Color ClassicDrawerButtonTextColor = Color.FromArgb("#0F172A");
    private static readonly Color ClassicDrawerDangerButtonBackgroundColor = Color.FromArgb("#D64545");
    private static readonly Color ClassicDrawerDangerButtonTextColor = Colors.White;
    private static readonly Color ClassicDrawerDividerColor = Color.FromArgb("#D7E3F3");
    private static readonly Brush ClassicIconChipBackgroundBrush = new SolidColorBrush(Color.FromArgb("#F8FAFC"));
    private static readonly Brush ClassicIconChipStrokeBrush = new SolidColorBrush(Color.FromArgb("#E2E8F0"));
    /// <summary>
    /// Shared with both HTML views as their binding context and with the overview page, so all of
    /// them read and change the same state.
    /// </summary>
    private readonly TodoListViewModel _viewModel;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Created on first need by EnsureClassicTodoViewCreated and kept for the page's lifetime, so
    /// switching layouts reattaches this same instance instead of building a new one.
    /// </summary>
    private ClassicTodoHtmlView? _classicTodoHtmlView;
    private TimepageHtmlView? _timepageHtmlView;
    /// <summary>
    /// Built on the first overview tap and reused on later taps, each time wrapped in a fresh
    /// NavigationPage.
    /// </summary>
    private TimepageOverviewPage? _timepageOverviewPage;
    /// <summary>
    /// Set through the NeedRefresh query property. It forces a reload on the next appearance or
    /// navigation, after which it is cleared.
    /// </summary>
    private bool _needRefresh;
    private bool _openBackdropRequested;
    /// <summary>
    /// Tells the first appearance apart from later ones. OnNavigatedTo does nothing until this is
    /// true, and UpdateLayoutHosts only sends the timepage view its appearing notice once it is
    /// true.
    /// </summary>
    private bool _hasAppearedOnce;
    /// <summary>
    /// Blocks a second modal push while one is still awaiting, for example on a quick double tap.
    /// </summary>
    private bool _isOpeningOverview;

    public TodoListPage(TodoListViewModel viewModel)
    {
        try
        {
            // A failure here is logged under a fixed label and rethrown, so construction still
            // fails but leaves a diagnostic record.
            InitializeComponent();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("TodoListPage.InitializeComponent", ex);
            throw;
        }

        _viewModel = viewModel;
        BindingContext = viewModel;
        // Subscriptions are made before the initial apply calls, so any change raised after
        // construction reapplies the label, the chrome and the hosts.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _localizer.LanguageChanged += OnLanguageChanged;
        TimepageThemeCatalog.ThemeSelectionChanged += OnThemeSelectionChanged;
        ApplyOverviewActionState();
        ApplyChromeTheme();
        // Builds only the view for the current layout ahead of the first appearance; the other
        // view is left for UpdateLayoutHosts to create if the layout later switches.
        WarmupCurrentLayoutView();
    }

    public bool NeedRefresh
    {
        get => _needRefresh;
        set => _needRefresh = value;
    }

    /// <summary>
    /// Set through the OpenBackdrop query property to ask that the theme sheet open once the page
    /// has appeared.
    /// </summary>
    public bool OpenBackdrop
    {
        get => _openBackdropRequested;
        set => _openBackdropRequested = value;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Recorded before the flag is set, so the first call sees true here and every later call
        // sees false.
        var isFirstAppearance = !_hasAppearedOnce;
        _hasAppearedOnce = true;

        _viewModel.RegisterAsActiveInstance();
        // Read once into a local so the same value drives both the group load and the layout
        // refresh below.
        var shouldRefreshFromAppearance = TodoListViewModel.ConsumeAppearanceRefreshRequest();
        var needsForcedRefresh = _needRefresh;

        // The saved layout mode is restored before UpdateLayoutHosts runs, so host placement
        // matches the restored mode and not a stale one.
        _viewModel.ApplySavedLayoutMode();
        ApplyOverviewActionState();
        ApplyChromeTheme();
        UpdateLayoutHosts();

        var shouldRefreshClassic = _viewModel.IsClassicLayout && _viewModel.Todos.Count == 0;
        var shouldRefreshTimepage = _viewModel.IsTimepageLayout && _viewModel.TimepageTodos.Count == 0;
        // Groups reload on the first appearance, on a forced or requested refresh, or when none
        // are loaded. Example: on a later appearance with 3 groups and no flags set, this is false
        // and a completed task is used instead.
        var shouldLoadGroups = isFirstAppearance ||
                               needsForcedRefresh ||
                               shouldRefreshFromAppearance ||
                               _viewModel.Groups.Count == 0;
        // The group load starts without being awaited, so it runs alongside the layout refresh and
        // is only awaited at the end.
        var loadGroupsTask = shouldLoadGroups
            ? _viewModel.LoadGroupsAsync()
            : Task.CompletedTask;

        if (isFirstAppearance || shouldRefreshClassic || shouldRefreshTimepage || shouldRefreshFromAppearance || needsForcedRefresh)
        {
            await _viewModel.RefreshCurrentLayoutAsync(isFirstAppearance);
        }

        // Cleared only after the awaited refresh returns, so an exception from the refresh leaves
        // the flag set.
        _needRefresh = false;

        if (_openBackdropRequested)
        {
            // Cleared before the delay so that a new appearance during the wait does not open the
            // sheet a second time.
            _openBackdropRequested = false;
            await Task.Delay(60);
            await OpenBackdropAsync();
        }

        // Awaited last, so a failure in the group load surfaces only after the refresh and the
        // backdrop steps have run.
        await loadGroupsTask;
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);

        // OnAppearing handles the first showing itself, so this only reacts to later navigations.
        if (!_hasAppearedOnce)
        {
            return;
        }

        var needsForcedRefresh = _needRefresh;
        var shouldRefreshFromAppearance = TodoListViewModel.ConsumeAppearanceRefreshRequest();

        if (!needsForcedRefresh && !shouldRefreshFromAppearance)
        {
            return;
        }

        // The refresh is posted to the main thread. The finally block clears the forced flag even
        // if the refresh throws.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                _viewModel.RegisterAsActiveInstance();
                UpdateLayoutHosts();
                await _viewModel.RefreshCurrentLayoutAsync(false);
            }
            finally
            {
                _needRefresh = false;
            }
        });
    }

    protected override void OnDisappearing()
    {
        // Lets the timepage view know its host is leaving before the base handler runs.
        _timepageHtmlView?.NotifyHostDisappearing();
        base.OnDisappearing();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the three layout-related property names, compared ordinally, trigger host and
        // chrome updates; other property changes are ignored.
        if (string.Equals(e.PropertyName, nameof(TodoListViewModel.IsClassicLayout), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(TodoListViewModel.IsTimepageLayout), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(TodoListViewModel.CurrentLayoutMode), StringComparison.Ordinal))
        {
            // Posted to the main thread so the UI updates run there whichever thread raised the
            // event.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ApplyOverviewActionState();
                ApplyChromeTheme();
                UpdateLayoutHosts();
            });
        }
    }

    private void ApplyOverviewActionState()
    {
        // Shows the English label when the localizer reports English and the other built-in label
        // otherwise.
        OverviewActionButton.Text = _localizer.IsEnglish ? "Overview" : "月度总览";
    }

    private async void OnOpenOverviewClicked(object? sender, EventArgs e)
    {
        if (_isOpeningOverview)
        {
            return;
        }

        _isOpeningOverview = true;
        try
        {
            // Creates the overview page on first use only; later taps push the same page instance
            // again.
            _timepageOverviewPage ??= new TimepageOverviewPage(_viewModel);
            await Navigation.PushModalAsync(new NavigationPage(_timepageOverviewPage));
        }
        finally
        {
            // Reset in finally so a failed push does not leave the button blocked.
            _isOpeningOverview = false;
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyOverviewActionState();
            ApplyChromeTheme();
        });
    }

    /// <summary>
    /// Moves the single view for the active layout into the phone host or the desktop host and
    /// empties every host of the other layout. When neither layout is active, it empties and hides
    /// all four hosts. Content is only reassigned when it differs, so a view already in place is
    /// not detached and reattached.
    /// </summary>
    private void UpdateLayoutHosts()
    {
        if (_viewModel.IsClassicLayout)
        {
            EnsureClassicTodoViewCreated();

            if (_viewModel.IsPhoneDevice)
            {
                // The other host is emptied first so the one view instance is detached before it
                // is attached elsewhere.
                if (ClassicDesktopLayoutHost.Content != null)
                {
                    ClassicDesktopLayoutHost.Content = null;
                }

                if (!ReferenceEquals(ClassicLayoutHost.Content, _classicTodoHtmlView))
                {
                    ClassicLayoutHost.Content = _classicTodoHtmlView;
                }

                // On phones the view sits inside a visible refresh host, and the desktop host is
                // hidden.
                ClassicRefreshHost.IsVisible = true;
                ClassicDesktopLayoutHost.IsVisible = false;
            }
            else
            {
                if (ClassicLayoutHost.Content != null)
                {
                    ClassicLayoutHost.Content = null;
                }

                if (!ReferenceEquals(ClassicDesktopLayoutHost.Content, _classicTodoHtmlView))
                {
                    ClassicDesktopLayoutHost.Content = _classicTodoHtmlView;
                }

                ClassicRefreshHost.IsVisible = false;
                ClassicDesktopLayoutHost.IsVisible = true;
            }

            if (TimepageLayoutHost.Content != null)
            {
                TimepageLayoutHost.Content = null;
            }

            if (TimepageDesktopLayoutHost.Content != null)
            {
                TimepageDesktopLayoutHost.Content = null;
            }

            TimepageRefreshHost.IsVisible = false;
            TimepageDesktopLayoutHost.IsVisible = false;
            // The timepage view is told it is hidden whenever the classic layout takes over.
            _timepageHtmlView?.NotifyHostDisappearing();
            return;
        }

        if (_viewModel.IsTimepageLayout)
        {
            EnsureTimepageHtmlViewCreated();

            if (_viewModel.IsPhoneDevice)
            {
                if (TimepageDesktopLayoutHost.Content != null)
                {
                    TimepageDesktopLayoutHost.Content = null;
                }

                if (!ReferenceEquals(TimepageLayoutHost.Content, _timepageHtmlView))
                {
                    TimepageLayoutHost.Content = _timepageHtmlView;
                }

                TimepageRefreshHost.IsVisible = true;
                TimepageDesktopLayoutHost.IsVisible = false;
            }
            else
            {
                if (TimepageLayoutHost.Content != null)
                {
                    TimepageLayoutHost.Content = null;
                }

                if (!ReferenceEquals(TimepageDesktopLayoutHost.Content, _timepageHtmlView))
                {
                    TimepageDesktopLayoutHost.Content = _timepageHtmlView;
                }

                TimepageRefreshHost.IsVisible = false;
                TimepageDesktopLayoutHost.IsVisible = true;
            }

            if (ClassicLayoutHost.Content != null)
            {
                ClassicLayoutHost.Content = null;
            }

            if (ClassicDesktopLayoutHost.Content != null)
            {
                ClassicDesktopLayoutHost.Content = null;
            }

            ClassicRefreshHost.IsVisible = false;
            ClassicDesktopLayoutHost.IsVisible = false;

            // Before the first appearance, placing the timepage view sends no appearing notice;
            // OnAppearing sets the flag before it calls this method, so that path does send one.
            if (_hasAppearedOnce)
            {
                _timepageHtmlView?.NotifyHostAppearing();
            }
            return;
        }

        if (ClassicLayoutHost.Content != null)
        {
            ClassicLayoutHost.Content = null;
        }

        if (ClassicDesktopLayoutHost.Content != null)
        {
            ClassicDesktopLayoutHost.Content = null;
        }

        if (TimepageLayoutHost.Content != null)
        {
            TimepageLayoutHost.Content = null;
        }

        if (TimepageDesktopLayoutHost.Content != null)
        {
            TimepageDesktopLayoutHost.Content = null;
        }

        ClassicRefreshHost.IsVisible = false;
        ClassicDesktopLayoutHost.IsVisible = false;
        TimepageRefreshHost.IsVisible = false;
        TimepageDesktopLayoutHost.IsVisible = false;
        _timepageHtmlView?.NotifyHostDisappearing();
    }

    private void WarmupCurrentLayoutView()
    {
        if (_viewModel.IsClassicLayout)
        {
            EnsureClassicTodoViewCreated();
            return;
        }

        if (_viewModel.IsTimepageLayout)
        {
            EnsureTimepageHtmlViewCreated();
        }
    }

    /// <summary>
    /// Does nothing if the view exists. If creation throws, the field stays null, so the next call
    /// tries again after the failure is logged.
    /// </summary>
    private void EnsureClassicTodoViewCreated()
    {
        if (_classicTodoHtmlView != null)
        {
            return;
        }

        try
        {
            _classicTodoHtmlView = new ClassicTodoHtmlView
            {
                BindingContext = _viewModel
            };
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("ClassicTodoHtmlView.Create", ex);
            throw;
        }
    }

    private void EnsureTimepageHtmlViewCreated()
    {
        if (_timepageHtmlView != null)
        {
            return;
        }

        try
        {
            _timepageHtmlView = new TimepageHtmlView
            {
                BindingContext = _viewModel
            };
            // The handler is attached only here, and this point is reached once per created view,
            // so it is never attached twice to the same instance.
            _timepageHtmlView.ThemeChanged += OnTimepageThemeChanged;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("TimepageHtmlView.Create", ex);
            throw;
        }
    }

    private void OnTimepageThemeChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(ApplyChromeTheme);
    }

    private void OnThemeSelectionChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyChromeTheme();
        });
    }

    /// <summary>
    /// Closes the chrome menu if a chrome view model is present and waits 60 ms. It then opens the
    /// theme sheet of the active layout's view, checking timepage first. If that view has not been
    /// created yet, nothing opens.
    /// </summary>
    public async Task OpenBackdropAsync()
    {
        PageChrome.ChromeViewModel?.CloseMenuCommand.Execute(null);
        await Task.Delay(60);

        if (_viewModel.IsTimepageLayout && _timepageHtmlView != null)
        {
            await _timepageHtmlView.OpenThemeSheetAsync();
            return;
        }

        if (_viewModel.IsClassicLayout && _classicTodoHtmlView != null)
        {
            await _classicTodoHtmlView.OpenThemeSheetAsync();
        }
    }

    private void ApplyChromeTheme()
    {
        // The preferred theme is fetched on every call, so each trigger picks up the current
        // selection.
        var theme = TimepageChromeThemeCatalog.GetPreferredTheme();

        BackgroundColor = theme.Background;
        PageChrome.PageBackgroundBrush = theme.CreatePageBrush();
        PageChrome.TopBarBackgroundBrush = theme.CreateTopBarBrush();
        PageChrome.TopBarStrokeBrush = theme.CreateTopBarStrokeBrush();
        PageChrome.TopBarTitleColor = theme.Text;
        PageChrome.TopBarSubtitleColor = theme.Muted;
        PageChrome.TopBarButtonBackgroundColor = theme.CardAlt;
        PageChrome.TopBarButtonTextColor = theme.Text;
        // The drawer reuses the page brush and the top-bar stroke, so it always matches the page.
        PageChrome.DrawerBackgroundBrush = theme.CreatePageBrush();
        PageChrome.DrawerStrokeBrush = theme.CreateTopBarStrokeBrush();
        PageChrome.DrawerTitleColor = theme.Text;
        PageChrome.DrawerSubtitleColor = theme.Muted;
        PageChrome.DrawerMutedColor = theme.Muted;
        PageChrome.DrawerButtonBackgroundColor = theme.CardAlt;
        PageChrome.DrawerButtonTextColor = theme.Text;
        // The danger button keeps fixed colors whatever the theme.
        PageChrome.DrawerDangerButtonBackgroundColor = Color.FromArgb("#D64545");
        PageChrome.DrawerDangerButtonTextColor = Colors.White;
        PageChrome.DrawerDividerColor = theme.Border;
    }
}
