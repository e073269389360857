/*
 * Hosts a page's header, body and top-bar actions inside a shared frame with a top bar and a
 * slide-out drawer. When a content property is set, its value goes straight into the matching host
 * view. The constructor attaches an AppChromeViewModel from whichever service provider is
 * reachable, and retries on every handler change until one is found. Only then do the leading
 * button's menu label, the subtitle and the drawer's visibility bind to it. UpdateLeadingButton
 * switches the button between the view model's menu text and a fixed back label, and
 * OnLeadingClicked picks the matching action at click time.
 */
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;
using TodoReminderApp.Views;

namespace TodoReminderApp.Controls;

/// <summary>
/// Page frame every page uses: a top bar (menu or back button, title, the page's actions), an
/// optional header, the body, and a slide-out drawer over them. Header, body and actions keep the
/// page's binding context; only the leading button, the subtitle and the drawer bind the
/// AppChromeViewModel taken from DI.
/// </summary>
public partial class AppChromeLayout : ContentView
{
    /// <summary>
    /// Every property here is built through the Create helper below. Only the ones given a changed
    /// callback push their value into the visual tree from code; the rest have no callback in this
    /// class.
    /// </summary>
    public static readonly BindableProperty TitleTextProperty = Create(nameof(TitleText), string.Empty);
    /// <summary>
    /// True: the leading button toggles the drawer. False (detail pages): it goes back.
    /// </summary>
    public static readonly BindableProperty UseMenuButtonProperty = Create(nameof(UseMenuButton), true, (chrome, _) => chrome.UpdateLeadingButton());
    /// <summary>
    /// Adds a drawer button that opens the todo page's backdrop sheet.
    /// </summary>
    public static readonly BindableProperty ShowDrawerQuickActionProperty = Create(nameof(ShowDrawerQuickAction), false);
    /// <summary>
    /// Setting a view replaces whatever the host held, and null empties the host. The callback runs
    /// only when the value changes, so assigning the same view again does nothing.
    /// </summary>
    public static readonly BindableProperty BodyContentProperty = Create<View?>(nameof(BodyContent), null, (chrome, view) => chrome.BodyHost.Content = view);
    public static readonly BindableProperty HeaderContentProperty = Create<View?>(nameof(HeaderContent), null, (chrome, view) => chrome.HeaderHost.Content = view);
    public static readonly BindableProperty RightActionsContentProperty = Create<View?>(nameof(RightActionsContent), null, (chrome, view) => chrome.RightActionsHost.Content = view);

    /// <summary>
    /// Unlike the other brushes, the page background defaults to null.
    /// </summary>
    public static readonly BindableProperty PageBackgroundBrushProperty = Create<Brush?>(nameof(PageBackgroundBrush), null);
    /// <summary>
    /// Colors.White and the Color defaults below are stored as Brush values through MAUI's implicit
    /// Color-to-Brush conversion, which yields a SolidColorBrush.
    /// </summary>
    public static readonly BindableProperty TopBarBackgroundBrushProperty = Create<Brush>(nameof(TopBarBackgroundBrush), Colors.White);
    public static readonly BindableProperty TopBarStrokeBrushProperty = Create<Brush>(nameof(TopBarStrokeBrush), Color.FromArgb("#E5E7EB"));
    public static readonly BindableProperty TopBarTitleColorProperty = Create(nameof(TopBarTitleColor), Color.FromArgb("#1F2937"));
    public static readonly BindableProperty TopBarSubtitleColorProperty = Create(nameof(TopBarSubtitleColor), Color.FromArgb("#6B7280"));
    public static readonly BindableProperty TopBarButtonBackgroundColorProperty = Create(nameof(TopBarButtonBackgroundColor), Color.FromArgb("#EEF2F7"));
    public static readonly BindableProperty TopBarButtonTextColorProperty = Create(nameof(TopBarButtonTextColor), Color.FromArgb("#1F2937"));
    public static readonly BindableProperty DrawerBackgroundBrushProperty = Create<Brush>(nameof(DrawerBackgroundBrush), Colors.White);
    public static readonly BindableProperty DrawerStrokeBrushProperty = Create<Brush>(nameof(DrawerStrokeBrush), Color.FromArgb("#E5E7EB"));
    public static readonly BindableProperty DrawerTitleColorProperty = Create(nameof(DrawerTitleColor), Color.FromArgb("#1F2937"));
    public static readonly BindableProperty DrawerSubtitleColorProperty = Create(nameof(DrawerSubtitleColor), Color.FromArgb("#4B5563"));
    public static readonly BindableProperty DrawerMutedColorProperty = Create(nameof(DrawerMutedColor), Color.FromArgb("#6B7280"));
    public static readonly BindableProperty DrawerButtonBackgroundColorProperty = Create(nameof(DrawerButtonBackgroundColor), Color.FromArgb("#EEF2F7"));
    public static readonly BindableProperty DrawerButtonTextColorProperty = Create(nameof(DrawerButtonTextColor), Color.FromArgb("#1F2937"));
    public static readonly BindableProperty DrawerDangerButtonBackgroundColorProperty = Create(nameof(DrawerDangerButtonBackgroundColor), Color.FromArgb("#D64545"));
    public static readonly BindableProperty DrawerDangerButtonTextColorProperty = Create(nameof(DrawerDangerButtonTextColor), Colors.White);
    public static readonly BindableProperty DrawerDividerColorProperty = Create(nameof(DrawerDividerColor), Color.FromArgb("#E5E7EB"));

