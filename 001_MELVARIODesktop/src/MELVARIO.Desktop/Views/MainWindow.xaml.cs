using System.ComponentModel;
using System.Windows;
using MELVARIO.Desktop.ViewModels;

namespace MELVARIO.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Size to the primary screen's working area (taskbar already
        // excluded) instead of maximizing the window.
        var workArea = SystemParameters.WorkArea;
        // On a 1080px work area this gives 982 tall; on a 768px work area it gives 768.
        Height = WindowSizing.StartupHeight(workArea.Height);
        Width = WindowSizing.StartupWidth(workArea.Width);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Let the view model veto closing while it is not safe to shut down.
        if (DataContext is MainViewModel vm && !vm.ConfirmSafeToShutDown())
        {
            // Cancelling keeps the window open and skips base.OnClosing entirely.
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }
}

/// <summary>
/// These are pure size rules kept apart from the window so they can be checked without any UI.
/// </summary>
internal static class WindowSizing
{
    /// <summary>
    /// Startup window size: prefer 982px tall x 1520px wide, but on a screen
    /// whose work area (taskbar excluded) is smaller than that, use the work
    /// area's height/width instead. <see cref="MinimumUsableWorkArea"/> guards
    /// against a degenerate work area reading; below it the preferred size
    /// is used as-is.
    /// </summary>
    internal const double PreferredHeight = 982;
    internal const double PreferredWidth = 1520;
    internal const double MinimumUsableWorkArea = 400;

    internal static double StartupHeight(double workAreaHeight)
    {
        // NaN compares false with everything, so it needs its own check to reach the fallback.
        if (double.IsNaN(workAreaHeight) || workAreaHeight < MinimumUsableWorkArea)
            return PreferredHeight;

        // This takes the smaller of the two: 900 gives 900, and 1200 gives 982.
        return workAreaHeight < PreferredHeight ? workAreaHeight : PreferredHeight;
    }

    internal static double StartupWidth(double workAreaWidth)
    {
        if (double.IsNaN(workAreaWidth) || workAreaWidth < MinimumUsableWorkArea)
            return PreferredWidth;

        return workAreaWidth < PreferredWidth ? workAreaWidth : PreferredWidth;
    }

    /// <summary>
    /// Dialog max height = the screen's working area (taskbar excluded)
    /// minus a vertical margin. <see cref="MinimumUsableWorkArea"/> guards
    /// against a degenerate work area (zero/NaN), in which case the height
    /// is left unbounded.
    /// </summary>
    internal const double DialogScreenMargin = 48;

    internal static double DialogMaxHeight(double workAreaHeight)
    {
        if (double.IsNaN(workAreaHeight) || workAreaHeight < MinimumUsableWorkArea)
            return double.PositiveInfinity;

        // A 1040px work area gives a maximum height of 992. Infinity means no cap at all.
        return workAreaHeight - DialogScreenMargin;
    }
}
