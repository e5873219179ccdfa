/*
 * Carries one page of activity-log items together with its paging figures.
 */
namespace MELVARIO.Shared.Dtos.ActivityLog;

public record ActivityLogResponse(
    IReadOnlyList<ActivityLogItem> Items,
    int TotalCount,
    int Page,
    int PageSize);