    /// <summary>
    /// LeadingText is a plain property rather than a bindable one, so its setter must refresh the
    /// button itself.
    /// </summary>
    private string? _leadingText;

    public AppChromeLayout()
    {
        // This must run before AttachViewModel and UpdateLeadingButton, because both use named
        // elements that InitializeComponent creates.
        InitializeComponent();
        // Pages built before the app has a handler get the view model once they get their own.
        AttachViewModel(Application.Current?.Handler?.MauiContext?.Services ?? IPlatformApplication.Current?.Services);
        // This handler subscription stays for the control's lifetime. Once a view model is set,
        // AttachViewModel returns on its first check, so later handler changes cost only that
        // check.
        HandlerChanged += (_, _) => AttachViewModel(Handler?.MauiContext?.Services);
        // This explicit call is needed because UseMenuButton's callback fires only on a change.
        // Its default of true would otherwise never set the menu-text binding.
        UpdateLeadingButton();
    }

    /// <summary>
    /// Null until a service provider is reachable.
    /// </summary>
    public AppChromeViewModel? ChromeViewModel { get; private set; }

    /// <summary>
    /// Runs instead of going back when UseMenuButton is false.
    /// </summary>
    public ICommand? LeadingCommand { get; set; }

    /// <summary>
    /// Text of the back button; an arrow when unset.
    /// </summary>
    public string? LeadingText
    {
        get => _leadingText;
        set
        {
            _leadingText = value;
            // Refreshes at once, but the text shows only in back mode; in menu mode the binding to
            // MenuText keeps the label.
            UpdateLeadingButton();
        }
    }

    public string TitleText { get => (string)GetValue(TitleTextProperty); set => SetValue(TitleTextProperty, value); }
    public bool UseMenuButton { get => (bool)GetValue(UseMenuButtonProperty); set => SetValue(UseMenuButtonProperty, value); }
    public bool ShowDrawerQuickAction { get => (bool)GetValue(ShowDrawerQuickActionProperty); set => SetValue(ShowDrawerQuickActionProperty, value); }
    public View? BodyContent { get => (View?)GetValue(BodyContentProperty); set => SetValue(BodyContentProperty, value); }
    public View? HeaderContent { get => (View?)GetValue(HeaderContentProperty); set => SetValue(HeaderContentProperty, value); }
    public View? RightActionsContent { get => (View?)GetValue(RightActionsContentProperty); set => SetValue(RightActionsContentProperty, value); }
    public Brush? PageBackgroundBrush { get => (Brush?)GetValue(PageBackgroundBrushProperty); set => SetValue(PageBackgroundBrushProperty, value); }
    public Brush TopBarBackgroundBrush { get => (Brush)GetValue(TopBarBackgroundBrushProperty); set => SetValue(TopBarBackgroundBrushProperty, value); }
    public Brush TopBarStrokeBrush { get => (Brush)GetValue(TopBarStrokeBrushProperty); set => SetValue(TopBarStrokeBrushProperty, value); }
    public Color TopBarTitleColor { get => (Color)GetValue(TopBarTitleColorProperty); set => SetValue(TopBarTitleColorProperty, value); }
    public Color TopBarSubtitleColor { get => (Color)GetValue(TopBarSubtitleColorProperty); set => SetValue(TopBarSubtitleColorProperty, value); }
    public Color TopBarButtonBackgroundColor { get => (Color)GetValue(TopBarButtonBackgroundColorProperty); set => SetValue(TopBarButtonBackgroundColorProperty, value); }
    public Color TopBarButtonTextColor { get => (Color)GetValue(TopBarButtonTextColorProperty); set => SetValue(TopBarButtonTextColorProperty, value); }
    public Brush DrawerBackgroundBrush { get => (Brush)GetValue(DrawerBackgroundBrushProperty); set => SetValue(DrawerBackgroundBrushProperty, value); }
    public Brush DrawerStrokeBrush { get => (Brush)GetValue(DrawerStrokeBrushProperty); set => SetValue(DrawerStrokeBrushProperty, value); }
    public Color DrawerTitleColor { get => (Color)GetValue(DrawerTitleColorProperty); set => SetValue(DrawerTitleColorProperty, value); }
    public Color DrawerSubtitleColor { get => (Color)GetValue(DrawerSubtitleColorProperty); set => SetValue(DrawerSubtitleColorProperty, value); }
    public Color DrawerMutedColor { get => (Color)GetValue(DrawerMutedColorProperty); set => SetValue(DrawerMutedColorProperty, value); }
    public Color DrawerButtonBackgroundColor { get => (Color)GetValue(DrawerButtonBackgroundColorProperty); set => SetValue(DrawerButtonBackgroundColorProperty, value); }
    public Color DrawerButtonTextColor { get => (Color)GetValue(DrawerButtonTextColorProperty); set => SetValue(DrawerButtonTextColorProperty, value); }
    public Color DrawerDangerButtonBackgroundColor { get => (Color)GetValue(DrawerDangerButtonBackgroundColorProperty); set => SetValue(DrawerDangerButtonBackgroundColorProperty, value); }
    public Color DrawerDangerButtonTextColor { get => (Color)GetValue(DrawerDangerButtonTextColorProperty); set => SetValue(DrawerDangerButtonTextColorProperty, value); }
    public Color DrawerDividerColor { get => (Color)GetValue(DrawerDividerColorProperty); set => SetValue(DrawerDividerColorProperty, value); }

