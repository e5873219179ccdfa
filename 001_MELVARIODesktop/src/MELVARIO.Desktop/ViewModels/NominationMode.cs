using MELVARIO.Shared.Dtos.Ecu;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// The three ways an operator confirms ownership of a device the server says needs one
/// (<see cref="NominateOwnerResponse.NeedsOwnerAssignment"/>), shown by <c>NominationDialog</c>.
/// </summary>
public enum NominationMode
{
    /// <summary>
    /// The operator who's connected this device is its owner.
    /// </summary>
    Self,

    /// <summary>
    /// An existing owner is picked from the server's candidate list with no email typed at all.
    /// </summary>
    Existing,

    /// <summary>
    /// Someone else needs to own this device and there's no existing owner to pick; their email is
    /// entered.
    /// </summary>
    Inline,
}
