namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// Centralised dialogs the main window opens on a button click — each one's own UI only. Returns a
/// null outcome when the operator cancels.
/// </summary>
public interface IMainDialogs
{
    /// <summary>
    /// The dialog calls onChangeRecipient to pick another recipient. It may return null, and a null
    /// outcome from TransferIn means cancel.
    /// </summary>
    TransferInOutcome? TransferIn(TransferInParams p, Func<ViewModels.TransferRecipient?> onChangeRecipient);
    /// <summary>
    /// Only the licence key is required. ecuModel and engine may be null.
    /// </summary>
    TransferOutOutcome? TransferOut(Guid licenceKey, string? ecuModel, string? engine);
    /// <summary>
    /// currentTune may be null. ecuModel must be given.
    /// </summary>
    ReadAndSubmitOutcome? ReadAndSubmit(string ecuModel, string? currentTune);
    IdentifyUnknownOutcome? IdentifyUnknownEcu(string? reportedModelNumber);
    /// <summary>
    /// Any of the three may be null, so the dialog must cope with an unknown programmer, model or
    /// model number.
    /// </summary>
    DirectWriteOutcome? DirectWrite(Guid? programmerDeviceId, Guid? ecuModelId, string? modelNumber);
    /// <summary>Edits the signed-in operator's own name and email.</summary>
    EditCustomerOutcome? EditCustomer(string firstName, string lastName, string? email);
    /// <summary>
    /// Asks the operator, explicitly, for permission to send the service email.
    /// </summary>
    bool ConfirmServiceEmail(string recipient, string ecuModel, string? tune, string heading, string message);

    /// <summary>
    /// Operator-local development/bench bin choice.
    /// </summary>
    DevBinSelection? PickDevBin(
        IReadOnlyList<(string Value, string Display)> defaultBins,
        bool hasBenchEcu,
        bool offerHardware,
        Services.Ecu.EcuSource current);

    /// <summary>
    /// Runs ECU detection in a modal progress window the operator can't dismiss or cancel.
    /// </summary>
    Task RunDetectionWithProgress(Services.Ecu.IEcuDetectionService detection, Func<CancellationToken, Task> operation);

    /// <summary>
    /// Runs an ECU operation in a modal progress window with no retry or cancel.
    /// </summary>
    /// <param name="comparisonTarget">On a Read, the file the image will be compared against; null otherwise.</param>
    Task RunVerifyWithProgress(string? comparisonTarget, Func<IProgress<int>, CancellationToken, Task> operation);

    /// <summary>
    /// Presents a mock sign-in prompt, pre-filled with <paramref name="prefillEmail"/>.
    /// See <see cref="CiamSignInResult"/> for each outcome.
    /// </summary>
    CiamSignInResult MockCiamSignIn(string prefillEmail);

    /// <summary>
    /// Opens this address in the registered browser.
    /// </summary>
    void OpenExternalUrl(string url);

    /// <summary>
    /// Brings the app back to the foreground after a browser handoff. Best-effort.
    /// </summary>
    void ReturnFocusToApp();

    /// <summary>Open the licence agreement dialog.</summary>
    void ShowLicenceAgreement();

    /// <summary>Open the About dialog.</summary>
    void ShowAbout();

    /// <summary>Tells the operator this install has reached its limit.</summary>
    void ShowInstallLimit(string hostName);
}
