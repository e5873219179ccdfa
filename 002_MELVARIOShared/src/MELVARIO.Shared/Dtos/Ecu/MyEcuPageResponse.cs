/*
 * Immutable record holding one page of ECU items with the total count, page number and page size.
 */
using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.Ecu;

public record MyEcuPageResponse(
    List<MyEcuDto> Items,
    int TotalCount,
    int Page,
    int PageSize
);
