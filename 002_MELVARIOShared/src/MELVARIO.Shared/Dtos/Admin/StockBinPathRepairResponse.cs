namespace MELVARIO.Shared.Dtos.Admin;

/// <summary>
/// Per-file row of StockBinPathRepairResponse; each Outcome value lines up with its Repaired,
/// BlobMissing or ShaMismatch count.
/// </summary>
public record class StockBinPathRepairItem(
    Guid BinFileId,
    string EcuModelNumber,
    string OldStorageUrl,
    string NewStorageUrl,
    /// <summary>repaired | blob_missing | sha_mismatch.</summary>
    string Outcome);

/// <summary>
/// Slice 18 — outcome of the bounded stock-BIN path-prefix repair sweep.
/// Dry-run when Applied == false.
/// </summary>
public record class StockBinPathRepairResponse(
    bool Applied,
    int Found,
    int Repaired,
    int BlobMissing,
    int ShaMismatch,
    List<StockBinPathRepairItem> Items);
