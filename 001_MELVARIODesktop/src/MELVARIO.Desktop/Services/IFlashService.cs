using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Dtos.Submission;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// The client-side write flow: writing licensed and stock firmware to the
/// programmer's connected ECU, verifying what reads back, and reporting
/// unknown ECUs and lost records to the server.
/// </summary>
public interface IFlashService
{
    /// <summary>
    /// Unlike the write methods, this takes no progress reporter or rewrite prompt. The result is
    /// nullable, so callers must handle both null and a returned text.
    /// </summary>
    Task<string?> CheckWriteBlockedAsync(PreWriteCheckRequest request, CancellationToken ct = default);
    /// <summary>
    /// Writes a licensed bin to the programmer's connected ECU.
    /// </summary>
    Task<WriteEcuResponse> WriteAsync(
        WriteEcuRequest request,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        // Caller-supplied prompt asked before a rewrite; returns the user's choice.
        Func<string, Task<bool>>? confirmRewrite = null);

    /// <summary>
    /// ct comes before confirmRewrite and nominatedOwnerAccountId, so passing either without a
    /// token needs named arguments. checksumType has no default and must be passed even when null.
    /// The signature permits null for the key, base id and acknowledgements.
    /// </summary>
    Task<WriteEcuResponse> FlashToStockAsync(
    Guid licenceKey,
    Guid stockBinFileId,
    Guid programmerDeviceId,
    int? checksumType,
    int? melvarioBaseId = null,
    string? alnovexKeyHex = null,
    IReadOnlyList<WriteAcknowledgement>? acknowledgements = null,
    IProgress<int>? progress = null,
    CancellationToken ct = default,
    // See WriteAsync above.
    Func<string, Task<bool>>? confirmRewrite = null,
    Guid? nominatedOwnerAccountId = null);

    /// <summary>
    /// Resume a write whose server record was taken but never closed. The
    /// intent sealed on <paramref name="pending"/> is what is sent.
    /// </summary>
    Task<WriteEcuResponse> RetryConfirmAsync(PendingFlashConfirm pending);

    /// <summary>
    /// As with FlashToStockAsync, the trailing prompt and owner id follow ct and need named
    /// arguments. Unlike that method, this takes no checksum type, base id or key, so none of those
    /// can be forwarded through this call.
    /// </summary>
    Task<WriteEcuResponse> ReturnToStockAsync(
    Guid licenceKey,
    Guid stockBinFileId,
    Guid programmerDeviceId,
    IReadOnlyList<WriteAcknowledgement>? acknowledgements = null,
    IProgress<int>? progress = null,
    CancellationToken ct = default,
    // See WriteAsync above.
    Func<string, Task<bool>>? confirmRewrite = null,
    Guid? nominatedOwnerAccountId = null);

    /// <summary>
    /// Writes a bin directly to the connected ECU for the given ECU model.
    /// </summary>
    Task DirectWriteLocalAsync(byte[] bin, Guid ecuModelId, Guid? programmerDeviceId, IProgress<int>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Reads the flash back and reports how it compares for the licence.
    /// </summary>
    Task<FullVerifyOutcome> VerifyFullAsync(Guid licenceKey, IProgress<int>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Declares a nullable result, whereas SubmitDiagnosticAsync and SubmitUnknownEcuModelAsync
    /// declare non-null ones, so callers must check for null here. The key travels as hex text, and
    /// programmerDeviceId may be null.
    /// </summary>
    Task<string?> SubmitAlnovexLicenceAsync(
        string alnovexKeyHex,
        string? reportedModelNumber,
        Guid? programmerDeviceId,
        IProgress<int>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Hands the server an ECU it could not identify, with the bin, for
    /// engineering analysis. Either identity hint may be omitted.
    /// </summary>
    Task<string> SubmitDiagnosticAsync(
        Guid? licenceKey,
        string? reportedModelNumber,
        Guid? programmerDeviceId,
        string? userNotes,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        // A bin already read from the ECU; null reads it from the ECU.
        byte[]? preReadBin = null);

    /// <summary>
    /// Hands the server a model number it has no record of, as an unresolved
    /// ECU submission, for an engineer to research. The returned message is
    /// the server's confirmation.
    /// </summary>
    Task<string> SubmitUnknownEcuModelAsync(
        string reportedModelNumber,
        Guid? suggestedEngineId,
        Guid? suggestedEcuModelId,
        string? userNotes,
        Ecu.ReportedEcuIdentity reportedIdentity,
        IProgress<int>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Tells the server a licence record is missing so a programmer can be
    /// written again. The returned result carries a human message about what
    /// happened.
    /// </summary>
    Task<LostRecordSubmitResult> SubmitLostRecordAsync(
    Guid? programmerDeviceId,
    IProgress<int>? progress = null,
    CancellationToken ct = default,
    int? melvarioBaseId = null,
    bool unverifiableKey = false);

    /// <summary>
    /// Verifies the full flash against a stock bin. Not supported by default.
    /// </summary>
    public Task<FullVerifyOutcome> VerifyFullAgainstStockAsync(Guid stockBinFileId, IProgress<int>? progress = null, CancellationToken ct = default)
        => throw new NotSupportedException();

    /// <summary>
    /// Asks the server to close a free read this client took. Returns null
    /// by default.
    /// </summary>
    public Task<FreeReadCloseResponse?> SettleFreeReadAsync(Guid submissionId, string auditBlockHex, CancellationToken ct = default)
        => Task.FromResult<FreeReadCloseResponse?>(null);
}

/// <summary>
/// The result of telling the server a licence was lost and should be written
/// again. Always carries a human-readable Message. AlreadyPending is true when
/// a recovery was already waiting.
/// </summary>
public record LostRecordSubmitResult(string Message, bool AlreadyPending);

/// <summary>
/// What the full verify came back with. <b>ReadBack</b> is the raw bin the ECU
/// reads back as; null until the ECU has actually been asked.
/// </summary>
public record FullVerifyOutcome(string Outcome, string Reason, byte[]? ReadBack = null);
