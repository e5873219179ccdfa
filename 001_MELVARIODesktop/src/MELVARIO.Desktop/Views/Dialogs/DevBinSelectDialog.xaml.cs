/*
 * Lets the user pick the ECU source: the connected programmer, the already loaded simulated ECU,
 * one of the supplied default bin files, or a bin chosen from disk. The constructor adds one
 * button per option in that order. Each button's action sets one of the three public results and
 * closes the dialog by setting DialogResult to true. Callers read UseHardware, ContinueExisting or
 * SelectedBinBytes after ShowDialog returns true. Cancel sets DialogResult to false and leaves all
 * three at their defaults.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class DevBinSelectDialog : Window
{
    /// <summary>
    /// Stays null unless a default or browsed bin file was read successfully.
    /// </summary>
    public byte[]? SelectedBinBytes { get; private set; }
    public bool UseHardware { get; private set; }
    public bool ContinueExisting { get; private set; }

    public DevBinSelectDialog(
        IReadOnlyList<(string DisplayName, string FilePath)> defaultBins,
        bool hasBenchEcu,
        bool offerHardware,
        Services.Ecu.EcuSource current)
    {
        InitializeComponent();

        // The intro wording depends only on offerHardware, the same flag that decides below
        // whether the hardware option is added.
        IntroText.Text = offerHardware
            ? "Read the unit connected to the programmer, or simulate one from a bin file and run the normal licence check against it. A simulated flash behaves exactly like a real one — it consumes credits and records the ECU."
            : "This launch has no real programmer, so the ECU is simulated from a bin file and the normal licence check runs against it. Flashing (including Return to Stock) updates the simulated ECU, which persists between detects.";

        // Current appends "(current)" to whichever of the first two options matches the current
        // source; the bin-file options never get it.
        if (offerHardware)
            AddOption("Use the connected ECU" + Current(current == Services.Ecu.EcuSource.Hardware),
                "Read the physical unit on the programmer.",
                () => { UseHardware = true; DialogResult = true; });

        if (hasBenchEcu)
            AddOption("Continue with the current simulated ECU" + Current(current == Services.Ecu.EcuSource.Simulated),
                "Keep the ECU already loaded (as last flashed / returned to stock).",
                () => { ContinueExisting = true; DialogResult = true; });

        // Default bins come after the hardware and continue options, each titled with its display
        // name and subtitled with its file name.
        foreach (var (displayName, filePath) in defaultBins)
        {
            // Capture for the lambda
            string path = filePath;
            AddOption(displayName, Path.GetFileName(path), () => LoadFile(path));
        }

        AddOption("Browse for a bin file…", "Simulate an ECU from a custom .bin on disk.", BrowseForBin);
    }

    private static string Current(bool isCurrent) => isCurrent ? "  (current)" : "";

    /// <summary>
    /// Builds a left-aligned button with a bold title over a smaller grey subtitle, wires its click
    /// to onClick, and appends it to OptionsPanel, so options appear in call order.
    /// </summary>
    private void AddOption(string title, string subtitle, Action onClick)
    {
        var titleBlock = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        var subtitleBlock = new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x77, 0x77, 0x77)),
            Margin = new Thickness(0, 2, 0, 0)
        };
        var panel = new StackPanel();
        panel.Children.Add(titleBlock);
        panel.Children.Add(subtitleBlock);

        var button = new Button
        {
            Content = panel,
            Style = (Style)FindResource("StandardButton"),
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12, 10, 12, 10),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        button.Click += (_, _) => onClick();
        OptionsPanel.Children.Add(button);
    }

    private void LoadFile(string path)
    {
        try
        {
            // Relative paths resolve against the application's base directory, not the working
            // directory, so "bins\a.bin" is read from the install folder.
            string fullPath = Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
            SelectedBinBytes = File.ReadAllBytes(fullPath);
            // DialogResult is set only after the read succeeds, so a failed read keeps the dialog
            // open for another choice.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any read failure, such as a missing file or denied access, is shown as a warning
            // owned by this dialog, and SelectedBinBytes stays null.
            Services.Ui.DialogFocus.Show($"Could not read the bin file:\n{ex.Message}", "Select ECU",
                MessageBoxButton.OK, MessageBoxImage.Warning, owner: this);
        }
    }

    private void BrowseForBin()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select ECU bin",
            Filter = "ECU bin files (*.bin)|*.bin|All files (*.*)|*.*"
        };
        // ShowDialog returns false or null when the picker is cancelled, so only an accepted file
        // is loaded.
        if (dialog.ShowDialog(this) == true)
            LoadFile(dialog.FileName);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
