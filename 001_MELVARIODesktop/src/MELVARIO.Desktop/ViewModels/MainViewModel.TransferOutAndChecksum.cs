/*
 * Follows up a licence transfer-out by refreshing the My ECUs list and the detected ECU, and
 * checks the checksum of a file before a direct write. The checksum type comes from the current
 * detection's resolution when it matches the model, otherwise from the reference-data API. The
 * bytes are then inspected, and the user is asked when the checksum can't be checked or doesn't
 * match. A null decision means the prompt gave no usable answer.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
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
    /// <summary>
    /// Refreshes the My ECUs list and, when the changed ECU is the one currently detected, either
    /// reloads its resolution (still pending review) or clears the detection.
    /// </summary>
    private async Task AfterTransferOutAsync(Guid licenceKey, bool isPendingReview)
    {
        if (IsMyEcusTab)
            await MyEcusVm.RefreshCommand.ExecuteAsync(null);

        ResolveEcuResponse? resolution = _detection.Resolution;
        // Only the currently detected ECU needs follow-up; with no resolution, or an ECU with no
        // or a different licence key, nothing more happens.
        if (resolution is null || resolution.Ecu?.LicenceKey != licenceKey)
            return;

        if (isPendingReview)
            await _detection.RefreshResolutionAsync(licenceKey, default);
        else
            ClearDetection();
    }

    private async Task<DirectWriteChecksumDecision?> CheckDirectWriteChecksumAsync(byte[] bin, Guid ecuModelId, string fileName)
    {
        int? checksumType = await ChecksumTypeForModelAsync(ecuModelId);
        DirectWriteChecksum check = DirectWriteChecksum.Inspect(bin, checksumType);

        // When the bytes can't be checked, a null answer from the prompt yields null, and any
        // other answer proceeds with the flag false.
        if (!check.Checkable)
            return AskWhenChecksumUnchecked() is null ? null : new DirectWriteChecksumDecision(check, false);

        if (!check.Mismatch)
            return new DirectWriteChecksumDecision(check, false);

        // On a mismatch, Yes sets the flag true, No leaves it false, and any other choice returns
        // null.
        return _prompt.Choose(check.MismatchQuestion(fileName), "Checksum Does Not Match") switch
        {
            PromptChoice.Yes => new DirectWriteChecksumDecision(check, true),
            PromptChoice.No => new DirectWriteChecksumDecision(check, false),
            _ => null,
        };
    }

    private async Task<int?> ChecksumTypeForModelAsync(Guid ecuModelId)
    {
        // The cached type is reused only when the model matches and the type is known, which
        // avoids a network call.
        if (_detection.Resolution is { } resolution
            && resolution.EcuModelId == ecuModelId
            && resolution.ChecksumType is int known)
            return known;

        // Any request or parse failure returns null, the same as an unknown type, so Inspect
        // receives null.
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
