namespace MELVARIO.Desktop.Services.Ui;

/// <summary>Progress sink that reports both a percentage and a phase label.</summary>
public sealed class FlashPhaseProgress : IProgress<int>, IProgress<string>
{
    /// <summary>
    /// Implements both interfaces so ReportPhase, given this as IProgress&lt;int&gt;, can cast it
    /// to IProgress&lt;string&gt;. Any other sink drops phase labels.
    /// </summary>
    private readonly Action<int> _onPercent;
    private readonly Action<string> _onPhase;

    public FlashPhaseProgress(Action<int> onPercent, Action<string> onPhase)
    {
        _onPercent = onPercent;
        _onPhase = onPhase;
    }

    /// <summary>
    /// Callbacks run directly on the calling thread. Unlike Progress&lt;T&gt;, nothing is posted to
    /// a captured context.
    /// </summary>
    public void Report(int value) => _onPercent(value);

    public void Report(string value) => _onPhase(value);
}

/// <summary>Phase reporting through a percentage progress sink.</summary>
public static class FlashPhase
{
    /// <summary>Reports <paramref name="phase"/> when the sink also accepts phase labels.</summary>
    public static void ReportPhase(this IProgress<int> progress, string phase)
    {
        (progress as IProgress<string>)?.Report(phase);
    }
}
