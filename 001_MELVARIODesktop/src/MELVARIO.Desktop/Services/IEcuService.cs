using MELVARIO.Shared.Dtos.ActivityLog;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.ReferenceData;
using MELVARIO.Shared.Dtos.Transfer;

namespace MELVARIO.Desktop.Services;

public interface IEcuService
{
    /// <summary>
    /// Page numbering starts at 1, with 25 rows by default. search is optional.
    /// </summary>
    Task<MyEcuPageResponse> GetMyEcusAsync(int page = 1, int pageSize = 25, string? search = null, CancellationToken ct = default);

    /// <summary>Every tune for an ECU model — Step 2 of the Write ECU flow.</summary>
    Task<IReadOnlyList<TunePickerItemDto>> GetTunesForModelAsync(Guid ecuModelId, CancellationToken ct = default);

    /// <summary>
    /// Nominate an owner for an un-owned device — the first flash on it.
    /// </summary>
    Task<NominateOwnerResponse> NominateOwnerAsync(NominateOwnerRequest request, CancellationToken ct = default);

    /// <summary>Push-transfer to an email or a known account/device.</summary>
    Task<PushTransferResponse> TransferOutAsync(PushTransferRequest request, CancellationToken ct = default);

    /// <summary>Pull-transfer from a licence key you use, to your account.</summary>
    Task<PullTransferResponse> TransferInAsync(PullTransferRequest request, CancellationToken ct = default);

    Task SendServiceEmailAsync(Guid licenceKey, CancellationToken ct = default);

    /// <summary>
    /// Uses the same paging defaults as GetMyEcusAsync.
    /// </summary>
    Task<WorkedOnEcuResponse> GetWorkedOnEcusAsync(int page = 1, int pageSize = 25, string? search = null, CancellationToken ct = default);

    /// <summary>Support details for the supported ECU models.</summary>
    Task<IReadOnlyList<SupportedEcuRowDto>> GetSupportedEcusAsync(
        string? engineModel = null, Guid? ecuModelId = null, string? harness = null, string? manufacturer = null,
        bool includeAll = false, CancellationToken ct = default);

    /// <summary>
    /// An unpaged, unfiltered model list, unlike the paged calls above.
    /// </summary>
    Task<IReadOnlyList<EcuModelSummaryDto>> GetEcuModelsAsync(CancellationToken ct = default);

    /// <summary>
    /// Also unpaged, with no filter parameters.
    /// </summary>
    Task<IReadOnlyList<EngineDto>> GetEnginesAsync(CancellationToken ct = default);
}
