namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// The operator-facing phase labels of the flash pipeline, shared by the write and verify progress
/// dialogs.
/// </summary>
public static class FlashPhaseText
{
    // Gating / consumption / download (the engine's own setup, before the vendor write).
    public const string CheckingAuthorisation = "Checking write authorisation...";
    /// <summary>
    /// The write and verify dialogs both show these texts exactly as written, so an edit appears in
    /// both.
    /// </summary>
    public const string Committing = "Committing with Talbetro...";
    public const string RecordingAdminWrite = "Recording the admin write with Talbetro...";
    public const string ConsumingCredit = "Consuming credit...";
    public const string DownloadingTune = "Downloading tune...";
    public const string DownloadingStock = "Downloading stock file...";
    /// <summary>
    /// This path alters the bin. PreparingSuppliedFile is the raw path, which leaves the bytes
    /// unmodified.
    /// </summary>
    public const string PreparingBin = "Preparing bin (licence key, audit, checksum)...";
    /// <summary>Raw mode: the supplied bytes go down unmodified.</summary>
    public const string PreparingSuppliedFile = "Preparing the supplied file - written exactly as provided...";

    // Progress bar phases.
    public const string Writing = "Writing ECU...";
    public const string Verifying = "Verifying ECU read-back...";
    public const string Finalising = "Finalising...";
    public const string ReadingBack = "Reading ECU...";
    public const string ConfirmingEcu = "Confirming the connected ECU...";

    // Dialog headings and hint line.
    public const string WritingHeading = "Writing ECU";
    public const string ReadingHeading = "Reading ECU";
    public const string VerifyingHeading = "Verifying ECU";
    /// <summary>
    /// Shown after a verify failure during the read-back. It warns that the read takes as long as a
    /// verify, so the operator stays connected.
    /// </summary>
    public const string ReadingBackHint = "The write did not verify. Reading the ECU back and reporting it to Talbetro — this read takes as long as a verify. Do not disconnect.";
};
