using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.ViewModels;


public partial class MainViewModel : ObservableObject
{
    /// <summary>What the operator settled for a direct-write image: the checksum inspection, and whether a mismatched checksum is to be corrected.</summary>
    private readonly record struct DirectWriteChecksumDecision(DirectWriteChecksum Checksum, bool FixChecksum);

    /// <summary>The checksum type the API reports for an ECU model.</summary>
    private sealed record ModelChecksumType(int? ChecksumType);

    /// <param name="comparisonTarget">"Archived file" for an Original Backup, "Archived Stock" for a Stock Backup.</param>
    private async Task RunFullVerifyAsync(Guid? key, string comparisonTarget, Guid? stockBinFileId)
    {
        FullVerifyOutcome? outcome = null;
        await _dialogs.RunVerifyWithProgress(comparisonTarget, async (progress, ct) =>
        {
            outcome = stockBinFileId is { } backupId
                ? await _flashService.VerifyFullAgainstStockAsync(backupId, progress, ct)
                : await _flashService.VerifyFullAsync(key!.Value, progress, ct);
        });

        if (outcome?.MappingIncomplete == true)
            _dialogs.ShowMappingWarning(outcome.Message, _auth.IsSuper);

        var tag = stockBinFileId is not null ? $"Verify≡{stockBinFileId.Value:D}" : "Verify";
        _prompt.Inform(
            $"{outcome!.Message}\r\n\r\n(Full verify was a test run only and did not count against your monthly quota.)  [{tag}]",
            stockBinFileId is not null ? "Verify vs Stock" : "Verify ECU", PromptSeverity.Info);
    }

    private async Task ReturnToStockAsync(ResolveEcuResponse ecu, (Guid BinFileId, string FileName) stockBin, Guid programmerDeviceId,
        IReadOnlyList<(string BlockHex, string Checksum)> acks, IProgress<int> progress, CancellationToken ct)
    {
        progress.ReportPhase("Confirming the connected ECU...");
        SecondDetectResult second = await GatedConfirmSameEcuAsync(
            FlashProgress.ForPhase(progress, 0, 15), ct);
        if (second.Verdict != ConfirmVerdict.Pass) return;

        await _flashService.ReturnToStockAsync(
            ecu.LicenceKey, stockBin.BinFileId, programmerDeviceId,
            acks.Select(a => new WriteAcknowledgement(a.BlockHex, a.Checksum)).ToList(),
            progress, ct,
            verificationFailedRetryDecision: detail => Task.FromResult(_stockUi.ConfirmRewriteAfterVerifyFailure(detail)),
            nomineeAccountId: _nomineeAccountId);
    }

    /// <summary>
    /// Refreshes the My ECUs list and, when the changed ECU is the one currently detected, either
    /// reloads its resolution (still pending review) or clears the detection.
    /// </summary>
    private async Task RefreshAfterEcuChangedAsync(Guid licenceKey, bool isPendingReview)
    {
        if (IsMyEcusTab)
            await MyEcusVm.RefreshCommand.ExecuteAsync(null);

        ResolveEcuResponse? resolution = _detection.Resolution;
        if (resolution is null || resolution.Ecu?.LicenceKey != licenceKey)
            return;

        if (isPendingReview)
            await _detection.RefreshResolutionAsync(licenceKey, default);
        else
            ClearDetection();
    }

    private async Task<DirectWriteChecksumDecision?> ConfirmDirectWriteChecksumAsync(Guid ecuModelId, byte[] bin, string fileName)
    {
        int? checksumType = await ChecksumTypeForModelAsync(ecuModelId);
        DirectWriteChecksum check = DirectWriteChecksum.Inspect(bin, checksumType);

        if (!check.Checkable)
            return AskWhenChecksumUnchecked() is null ? null : new DirectWriteChecksumDecision(check, false);

        if (!check.Mismatch)
            return new DirectWriteChecksumDecision(check, false);

        return _prompt.Choose(check.MismatchQuestion(fileName), "Checksum Does Not Match") switch
        {
            PromptChoice.Yes => new DirectWriteChecksumDecision(check, true),
            PromptChoice.No => new DirectWriteChecksumDecision(check, false),
            _ => null,
        };
    }

    private async Task<int?> ChecksumTypeForModelAsync(Guid ecuModelId)
    {
        if (_detection.Resolution is { } resolution
            && resolution.EcuModelId == ecuModelId
            && resolution.ChecksumType is int known)
            return known;

        try
        {
            ModelChecksumType? model = await _httpFactory.CreateClient("melvario-api")
                .GetFromJsonAsync<ModelChecksumType>($"api/v1/reference-data/ecu-models/{ecuModelId}");
            return model?.ChecksumType;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
