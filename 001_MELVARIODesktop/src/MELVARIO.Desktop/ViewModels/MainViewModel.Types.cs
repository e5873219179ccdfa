/*
 * Holds the browser timeouts, a message helper and the small types MainViewModel uses: a
 * stock-write summary, a one-shot release of ECU operation state, and checksum records.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using MELVARIO.Desktop.Services;

namespace MELVARIO.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    internal static readonly TimeSpan SignInBrowserTimeout = TimeSpan.FromMinutes(3);
    internal static readonly TimeSpan SignUpBrowserTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns the text after a blank line, or an empty string when it is null or whitespace; for
    /// example, "busy" becomes "\n\nbusy".
    /// </summary>
    internal static string ReasonSuffix(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
            return "\n\n" + text;
        return "";
    }

    internal readonly record struct StockWriteSummaryContent(bool FlashOk, bool VerifyOk, string Outcome,
        string InstalledTune, string EcuStatus, IReadOnlyList<string> Coverage, string Recovery)
    {
        /// <summary>
        /// The write counts as successful only when both the flash and the verify passed.
        /// </summary>
        public bool Success => FlashOk && VerifyOk;
    }

    /// <summary>
    /// Ends the ECU-operation state exactly once, on the first Dispose.
    /// </summary>
    private sealed class EcuOperationRelease : IDisposable
    {
        private readonly MELVARIO.Desktop.Services.Ecu.IEcuFlashStateService _state;
        private bool _released; // one-shot

        public EcuOperationRelease(MELVARIO.Desktop.Services.Ecu.IEcuFlashStateService state) => _state = state;

        public void Dispose()
        {
            if (_released) return;
            // The flag is set before End runs, so if End throws, a later Dispose still won't call
            // it again.
            _released = true;
            _state.End();
        }
    }

    internal readonly record struct DirectWriteChecksumDecision(DirectWriteChecksum Inspection, bool Correct);

    private sealed record ModelChecksumType(int? ChecksumType);
}
