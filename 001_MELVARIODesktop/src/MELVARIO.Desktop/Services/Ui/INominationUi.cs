using MELVARIO.Shared.Dtos.Ecu;

namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// Assigns an owner to a device the server says needs one. The modes are described by
/// <see cref="ViewModels.NominationMode"/>.
/// Returns the server's response for the flow to act on, or null on cancel.
/// </summary>
public interface INominationUi
{
    /// <summary>
    /// Shows the nomination dialog and awaits the operator's choice. Returns null if they cancel.
    /// </summary>
    NominateOwnerResponse? PromptNomination();
}
