namespace MELVARIO.Desktop.ViewModels;

// Data the Software tab's conditional confirm page needs for one row.
// Recipient is the masked owner email the service request will be
// delivered to. Heading/Message are optional per call site.
public sealed record ServiceEmailConfirmInfo(
    string Recipient,
    string EcuModel,
    string Tune,
    string? Heading = null,
    string? Message = null);
