namespace MELVARIO.Desktop.ViewModels;

using System;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// One row in the gateway-wide ECU list. Identity is the per-licence
/// <see cref="LicenceKey"/>; <see cref="IsDetected"/> is the live
/// hardware cross-reference and is the only part that changes after
/// construction.
/// </summary>
public partial class EcuListRow : ObservableObject
{
    public string Section       { get; init; } = "";
    public string EcuModel      { get; init; } = "";
    public string Engine        { get; init; } = "";
    public string CurrentTune   { get; init; } = "";
    public string TuneStatus    { get; init; } = "";
    /// <summary>
    /// LastFlashed converts this to local time before formatting, so the shown date can differ from
    /// the UTC date near midnight.
    /// </summary>
    public DateTimeOffset? LastFlashedAt { get; init; }
    /// <summary>"Last flashed" as a display string ("yyyy-MM-dd" local,
    /// or "—" when null).</summary>
    public string LastFlashed => LastFlashedAt?.ToLocalTime().ToString("yyyy-MM-dd") ?? "—";
    public Guid LicenceKey      { get; init; }
    public string LicenceGroup  { get; init; } = "";
    public bool OwnerEmailVerified { get; init; }
    /// <summary>"Tune detail" as one readable line: group, supercharged
    /// yes/no, model, HP rating, fuel grade, rpm limit and version,
    /// joined with a separator.</summary>
    public string TuneDetail
    {
        // This is rebuilt on every read and raises no change notification, which works only
        // because every input is init-only. Supercharged and Model are always added, so the result
        // is never empty, e.g. "Supercharged: No   ·   Model: X".
        get
        {
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(LicenceGroup))
                parts.Add($"Group: {LicenceGroup}");
            parts.Add($"Supercharged: {(IsSupercharged ? "Yes" : "No")}");
            parts.Add($"Model: {EcuModel}");
            if (HpRating is not null) parts.Add($"{HpRating} HP");
            if (!string.IsNullOrWhiteSpace(FuelGrade)) parts.Add($"Fuel: {FuelGrade}");
            if (RpmLimit is not null) parts.Add($"{RpmLimit} rpm");
            if (!string.IsNullOrWhiteSpace(VersionLabel))
                parts.Add($"Version: {VersionLabel}");
            return string.Join("   ·   ", parts);
        }
    }
    public bool IsLocked        { get; init; }
    /// <summary>
    /// Whether this ECU is currently detected. An observable property so
    /// a live poll can flip it on an existing row and the view updates.
    /// </summary>
    [ObservableProperty] private bool _isDetected;
    public bool ReturnedToStock { get; init; }
    public bool IsSupercharged  { get; init; }
    public int? HpRating        { get; init; }
    public string? FuelGrade    { get; init; }
    public int? RpmLimit        { get; init; }
    public string? VersionLabel { get; init; }
    public string Owner         { get; init; } = "";
    public string AttentionNote { get; init; } = "";
    /// <summary>
    /// This defaults to an empty array so CoveredGroupsText can read Count when no list is given.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> CoveredGroups { get; init; }
        = Array.Empty<string>();
    // Comma-joined form of the same list, for display only.
    public string CoveredGroupsText =>
        CoveredGroups.Count == 0 ? "—" : string.Join(", ", CoveredGroups);
}
