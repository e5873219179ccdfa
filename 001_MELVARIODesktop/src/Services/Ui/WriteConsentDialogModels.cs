namespace MELVARIO.Desktop.Services.Ui;

// One write-consent acknowledgement the WriteConsentDialog should show.
public sealed record WriteConsentItem(string Type, string Title, string Body, bool Info = false);
