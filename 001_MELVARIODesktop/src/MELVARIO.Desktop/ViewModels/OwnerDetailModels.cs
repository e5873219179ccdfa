// Owner-detail panel data models.
namespace MELVARIO.Desktop.ViewModels;

// The account lookup emitted by the owner-detail account-lookup step.
public record OwnerNominationUpdate(
    Guid? AccountId,
    string? Name,
    string? Email,
    string? InlineToken,
    bool IsInline,
    bool OwnerIsOperator);

// ---- Destructive-write waivers ----------------------------------------------

// Baseline waiver copy for the destructive-write acknowledgements.
internal static class WriteWaivers
{
    /// <summary>
    /// Body of the "flash_waiver" prompt, which StockWriteWaivers always puts first.
    /// </summary>
    public const string FlashWaiver =
        "I acknowledge that flashing new software onto this ECU may affect engine performance and calibration. I confirm I have the authority to modify this ECU. Talbetro accepts no liability for any resulting damage to the engine or vessel.";

    public const string ScRemovalWaiver =
        "I acknowledge that removing the supercharged tune. The engine must be returned to its stock mechanical configuration (supercharger removed or disabled) before running with this tune. Running a stock tune with supercharger components active will cause engine damage.";

    /// <summary>
    /// StockWriteWaivers never returns this one; it is a separate acknowledgement for a custom bin
    /// built for a different ECU model.
    /// </summary>
    public const string EcuModelMismatch =
        "I acknowledge that this custom bin file was built for a different ECU model than the connected ECU. Flashing a bin intended for another model can render the ECU inoperable. I confirm I have verified this file is the correct image for this unit.";

    /// <summary>
    /// The outgoing and incoming transfer confirmations are separate texts, one for each side of an
    /// ownership move, and neither is part of the stock-write list.
    /// </summary>
    public const string EcuTransferOut =
        "I confirm this transfer. Ownership of the ECU and its licence will move to the recipient account, and this cannot be undone by me. I confirm I have the authority to transfer this ECU.";

    public const string EcuTransferIn =
        "I confirm taking ownership of this ECU. Ownership of the ECU and its licence will move to the receiving account.";

    // The stock-bin-write waivers. ScRemovalWaiver is added only when
    // the current installed tune is supercharged.
    public static IReadOnlyList<WaiverPrompt> StockWriteWaivers(bool currentTuneIsSupercharged)
    {
        // The flash waiver always comes first, so the list is never empty: false gives one prompt
        // and true gives two.
        List<WaiverPrompt> prompts = [new WaiverPrompt("flash_waiver", "Flash Waiver", FlashWaiver)];
        if (currentTuneIsSupercharged)
        {
            // Added after the flash waiver under the "sc_removal_waiver" ack type, so the order is
            // flash first, then supercharger removal.
            prompts.Add(new WaiverPrompt("sc_removal_waiver", "Supercharger Removal Waiver", ScRemovalWaiver));
        }
        return prompts;
    }
}

/// <summary>
/// AckType is the key string such as "flash_waiver", Title is the heading, and Body is the full
/// waiver text.
/// </summary>
public record WaiverPrompt(string AckType, string Title, string Body);