    /// <summary>
    /// Wraps BindableProperty.Create so that each callback receives the control and the new value
    /// already cast, and the old value is dropped. Example: Create&lt;View?&gt;("BodyContent",
    /// null, cb) registers a View? property whose changes call cb(chrome, newView).
    /// </summary>
    private static BindableProperty Create<T>(string name, T defaultValue, Action<AppChromeLayout, T>? changed = null)
        => BindableProperty.Create(name, typeof(T), typeof(AppChromeLayout), defaultValue,
            propertyChanged: changed is null ? null : (bindable, _, value) => changed((AppChromeLayout)bindable, (T)value));

    /// <summary>
    /// Only the first view model found is kept, so later handler changes keep the drawer's state.
    /// </summary>
    private void AttachViewModel(IServiceProvider? services)
    {
        // Returns early when a view model is already attached, when no provider is given, or when
        // the provider has no AppChromeViewModel. The "is not { }" pattern covers both a null
        // provider and a null service.
        if (ChromeViewModel != null || services?.GetService<AppChromeViewModel>() is not { } viewModel)
        {
            return;
        }

        ChromeViewModel = viewModel;
        // The context is set before the SetBinding below so that the IsVisible binding resolves
        // against the view model at once. This also lets the MenuText binding set earlier on
        // LeadingButton finally resolve.
        LeadingButton.BindingContext = SubtitleLabel.BindingContext = DrawerOverlay.BindingContext = viewModel;
        DrawerOverlay.SetBinding(IsVisibleProperty, nameof(AppChromeViewModel.IsMenuOpen));
        // The view model relabels on a language change; the quick action follows any change.
        viewModel.PropertyChanged += (_, _) => UpdateQuickActionText();
        // Sets the label now as well, since no property change may arrive for a while.
        UpdateQuickActionText();
    }

    /// <summary>
    /// Reads the language flag on each call and picks one of two fixed labels.
    /// </summary>
    private void UpdateQuickActionText()
        => QuickActionButton.Text = LocalizationService.Instance.IsEnglish ? "Backdrop" : "背景";

    private void UpdateLeadingButton()
    {
        // The MenuText path resolves against LeadingButton's own context. Until AttachViewModel
        // has set that context, the binding supplies no text.
        if (UseMenuButton)
        {
            LeadingButton.SetBinding(Button.TextProperty, nameof(AppChromeViewModel.MenuText));
            return;
        }

        // Removing the menu-text binding first keeps the view model's MenuText from driving the
        // label while in back mode.
        LeadingButton.RemoveBinding(Button.TextProperty);
        // Only null falls back to the arrow. Example: LeadingText null gives "←", "Close" gives
        // "Close", and "" leaves the button blank.
        LeadingButton.Text = LeadingText ?? "←";
    }

    /// <summary>
    /// Back means: the page's LeadingCommand, else a pop of the page's stack, else of the modal
    /// stack it sits in.
    /// </summary>
    private async void OnLeadingClicked(object? sender, EventArgs e)
    {
        // The mode is read at click time, so switching UseMenuButton needs no re-wiring. If no
        // view model is attached yet, a menu click does nothing.
        if (UseMenuButton)
        {
            ChromeViewModel?.ToggleMenuCommand.Execute(null);
        }
        else if (LeadingCommand != null)
        {
            LeadingCommand.Execute(null);
        }
        else if (Navigation.NavigationStack.Count > 1)
        {
            await Navigation.PopAsync();
        }
        else if (Navigation.ModalStack.Count > 0)
        {
            await Navigation.PopModalAsync();
        }
    }

    /// <summary>
    /// Opens the backdrop sheet of the todo page this frame sits on (that call closes the drawer).
    /// </summary>
    private async void OnQuickActionClicked(object? sender, EventArgs e)
    {
        for (var element = Parent; element != null; element = element.Parent)
        {
            if (element is TodoListPage page)
            {
                await page.OpenBackdropAsync();
                return;
            }
        }
    }
}
