namespace MELVARIO.Desktop.Services.Ui;

public enum WriteConsentOutcome
{
    Confirmed,
    Cancelled,
    ChangeOwner,
    EditOwner,
}
