namespace MELVARIO.Shared.Dtos.Admin;

/// <summary>
/// Snapshot of storage usage at the time the report was generated — a whole-database total, its growth
/// against earlier history snapshots, a per-table breakdown and per-container sizes.
/// <see cref="ContainersError"/> carries the failure message when the container sizes could not be read.
/// <see cref="HistoryDays"/> tells how far back the available history reaches.
/// </summary>
public record StorageReportDto(
    long DatabaseBytes,
    long? DatabaseDelta7Bytes,
    long? DatabaseDelta30Bytes,
    IReadOnlyList<StorageTableDto> Tables,
    IReadOnlyList<StorageContainerDto> Containers,
    string? ContainersError,
    int HistoryDays,
    DateTimeOffset CheckedAt);

/// <summary>
/// One row of the per-table breakdown: total, table and index sizes, live and dead row counts for a
/// single table, plus its growth against the last week's and last month's history snapshots.
/// Sizes are raw byte counts.
/// </summary>
public record StorageTableDto(
    string Schema,
    string Name,
    long TotalBytes,
    long TableBytes,
    long IndexBytes,
    long LiveRows,
    long DeadRows,
    long? Delta7Bytes,
    long? Delta7Rows,
    long? Delta30Bytes);

/// <summary>
/// Usage of one storage container. <see cref="Reachable"/> is false when the container could not be
/// reached when the report was computed.
/// </summary>
public record StorageContainerDto(
    string Name,
    long Bytes,
    long Count,
    bool Reachable,
    long? Delta7Bytes,
    long? Delta7Count,
    long? Delta30Bytes);
