using System;
using System.Collections.Generic;
using System.Windows;

namespace MELVARIO.Desktop.Services.Programmer;

/// <summary>
/// Simple modal picker shown before opening a serial connection, so the
/// operator can pick WHICH Go V3 from a list when more than one is
/// plugged in.  Doubles as a guard against accidentally talking to the
/// wrong port.
/// </summary>
public partial class ProgrammerPickerDialog : Window
{
    public string? SelectedPort { get; private set; }

    public ProgrammerPickerDialog(IReadOnlyList<(string Port, string Serial)> ports,
                                   string? preselectSerial = null)
    {
        InitializeComponent();

        foreach (var (port, serial) in ports)
        {
            PortComboBox.Items.Add(new Item(port, serial));
        }
        // The first port stays selected when no serial is given or none of them match.
        PortComboBox.SelectedIndex = 0;

        if (preselectSerial is not null)
        {
            for (int i = 0; i < PortComboBox.Items.Count; i++)
            {
                // Serials are compared ignoring case, and the first matching entry wins.
                if (PortComboBox.Items[i] is Item item
                    && string.Equals(item.Serial, preselectSerial, StringComparison.OrdinalIgnoreCase))
                {
                    PortComboBox.SelectedIndex = i;
                    break;
                }
            }
        }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // If nothing is selected this stays null, yet the dialog still closes with true.
        SelectedPort = (PortComboBox.SelectedItem as Item)?.Port;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private sealed record Item(string Port, string Serial)
    {
        /// <summary>
        /// A blank serial shows the bare port name.
        /// </summary>
        public override string ToString() =>
            string.IsNullOrWhiteSpace(Serial) ? Port : $"{Port}  —  {Serial}";
    }
}
