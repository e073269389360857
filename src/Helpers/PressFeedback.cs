/*
 * Gives any view a pressed look through attached properties: lower opacity, slightly smaller scale
 * and a darker or chosen background while pressed, then the earlier look on release. Setting
 * IsEnabled to true wires input to the view. A Button gets handlers on its Pressed and Released
 * events, and any other view gets a PointerGestureRecognizer whose commands apply and restore the
 * look. Per-view state (original values, the recognizer, its commands, the Button subscription
 * flag) lives on the view itself in private attached properties, so the static class keeps no
 * fields of its own. Setting IsEnabled to false unwires the view and restores it.
 */
using System.Windows.Input;

namespace TodoReminderApp.Helpers;

public static class PressFeedback
{
    /// <summary>
    /// Turning this on or off runs OnIsEnabledChanged, which attaches or detaches; with the default
    /// false nothing is wired.
    /// </summary>
    public static readonly BindableProperty IsEnabledProperty =
        BindableProperty.CreateAttached(
            "IsEnabled",
            typeof(bool),
            typeof(PressFeedback),
            false,
            propertyChanged: OnIsEnabledChanged);

    /// <summary>
    /// A multiplier, not an absolute value: with a stored original opacity of 1.0 the pressed
    /// opacity is 1.0 × 0.82 = 0.82.
    /// </summary>
    public static readonly BindableProperty PressedOpacityProperty =
        BindableProperty.CreateAttached(
            "PressedOpacity",
            typeof(double),
            typeof(PressFeedback),
            0.82);

    /// <summary>
    /// Also multiplies the stored original scale, so 1.0 becomes 0.985 while pressed.
    /// </summary>
    public static readonly BindableProperty PressedScaleProperty =
        BindableProperty.CreateAttached(
            "PressedScale",
            typeof(double),
            typeof(PressFeedback),
            0.985);

    /// <summary>
    /// When left at its null default, ApplyPressedBackground uses a darkened copy of the captured
    /// original background instead.
    /// </summary>
    public static readonly BindableProperty PressedBackgroundColorProperty =
        BindableProperty.CreateAttached(
            "PressedBackgroundColor",
            typeof(Color),
            typeof(PressFeedback),
            default(Color));

    /// <summary>
    /// Holds the recognizer added by Attach; its presence marks a non-Button view as already
    /// attached, and Detach uses it to remove the same instance.
    /// </summary>
    private static readonly BindableProperty PointerRecognizerProperty =
        BindableProperty.CreateAttached(
            "PointerRecognizer",
            typeof(PointerGestureRecognizer),
            typeof(PressFeedback),
            null);

    /// <summary>
    /// Written by Attach for non-Button views only; Restore and ApplyPressed read it, and on a
    /// Button they get the default 1.
    /// </summary>
    private static readonly BindableProperty OriginalOpacityProperty =
        BindableProperty.CreateAttached(
            "OriginalOpacity",
            typeof(double),
            typeof(PressFeedback),
            1d);

    /// <summary>
    /// Same capture rule as OriginalOpacityProperty, with 1 as the default scale.
    /// </summary>
    private static readonly BindableProperty OriginalScaleProperty =
        BindableProperty.CreateAttached(
            "OriginalScale",
            typeof(double),
            typeof(PressFeedback),
            1d);

    /// <summary>
    /// Snapshot written by CaptureOriginalBackground; it stays null for views other than Button,
    /// Border and Frame.
    /// </summary>
    private static readonly BindableProperty OriginalBackgroundColorProperty =
        BindableProperty.CreateAttached(
            "OriginalBackgroundColor",
            typeof(Color),
            typeof(PressFeedback),
            default(Color));

    /// <summary>
    /// Only a Button captures a brush, and RestoreBackground prefers it over the color.
    /// </summary>
    private static readonly BindableProperty OriginalBackgroundBrushProperty =
        BindableProperty.CreateAttached(
            "OriginalBackgroundBrush",
            typeof(Brush),
            typeof(PressFeedback),
            default(Brush));

    /// <summary>
    /// The four command properties keep the recognizer's commands alongside it, and Detach clears
    /// them together.
    /// </summary>
    private static readonly BindableProperty PressedCommandProperty =
        BindableProperty.CreateAttached(
            "PressedCommand",
            typeof(ICommand),
            typeof(PressFeedback),
            default(ICommand));

    private static readonly BindableProperty ReleasedCommandProperty =
        BindableProperty.CreateAttached(
            "ReleasedCommand",
            typeof(ICommand),
            typeof(PressFeedback),
            default(ICommand));

