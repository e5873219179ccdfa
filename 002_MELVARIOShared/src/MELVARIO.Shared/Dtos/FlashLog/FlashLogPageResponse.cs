/*
 * Holds one page of flash log list items plus the overall total count.
 */
namespace MELVARIO.Shared.Dtos.FlashLog;

public record FlashLogPageResponse(
    List<FlashLogListItemDto> Items,
    int TotalCount,
    int Page,
    int PageSize);
