using System.Windows;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.ViewModels;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Modal dialog opened when an uploaded bin did not match anything in the catalogue. Lets the
/// mechanic pick the likely engine/ECU, or describe it in free text, and submit that as a
/// new-ECU request.
///
/// Code-behind stays thin by design: every field this dialog gathers is public and readable
/// after it closes, and <see cref="Window.ShowDialog"/> returns whatever result the view
/// model passes to its close action.
/// </summary>
public partial class IdentifyUnknownEcuDialog : Window
{
    private readonly IdentifyUnknownEcuDialogViewModel _vm;

    /// <summary>
    /// This is the value the view model submitted, which may differ from the number passed to the
    /// constructor.
    /// </summary>
    public string? ReportedModelNumber => _vm.SubmittedPartNumber;

    /// <summary>Null when the mechanic did not pick a suggestion.</summary>
    public Guid? SuggestedEngineId => _vm.SuggestedEngineId;

    /// <summary>Null when the mechanic did not pick a suggestion.</summary>
    public Guid? SuggestedEcuModelId => _vm.SuggestedEcuModelId;

    /// <summary>
    /// The public properties read straight from _vm, so they stay readable after the window closes.
    /// </summary>
    public string Notes => _vm.Notes;

    public IdentifyUnknownEcuDialog(IEcuService ecuService, string? reportedModelNumber)
    {
        InitializeComponent();
        _vm = new IdentifyUnknownEcuDialogViewModel(ecuService, reportedModelNumber);
        // The view model ends the dialog through this delegate. Assigning DialogResult closes the
        // window and makes ShowDialog return that value.
        _vm.CloseAction = result => DialogResult = result;
        DataContext = _vm;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