    private static readonly BindableProperty EnteredCommandProperty =
        BindableProperty.CreateAttached(
            "EnteredCommand",
            typeof(ICommand),
            typeof(PressFeedback),
            default(ICommand));

    private static readonly BindableProperty ExitedCommandProperty =
        BindableProperty.CreateAttached(
            "ExitedCommand",
            typeof(ICommand),
            typeof(PressFeedback),
            default(ICommand));

    /// <summary>
    /// Guards the Button path so a second Attach does not subscribe the handlers twice, and Detach
    /// only unsubscribes after a subscribe.
    /// </summary>
    private static readonly BindableProperty ButtonEventsAttachedProperty =
        BindableProperty.CreateAttached(
            "ButtonEventsAttached",
            typeof(bool),
            typeof(PressFeedback),
            false);

    public static bool GetIsEnabled(BindableObject bindable) =>
        (bool)bindable.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(BindableObject bindable, bool value) =>
        bindable.SetValue(IsEnabledProperty, value);

    public static double GetPressedOpacity(BindableObject bindable) =>
        (double)bindable.GetValue(PressedOpacityProperty);

    public static void SetPressedOpacity(BindableObject bindable, double value) =>
        bindable.SetValue(PressedOpacityProperty, value);

    public static double GetPressedScale(BindableObject bindable) =>
        (double)bindable.GetValue(PressedScaleProperty);

    public static void SetPressedScale(BindableObject bindable, double value) =>
        bindable.SetValue(PressedScaleProperty, value);

    /// <summary>
    /// Cast to a nullable Color because the property default is null.
    /// </summary>
    public static Color? GetPressedBackgroundColor(BindableObject bindable) =>
        (Color?)bindable.GetValue(PressedBackgroundColorProperty);

    public static void SetPressedBackgroundColor(BindableObject bindable, Color? value) =>
        bindable.SetValue(PressedBackgroundColorProperty, value);

    private static void OnIsEnabledChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Attached to something that is not a View, the property has no effect.
        if (bindable is not View view)
        {
            return;
        }

