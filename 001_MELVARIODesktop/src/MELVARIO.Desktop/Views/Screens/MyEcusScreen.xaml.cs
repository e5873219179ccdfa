/*
 * Loads this screen's XAML layout; the code-behind adds no other behaviour.
 */
using System.Windows.Controls;

namespace MELVARIO.Desktop.Views.Screens;

public partial class MyEcusScreen : UserControl
{
    public MyEcusScreen() => InitializeComponent();
}
