using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Confirmation dialog for "Flash to Stock" — shows the ECU model and current tune.
/// </summary>
public partial class FlashToStockDialog : Window
{
    public FlashToStockDialog(string ecuModel, string engine, string currentTune)
    {
        InitializeComponent();
        EcuInfoText.Text = ecuModel;
        // A null tune is shown as "Stock".
        CurrentTuneText.Text = currentTune ?? "Stock";
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
