/*
 * Hosts a nomination view model as the data context; the view model closes the window by setting
 * DialogResult through CloseAction, and Result exposes its response afterwards.
 */
using System.Net.Http;
using System.Windows;
using MELVARIO.Desktop.ViewModels;
using MELVARIO.Shared.Dtos.Ecu;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class NominationDialog : Window
{
    private readonly NominationDialogViewModel _vm;

    public NominateOwnerResponse? Result => _vm.Result;

    public NominationDialog(IHttpClientFactory httpFactory)
    {
        InitializeComponent();
        _vm = new NominationDialogViewModel(httpFactory);
        // Lets the view model end the dialog without holding a window reference.
        _vm.CloseAction = result => DialogResult = result;
        DataContext = _vm;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
