/*
 * Hosts a DirectWriteDialogViewModel as its DataContext and passes through the view model's
 * selection properties, so the caller can read them after ShowDialog returns.
 */
using System.Windows;
using MELVARIO.Desktop.ViewModels;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class DirectWriteDialog : Window
{
    private readonly DirectWriteDialogViewModel _vm;

    public System.Guid? SelectedBinFileId => _vm.SelectedBinFileId;
    public string? LocalBinPath => _vm.LocalBinPath;

    public System.Guid? EcuModelId => _vm.EcuModelId;
    public int? SelectedModelBinSize => _vm.SelectedModelBinSize;

    public DirectWriteDialog(Services.IEcuService ecuService, System.Guid? programmerDeviceId, System.Guid? ecuModelId, string? modelNumber)
    {
        InitializeComponent();
        // CloseAction is wired here so the view model can end the dialog with true or false by
        // setting DialogResult.
        _vm = new DirectWriteDialogViewModel(ecuService, programmerDeviceId, ecuModelId, modelNumber)
        {
            CloseAction = result => { DialogResult = result; }
        };
        DataContext = _vm;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
