namespace MELVARIO.Shared.Dtos.Admin;

/// <summary>One BIN file that was checksummed (or flagged) during a bulk audit.</summary>
public record BinChecksumAuditItem(
    Guid BinFileId,
    string EcuModelNumber,
    string TuneVariantName,
    string VersionLabel,
    string Status,
    bool IsStock,
    int ChecksumType,
    string? StoredWord,
    string? ExpectedWord,
    string Outcome  // "Recalculated" | "Correct" | "Flagged"
);

/// <summary>Result of a bulk checksum audit sweep over the BIN library.</summary>
public record BinChecksumAuditResponse(
    int Checked,
    int Correct,
    List<BinChecksumAuditItem> Items
);
