/*
 * One page of transfer list items, with the total count and the page number and size.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record EcuTransferPageResponse(
    List<EcuTransferListItemDto> Items,
    int TotalCount,
    int Page,
    int PageSize
);
