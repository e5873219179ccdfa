using System.Net.Http;
using System.Windows;
using MELVARIO.Desktop.Views.Dialogs;
using MELVARIO.Shared.Dtos.Ecu;

namespace MELVARIO.Desktop.Services.Ui;

// WPF implementation: builds the modal and returns the submitted result, or null when the user
// closed it without submitting.
public sealed class WpfNominationUi(IHttpClientFactory httpFactory) : INominationUi
{
    public NominateOwnerResponse? PromptNomination()
    {
        var dlg = new NominationDialog(httpFactory)
        { Owner = Application.Current?.MainWindow };
        // ShowDialog returns bool?. Both false and null mean no submission and yield null.
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }
}
