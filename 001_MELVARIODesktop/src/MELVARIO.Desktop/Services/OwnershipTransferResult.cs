namespace MELVARIO.Desktop.Services;

/// <summary>Outcome of an ownership transfer.</summary>
public sealed record OwnershipTransferResult(
    bool Completed, bool PendingReview, bool RecipientOverCap, string? Error)
{
    /// <summary>False when the transfer hit an error; see <see cref="Error"/>.</summary>
    public bool Succeeded => Error is null;

    /// <summary>An error outcome.</summary>
    public static OwnershipTransferResult Failed(string error) => new(false, false, false, error);
}
