/*
 * Wraps a transfer-in view model that receives the nominated account, an optional licence key and
 * recipient callbacks; the view model closes the window through CloseAction, and ResultMessage
 * passes its outcome text to the caller.
 */
using System.Net.Http;
using System.Windows;
using MELVARIO.Desktop.ViewModels;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class TransferInDialog : Window
{
    public string? ResultMessage => ViewModel.ResultMessage;

    public TransferInDialogViewModel ViewModel { get; }

    public TransferInDialog(IHttpClientFactory httpFactory, Guid? nominatedAccountId,
        string? nominatedAccountName, Guid? licenceKey = null, bool canChangeRecipient = false,
        Func<TransferRecipient>? onChangeRecipient = null, bool recipientIsPendingInline = false,
        Func<Task<Guid?>>? materialiseRecipient = null)
    {
        InitializeComponent();
        // Every constructor argument is passed through unchanged; the dialog itself does not use
        // the recipient options or callbacks.
        ViewModel = new TransferInDialogViewModel(httpFactory, nominatedAccountId, nominatedAccountName, licenceKey,
            canChangeRecipient, onChangeRecipient, recipientIsPendingInline, materialiseRecipient);
        ViewModel.CloseAction = result => DialogResult = result;
        DataContext = ViewModel;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
