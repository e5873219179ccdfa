using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.ActivityLog;

/// <summary>
/// Paginated container of <see cref="WorkedOnEcuDto"/> rows.
/// </summary>
public record WorkedOnEcuResponse(
    IReadOnlyList<WorkedOnEcuDto> Items,
    int TotalCount,
    int Page,
    int PageSize);
