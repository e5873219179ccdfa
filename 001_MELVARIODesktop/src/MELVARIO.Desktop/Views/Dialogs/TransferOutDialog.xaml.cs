/*
 * Hosts a transfer-out view model for one licence key, ECU model and engine; the view model ends
 * the dialog through CloseAction, while Cancel sets the result to false directly.
 */
using System.Net.Http;
using System.Windows;
using MELVARIO.Desktop.ViewModels;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class TransferOutDialog : Window
{
    public TransferOutDialogViewModel ViewModel { get; }

    public TransferOutDialog(IHttpClientFactory httpFactory, Guid licenceKey, string ecuModel, string engine)
    {
        InitializeComponent();
        ViewModel = new TransferOutDialogViewModel(httpFactory, licenceKey, ecuModel, engine);
        ViewModel.CloseAction = result => DialogResult = result;
        DataContext = ViewModel;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