        if ((bool)newValue)
        {
            Attach(view);
        }
        else
        {
            Detach(view);
            // Restore follows Detach so a view turned off mid-press does not keep its pressed
            // opacity, scale or background.
            Restore(view);
        }
    }

    private static void Attach(View view)
    {
        // Buttons rely on their own Pressed/Released events and return before any original values
        // are captured.
        if (view is Button button)
        {
            if ((bool)button.GetValue(ButtonEventsAttachedProperty))
            {
                return;
            }

            button.Pressed += OnButtonPressed;
            button.Released += OnButtonReleased;
            button.SetValue(ButtonEventsAttachedProperty, true);
            return;
        }

        // A stored recognizer means this view is already attached, which makes repeated enabling
        // harmless.
        if (view.GetValue(PointerRecognizerProperty) is PointerGestureRecognizer)
        {
            return;
        }

        // Originals are captured once here, before any press, so that Restore goes back to the
        // look the view had at attach time.
        view.SetValue(OriginalOpacityProperty, view.Opacity);
        view.SetValue(OriginalScaleProperty, view.Scale);
        CaptureOriginalBackground(view);

        var pressedCommand = new Command(() => ApplyPressed(view));
        var releasedCommand = new Command(() => Restore(view));
        // On pointer entry a disabled view is restored, which clears a pressed look left over
        // while it was disabled.
        var enteredCommand = new Command(() =>
        {
            if (!view.IsEnabled)
            {
                Restore(view);
            }
        });
        var exitedCommand = new Command(() => Restore(view));

        var recognizer = new PointerGestureRecognizer
        {
            PointerPressedCommand = pressedCommand,
            PointerReleasedCommand = releasedCommand,
            PointerEnteredCommand = enteredCommand,
            PointerExitedCommand = exitedCommand
        };

        // The same instance is stored just below so Detach can remove exactly this recognizer.
        view.GestureRecognizers.Add(recognizer);
        view.SetValue(PointerRecognizerProperty, recognizer);
        view.SetValue(PressedCommandProperty, pressedCommand);
        view.SetValue(ReleasedCommandProperty, releasedCommand);
        view.SetValue(EnteredCommandProperty, enteredCommand);
        view.SetValue(ExitedCommandProperty, exitedCommand);
    }

    private static void Detach(View view)
    {
        if (view is Button button)
        {
            if (!(bool)button.GetValue(ButtonEventsAttachedProperty))
            {
                return;
            }

            button.Pressed -= OnButtonPressed;
            button.Released -= OnButtonReleased;
            button.SetValue(ButtonEventsAttachedProperty, false);
            return;
        }

        // Nothing stored means the view was never attached, so there is nothing to remove.
        if (view.GetValue(PointerRecognizerProperty) is not PointerGestureRecognizer recognizer)
        {
            return;
        }

        view.GestureRecognizers.Remove(recognizer);
        view.ClearValue(PointerRecognizerProperty);
        view.ClearValue(PressedCommandProperty);
        view.ClearValue(ReleasedCommandProperty);
        view.ClearValue(EnteredCommandProperty);
        view.ClearValue(ExitedCommandProperty);
    }

    /// <summary>
    /// Disabled views never take the pressed look. The background is recaptured on each press to
    /// pick up changes made after attach, but opacity and scale keep their attach-time values:
    /// opacity 0.9 at attach with PressedOpacity 0.82 gives 0.9 × 0.82 = 0.738.
    /// </summary>
    private static void ApplyPressed(View view)
    {
        if (!view.IsEnabled)
        {
            return;
        }

        CaptureOriginalBackground(view);

        var originalOpacity = (double)view.GetValue(OriginalOpacityProperty);
        var originalScale = (double)view.GetValue(OriginalScaleProperty);

        view.Opacity = originalOpacity * GetPressedOpacity(view);
        view.Scale = originalScale * GetPressedScale(view);
        ApplyPressedBackground(view);
    }

    /// <summary>
    /// Writes the stored originals back; it runs on release, pointer exit, entry while disabled,
    /// and when the feature is switched off.
    /// </summary>
    private static void Restore(View view)
    {
        view.Opacity = (double)view.GetValue(OriginalOpacityProperty);
        view.Scale = (double)view.GetValue(OriginalScaleProperty);
        RestoreBackground(view);
    }

    private static void OnButtonPressed(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            ApplyPressed(button);
        }
    }

    private static void OnButtonReleased(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            Restore(button);
        }
    }

    /// <summary>
    /// Button keeps both its BackgroundColor and its Background brush; Border and Frame keep only
    /// BackgroundColor; other views keep nothing, so their background is never changed.
    /// </summary>
    private static void CaptureOriginalBackground(View view)
    {
        switch (view)
        {
            case Button button:
                button.SetValue(OriginalBackgroundColorProperty, button.BackgroundColor);
                button.SetValue(OriginalBackgroundBrushProperty, button.Background);
                break;

            case Border border:
                border.SetValue(OriginalBackgroundColorProperty, border.BackgroundColor);
                break;

            case Frame frame:
                frame.SetValue(OriginalBackgroundColorProperty, frame.BackgroundColor);
                break;

            default:
                break;
        }
    }

    private static void ApplyPressedBackground(View view)
    {
        // An explicit PressedBackgroundColor wins over the computed one; if both are null the
        // background is left as is.
        var pressedColor = GetPressedBackgroundColor(view) ?? BuildPressedBackground(view);
        if (pressedColor is null)
        {
            return;
        }

        switch (view)
        {
            case Button button:
                // A Button is tinted through its Background brush, so the pressed color takes
                // precedence over BackgroundColor.
                button.Background = new SolidColorBrush(pressedColor);
                break;

            case Border border:
                border.BackgroundColor = pressedColor;
                break;

            case Frame frame:
                frame.BackgroundColor = pressedColor;
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Lowers the captured color's luminosity by 0.12, clamped at zero: 0.50 becomes 0.38 and 0.05
    /// becomes 0. A missing or transparent original yields null, so such views get no background
    /// change on press.
    /// </summary>
    private static Color? BuildPressedBackground(View view)
    {
        var originalColor = (Color?)view.GetValue(OriginalBackgroundColorProperty);
        if (originalColor is null || originalColor == Colors.Transparent)
        {
            return null;
        }

        return originalColor.WithLuminosity(Math.Max(0f, originalColor.GetLuminosity() - 0.12f));
    }

    private static void RestoreBackground(View view)
    {
        var originalColor = (Color?)view.GetValue(OriginalBackgroundColorProperty);
        // When nothing was captured the background is left untouched.
        if (originalColor is null && view.GetValue(OriginalBackgroundBrushProperty) is null)
        {
            return;
        }

        switch (view)
        {
            case Button button:
                if (button.GetValue(OriginalBackgroundBrushProperty) is Brush originalBrush)
                {
                    button.Background = originalBrush;
                }
                else
                {
                    // With no captured brush the local Background value is cleared rather than
                    // set, so the button falls back to its style or default.
                    button.ClearValue(Button.BackgroundProperty);
                }
                break;

            case Border border:
                // Border and Frame take back the captured color, which may be null.
                border.BackgroundColor = originalColor;
                break;

            case Frame frame:
                frame.BackgroundColor = originalColor;
                break;

            default:
                break;
        }
    }
}
