namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// Disposition of a gated write's section-scoped consent — the headless-guard contract.
/// The dialog-free dev drill returns <see cref="RequiredMissing"/> instead of silently
/// bypassing through the <c>Auto</c> default; only a block explicitly wrapped in
/// <c>WriteConsentService.Interactive(WriteConsentOwner.*)</c> may auto-accept.
/// <para>
/// One consent surface for all flows (<c>.work/specs/baskets/finished/unified-write-consent.md</c>):
/// this result is what <see cref="IStockWriteUi.CollectStockWriteConsent"/> returns;
/// <c>MelvarioGuideSession</c> consumes it directly.
/// </para>
/// </summary>
public enum WriteConsentOutcome
{
    /// <summary>Operator confirmed; the grants (possibly none) are returned in <see cref="WriteConsentResult.Waivers"/>.</summary>
    Confirmed = 0,

    /// <summary>Operator cancelled the consent page → abort before the risk line.</summary>
    Cancelled = 1,

    /// <summary>No interactive surface wraps this consent section → abort with a help message naming the owner.</summary>
    RequiredMissing = 2,
}

/// <summary>
/// Outcome + grants of one consent collection. Dialog shells produce it through their
/// consent template method (<see cref="IStockWriteUi.CollectStockWriteConsent"/>:
/// interactive dispatch → auto-accept-when-wrapped → <c>Auto</c> pass-through); headless
/// callers either wrap their block in <c>WriteConsentService.Interactive(...)</c> or
/// construct the result directly.
/// </summary>
public sealed record WriteConsentResult(
    WriteConsentOutcome Outcome,
    IReadOnlyList<(string ConsentType, string Version)> Waivers)
{
    public static WriteConsentResult Cancelled() => new(WriteConsentOutcome.Cancelled, Array.Empty<(string, string)>());

    /// <summary>Headless help message — names the consent owner plus remediation options.</summary>
    public static string HeadlessMissingMessage(WriteConsentOwner owner) =>
        $"Write consent section '{owner.Key()}' requires an interactive surface (dialog-free dev drill). " +
        $"Re-run with interactive attestation — e.g. DiagUi:AutoAcceptConsent=false to force the FlashConsentWindow — " +
        $"or use a consent-automation shell that wraps its block in WriteConsentService.Interactive().";
}
