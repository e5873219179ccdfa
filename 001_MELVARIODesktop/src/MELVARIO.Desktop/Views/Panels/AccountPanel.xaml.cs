/*
 * Loads this panel's XAML layout; the code-behind adds no other behaviour.
 */
using System.Windows.Controls;

namespace MELVARIO.Desktop.Views.Panels;

public partial class AccountPanel : UserControl
{
    public AccountPanel() => InitializeComponent();
}
