using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MELVARIO.Desktop.Views.Behaviors;

/// <summary>
/// Stops a ComboBox popup's list from STICKING when the cursor rests over an item while
/// the user scrolls with the wheel (or a touchpad).
///
/// <para>A class handler cancels bring-into-view requests raised by a ComboBoxItem that is
/// under the mouse, unless a key was pressed within the last <see cref="KeyboardGraceMs"/>
/// milliseconds, so keyboard navigation still scrolls as before.</para>
/// </summary>
internal static class DropdownHoverScrollGuard
{
    /// <summary>
    /// Grace window after the last key-down. Key-driven scroll requests are committed
    /// scrolls and must never be dropped; 400 ms outlasts held-key and autorepeat gaps.
    /// </summary>
    private const long KeyboardGraceMs = 400;
    /// <summary>Environment.TickCount64 of the most recent key-down (ms). Read on the UI thread only.
    /// Before the first key it lies a whole grace window before the tick count's zero, so none counts as recent.</summary>
    private static long _lastKeyDownAt = -KeyboardGraceMs;

    /// <summary>
    /// Call once per process. Each call registers the class handler and the key hook again.
    /// </summary>
    public static void Install()
    {
        // Class handler: it runs before instance handlers, and subclasses inherit it,
        // so every existing and future item is covered with one registration.
        EventManager.RegisterClassHandler(typeof(ComboBoxItem),
            FrameworkElement.RequestBringIntoViewEvent,
            new RequestBringIntoViewEventHandler(OnRequestBringIntoView));

        // Observe keystrokes without touching them: PreProcessInput runs before routing
        // and nothing is handled or eaten here.
        InputManager.Current.PreProcessInput += static (_, e) =>
        {
            // Only KeyDown counts. KeyUp, mouse and other staged input leave the timestamp alone.
            var keyArgs = e.StagingItem.Input as KeyEventArgs;
            if (keyArgs is not null && ReferenceEquals(keyArgs.RoutedEvent, Keyboard.KeyDownEvent))
            {
                // TickCount64 is milliseconds since system start, so wall-clock changes cannot
                // shift the grace window.
                _lastKeyDownAt = Environment.TickCount64;
            }
        };
    }

    private static void OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
    {
        if (sender is not ComboBoxItem item)
        {
            return;
        }

        // Key-driven scroll requests (arrows, Home/End, PageUp/PageDown) are committed
        // scrolls and are let through.
        var keyRecent = Environment.TickCount64 - _lastKeyDownAt < KeyboardGraceMs;
        // Example: a key at tick 10,000 and a request at 10,300 gives 300 < 400, so the request
        // goes through. At 10,500 it is cancelled if the item is under the mouse.
        if (item.IsMouseOver && !keyRecent)
        {
            // Marking the request handled cancels the scroll, so the list stays where the wheel
            // put it.
            e.Handled = true;
        }
    }
}
