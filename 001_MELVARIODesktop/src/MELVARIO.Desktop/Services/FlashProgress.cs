namespace MELVARIO.Desktop.Services;

public static class FlashProgress
{
    /// <summary>
    /// The erase has commenced at this point: the progress dialog reads it as such and stops
    /// offering Cancel there.
    /// </summary>
    public const int EraseCommencedPct = 25;

    /// <summary>
    /// Opens the band a single write runs in, reporting its start first.
    /// </summary>
    /// <remarks>
    /// A write must start at or above <see cref="EraseCommencedPct"/> and its band must move forwards.
    /// </remarks>
    /// <returns>The write's own gauge, mapped INTO <c>from..to</c>.</returns>
    public static IProgress<int> BeginWrite(IProgress<int>? outer, int from, int to)
    {
        // A band starting below 25% would pass the point where the dialog drops Cancel without the
        // erase having begun.
        if (from < EraseCommencedPct) throw new ArgumentOutOfRangeException(nameof(from), from,
            $"A write must not be mapped below {EraseCommencedPct}%: the progress dialog reads that " +
            $"point as 'the erase has commenced' and stops offering Cancel there.");
        if (to <= from) throw new ArgumentOutOfRangeException(nameof(to), to,
            "The write's band must move forwards.");
        // Report the start first, so the dialog reaches the erase point before the write sends any
        // progress of its own.
        outer?.Report(from);
        return Band(outer, from, to);
    }

    /// <summary>An orchestration phase's share of the flash: pull-local, post-verify, pull-remote.</summary>
    public static IProgress<int> ForPhase(IProgress<int>? outer, int from, int to) =>
        Band(outer, from, to);

    // One scaler for both writes and phases.
    private static IProgress<int> Band(IProgress<int>? outer, int from, int to) =>
        new Mapped(outer, from, to);

    /// <summary>
    /// Maps 0..100 onto <c>from..to</c>.
    /// </summary>
    private sealed class Mapped(IProgress<int>? outer, int from, int to) : IProgress<int>
    {
        /// <summary>
        /// Multiply before dividing to keep integer precision. Example: band 30..40 with value 55
        /// gives 30 + 550 / 100 = 35. The remainder is truncated.
        /// </summary>
        public void Report(int value) => outer?.Report(from + value * (to - from) / 100);
    }
}
