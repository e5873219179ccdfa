/*
 * Immutable record of one flash event: when it happened, the tune name and the licence group name.
 */
using System;

namespace MELVARIO.Shared.Dtos.Ecu;

public record FlashHistoryItemDto(
    DateTimeOffset FlashedAt,
    string TuneName,
    string LicenceGroupName
);
