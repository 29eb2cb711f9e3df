/*
 * An attached behavior for PasswordBox, switched by IsEnhanced: turning it on subscribes the box
 * to focus, key, password-change and load events, and turning it off removes them. Caps Lock state
 * is recomputed on focus and on every key down and key up, and it is cleared when focus or window
 * activity is lost. Setting IsRevealed copies the current Password into RevealedText and starts a
 * DispatcherTimer that conceals it after RevealTimeout. Per-box state lives in private attached
 * properties: the pending hide timer and the window whose Deactivated event is hooked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Присоединитель, приводящий <see cref="PasswordBox"/> к общепринятому поведению.
///
/// <para>
/// Индикатор Caps Lock обновляется, пока поле в фокусе. Раскрытие пароля временное:
/// строка скрывается по таймеру, при потере фокуса, деактивации окна, смене пароля
/// и выгрузке поля.
/// </para>
/// </summary>
public static class PasswordField
{
    /// <summary>Сколько раскрытая строка остаётся видимой.</summary>
    public static readonly TimeSpan RevealTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Присоединяет поведение к полю пароля.</summary>
    public static readonly DependencyProperty IsEnhancedProperty =
        DependencyProperty.RegisterAttached("IsEnhanced", typeof(bool), typeof(PasswordField),
            new PropertyMetadata(false, OnIsEnhancedChanged));

    /// <summary>Включён Caps Lock — присоединитель обновляет значение сам.</summary>
    public static readonly DependencyProperty IsCapsLockOnProperty =
        DependencyProperty.RegisterAttached("IsCapsLockOn", typeof(bool), typeof(PasswordField),
            new PropertyMetadata(false));

    /// <summary>Пароль открыт — присоединитель вешает закрывающий таймер.</summary>
    public static readonly DependencyProperty IsRevealedProperty =
        DependencyProperty.RegisterAttached("IsRevealed", typeof(bool), typeof(PasswordField),
            new PropertyMetadata(false, OnIsRevealedChanged));

    /// <summary>
    /// Открытый текст на время раскрытия. Пустой — пока скрыт.
    /// </summary>
    public static readonly DependencyProperty RevealedTextProperty =
        DependencyProperty.RegisterAttached("RevealedText", typeof(string), typeof(PasswordField),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Holds the single pending hide timer of a box, so the next change of IsRevealed can stop it;
    /// it is null whenever IsRevealed is false.
    /// </summary>
    private static readonly DependencyProperty HideTimerProperty =
        DependencyProperty.RegisterAttached("HideTimer", typeof(DispatcherTimer), typeof(PasswordField),
            new PropertyMetadata(null));

    /// <summary>
    /// Remembers the window whose Deactivated event was subscribed in OnLoaded, so ReleaseOwner
    /// unsubscribes from that same window later.
    /// </summary>
    private static readonly DependencyProperty OwnerWindowProperty =
        DependencyProperty.RegisterAttached("OwnerWindow", typeof(Window), typeof(PasswordField),
            new PropertyMetadata(null));

    public static bool GetIsEnhanced(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsEnhancedProperty);
    }

    public static void SetIsEnhanced(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsEnhancedProperty, value);
    }

    public static bool GetIsCapsLockOn(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsCapsLockOnProperty);
    }

    public static void SetIsCapsLockOn(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsCapsLockOnProperty, value);
    }

    public static bool GetIsRevealed(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsRevealedProperty);
    }

    public static void SetIsRevealed(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsRevealedProperty, value);
    }

    public static string GetRevealedText(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A null stored value reads as empty, so callers never get null.
        return (string)element.GetValue(RevealedTextProperty) ?? string.Empty;
    }

    public static void SetRevealedText(DependencyObject element, string value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(RevealedTextProperty, value);
    }

    private static void OnIsEnhancedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a PasswordBox gets handlers; on any other element the value is stored but has no
        // effect.
        if (d is not PasswordBox box) return;

        if ((bool)e.NewValue)
        {
            box.GotKeyboardFocus += OnGotFocus;
            box.LostKeyboardFocus += OnLostFocus;
            box.PreviewKeyDown += OnKey;
            box.PreviewKeyUp += OnKey;
            box.PasswordChanged += OnPasswordChanged;
            box.Loaded += OnLoaded;
            box.Unloaded += OnUnloaded;
        }
        else
        {
            // Turning IsEnhanced off detaches every handler and also hides any revealed text.
            Detach(box);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox box) return;

        // GetWindow returns null when the box has no window ancestor; then no window is hooked and
        // window deactivation cannot conceal the text.
        var window = Window.GetWindow(box);
        if (window is null) return;

        box.SetValue(OwnerWindowProperty, window);
        window.Deactivated += OnWindowDeactivated;
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloaded releases only the owner window; the box handlers stay, so Loaded hooks the
        // window again when the box is loaded anew.
        if (sender is PasswordBox box) ReleaseOwner(box);
    }

    private static void Detach(PasswordBox box)
    {
        box.GotKeyboardFocus -= OnGotFocus;
        box.LostKeyboardFocus -= OnLostFocus;
        box.PreviewKeyDown -= OnKey;
        box.PreviewKeyUp -= OnKey;
        box.PasswordChanged -= OnPasswordChanged;
        box.Loaded -= OnLoaded;
        box.Unloaded -= OnUnloaded;
        ReleaseOwner(box);
    }

    private static void ReleaseOwner(PasswordBox box)
    {
        // The unsubscribe happens only when a window was recorded, so a second call, for example
        // Unloaded followed by Detach, only conceals again.
        if (box.GetValue(OwnerWindowProperty) is Window owner)
        {
            owner.Deactivated -= OnWindowDeactivated;
            box.SetValue(OwnerWindowProperty, null);
        }

        Conceal(box);
        SetIsCapsLockOn(box, false);
    }

    /// <summary>
    /// Окно потеряло активность: если фокус клавиатуры у поля пароля этого окна,
    /// раскрытая строка скрывается.
    /// </summary>
    private static void OnWindowDeactivated(object? sender, EventArgs e)
    {
        if (sender is not Window window) return;

        // Deactivated fires on the window, not on the box, so the box is found through the current
        // keyboard focus and must belong to this window; an enhanced box that is not focused is
        // left as it is.
        if (Keyboard.FocusedElement is not PasswordBox box) return;
        if (!ReferenceEquals(box.GetValue(OwnerWindowProperty), window)) return;

        Conceal(box);
        SetIsCapsLockOn(box, false);
    }

    private static void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is PasswordBox box) RefreshCapsLock(box);
    }

    private static void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not PasswordBox box) return;

        SetIsCapsLockOn(box, false);
        Conceal(box);
    }

    private static void OnKey(object sender, KeyEventArgs e)
    {
        if (sender is PasswordBox box) RefreshCapsLock(box);
    }

    /// <summary>
    /// Смена пароля сворачивает раскрытую строку: иначе в ней остался бы устаревший текст.
    /// </summary>
    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Checking IsRevealed first means keystrokes typed while the text is hidden cause no
        // SetValue at all.
        if (sender is PasswordBox box && GetIsRevealed(box))
            Conceal(box);
    }

    private static void RefreshCapsLock(PasswordBox box)
    {
        // Caps Lock is reported as on only while focus is within the box, so the indicator stays
        // off for an unfocused field.
        SetIsCapsLockOn(box, box.IsKeyboardFocusWithin && Keyboard.IsKeyToggled(Key.CapsLock));
    }

    private static void OnIsRevealedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;

        // Any earlier timer is stopped first, so a reveal that is turned off and on again gets a
        // full RevealTimeout instead of being cut short by the old tick.
        if (box.GetValue(HideTimerProperty) is DispatcherTimer stale)
        {
            stale.Stop();
            box.SetValue(HideTimerProperty, null);
        }

        if ((bool)e.NewValue == false)
        {
            SetRevealedText(box, string.Empty);
            return;
        }

        // RevealedText is a snapshot of Password at reveal time; OnPasswordChanged conceals it
        // rather than updating it.
        SetRevealedText(box, box.Password);

        var timer = new DispatcherTimer { Interval = RevealTimeout };
        // The tick conceals, which sets IsRevealed to false and re-enters this handler to stop and
        // drop this timer. For example, text revealed at 0 s is hidden at 10 s unless something
        // conceals it earlier.
        timer.Tick += (_, _) => Conceal(box);
        box.SetValue(HideTimerProperty, timer);
        timer.Start();
    }

    /// <summary>
    /// Возвращает маску и очищает раскрытый текст.
    /// </summary>
    private static void Conceal(PasswordBox box)
    {
        // When the text is revealed, the change callback clears both the text and the timer;
        // otherwise the text is cleared directly, which covers a RevealedText set while IsRevealed
        // was false.
        if (GetIsRevealed(box))
            SetIsRevealed(box, false);
        else
            SetRevealedText(box, string.Empty);
    }
}
