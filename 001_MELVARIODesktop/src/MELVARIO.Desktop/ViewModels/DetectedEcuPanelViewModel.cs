/*
 * Holds the display strings for a detected-ECU panel. UpdateFromResult fills them from a
 * DetectionResultDto plus optional details read off the wire, and Reset puts them back to
 * placeholders. Most fields default to a dash, while the optional rows default to empty so their
 * Has* flags hide them. When the result carries a server-resolved Ecu summary, that summary wins;
 * otherwise the extra arguments fill the panel. NoDetection is computed and has no generated
 * change notice, so both methods raise it by hand after changing HasDetection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MELVARIO.Shared.Dtos.Ecu;

namespace MELVARIO.Desktop.ViewModels;

public partial class DetectedEcuPanelViewModel : ObservableObject
{
    [ObservableProperty]
    private string _ecuStatus = "—";

    [ObservableProperty]
    private string _licenceGroups = "—";

    [ObservableProperty]
    private string _engineAndModel = "—";

    [ObservableProperty]
    private string _installedTune = "—";

    [ObservableProperty]
    private string _tuneStatus = "—";

    [ObservableProperty]
    private string _isSupercharged = "—";

    // Owner of the detected ECU.
    [ObservableProperty]
    private string _ownerName = "—";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOwnerEmail))]
    private string _ownerEmail = "";

    /// <summary>
    /// Whitespace-only emails also count as absent here, unlike the other Has* flags, which only
    /// treat null or empty as absent.
    /// </summary>
    public bool HasOwnerEmail => !string.IsNullOrWhiteSpace(OwnerEmail);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAlnovexStatus))]
    private string _alnovexStatus = "";

    public bool HasAlnovexStatus => !string.IsNullOrEmpty(AlnovexStatus);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChecksumWarning))]
    private string _checksumWarning = "";

    public bool HasChecksumWarning => !string.IsNullOrEmpty(ChecksumWarning);

    /// <summary>
    /// NoDetection is not tied to this field through NotifyPropertyChangedFor, which is why Reset
    /// and UpdateFromResult raise it explicitly.
    /// </summary>
    [ObservableProperty]
    private bool _hasDetection;

    public bool NoDetection => !HasDetection;

    /// <summary>
    /// All seven flags false means no command is offered until a detection arrives.
    /// </summary>
    [ObservableProperty]
    private AllowedCommandsDto _commands = new(
        false, false, false, false, false, false, false);

    public void Reset()
    {
        HasDetection = false;
        EcuStatus = "—";
        EngineAndModel = "—";
        InstalledTune = "—";
        TuneStatus = "—";
        IsSupercharged = "—";
        OwnerName = "—";
        OwnerEmail = "";
        LicenceGroups = "—";
        AlnovexStatus = "";
        ChecksumWarning = "";
        Commands = new AllowedCommandsDto(false, false, false, false, false, false, false);
        OnPropertyChanged(nameof(NoDetection));
    }

    public void UpdateFromResult(
        DetectionResultDto result,
        string? modelNumber = null,
        bool isAlnovexLicensed = false,
        string? recognisedGroupName = null,
        IReadOnlyList<AlnovexEntitledGroupDto>? entitledGroups = null,
        bool duplicateAlnovexKey = false,
        string? engineName = null,
        int? checksumType = null,
        bool modelKnown = false)
    {
        HasDetection = true;
        EcuStatus = result.Status.ToString();
        Commands = result.AllowedCommands;

        // Only warn when the model IS recognised but has no checksum rule; an unknown model stays silent.
        ChecksumWarning = modelKnown && checksumType == null
            ? "⚠ No checksum algorithm is recorded for this ECU model — writing may produce a bin the ECU rejects. Contact Talbetro before flashing."
            : "";

        // Spell out the Alnovex/WRT licence groups the ECU is paid for (free adoption).
        var groups = entitledGroups is { Count: > 0 }
            ? string.Join(", ", entitledGroups.Select(g => g.LicenceGroupName))
            : null;
        // Precedence runs duplicate key, then entitled groups, then recognised group name, then
        // the licensed flag. For example, with duplicateAlnovexKey true and two entitled groups,
        // only the duplicate message is shown.
        AlnovexStatus = duplicateAlnovexKey
            ? "Duplicate Alnovex/WRT key — already adopted; submit for review"
            : groups is not null ? $"Alnovex paid groups (free adoption): {groups}"
            : !string.IsNullOrEmpty(recognisedGroupName) ? $"Recognised Alnovex tune → {recognisedGroupName}"
            : isAlnovexLicensed ? "Third-party Alnovex/WRT licence detected — not Talbetro licensed"
            : "";

        // Prefer the server-resolved summary when available; fall back to what we know on-the-wire.
        if (result.Ecu is { } ecu)
        {
            // The Engine and EcuModel values come from the server summary; the wire-level
            // engineName and modelNumber arguments are ignored on this path.
            EngineAndModel = FormatEngineAndModel(ecu.Engine, ecu.EcuModel);
            InstalledTune = ecu.InstalledTune ?? "Stock";
            TuneStatus = ecu.TuneStatus?.ToString() ?? "—";
            IsSupercharged = ecu.IsSupercharged ? "Yes" : "No";
            // A blank owner name is shown as AnotherAccountLabel rather than left empty.
            OwnerName = string.IsNullOrWhiteSpace(ecu.OwnerName) ? AnotherAccountLabel : ecu.OwnerName;
            OwnerEmail = ecu.OwnerEmail;
            // An empty group list shows the dash placeholder instead of an empty string.
            LicenceGroups = ecu.LicencedGroups.Any()
                ? string.Join(", ", ecu.LicencedGroups)
                : "—";
        }
        else
        {
            // Alnovex-licensed or unrecognised ECU — fill what we know from the wire so the panel
            // isn't left blank; a Alnovex bin is a *custom* tune, not Talbetro stock.
            EngineAndModel = FormatEngineAndModel(engineName, modelNumber);
            // Without a summary, only a licensed bin is labelled custom; anything else is assumed
            // stock.
            InstalledTune = isAlnovexLicensed ? "Custom / unrecognised calibration" : "Stock";
            TuneStatus = "—";
            IsSupercharged = "—";
            // The owner is cleared to empty here rather than the dash that Reset uses.
            OwnerName = "";
            OwnerEmail = "";
            LicenceGroups = "—";
        }

        OnPropertyChanged(nameof(NoDetection));
    }

    /// <summary>
    /// Trims both parts and treats blank as missing. For example, (" V6 ", "X1") gives "V6 · X1",
    /// (null, "X1") gives "X1", and two blanks give the dash.
    /// </summary>
    private static string FormatEngineAndModel(string? engine, string? model)
    {
        var e = string.IsNullOrWhiteSpace(engine) ? null : engine.Trim();
        var m = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
        return (e, m) switch
        {
            (null, null) => "—",
            (null, not null) => m,
            (not null, null) => e,
            _ => $"{e} · {m}",
        };
    }

    /// <summary>
    /// Internal, so other code in the same assembly can compare OwnerName against this label.
    /// </summary>
    internal const string AnotherAccountLabel = "Another Talbetro account";
}
