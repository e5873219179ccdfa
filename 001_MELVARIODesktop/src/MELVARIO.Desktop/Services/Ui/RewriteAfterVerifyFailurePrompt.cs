/*
 * Builds and shows a yes/no warning that asks whether to write the ECU again after the read-back
 * did not match what was sent.
 */
using System.Windows;

namespace MELVARIO.Desktop.Services.Ui;

public static class RewriteAfterVerifyFailurePrompt
{
    public const string Title = "Verification Failed";

    public static string Text(string mismatchDetail) =>
        "The ECU was written, but reading it back did not match what was sent.\n\n" +
        mismatchDetail +
        "\n\nCheck the battery and the connections before choosing.\n\nWrite it again?";

    /// <summary>
    /// Returns true only when the user picks Yes; No is passed as the default result.
    /// </summary>
    public static bool Ask(string mismatchDetail) =>
        DialogFocus.Show(
            Text(mismatchDetail),
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No,
            null) == MessageBoxResult.Yes;
}
