/*
 * Maps the app's prompt severities and choices onto standard message boxes shown through
 * DialogFocus. It also shows one custom dialog for retrying an incomplete flash.
 */
using System.Windows;
using MELVARIO.Desktop.Views.Dialogs;

namespace MELVARIO.Desktop.Services.Ui;

// WPF implementation: every prompt goes through the DialogFocus.Show seam, which resolves
// an owner window and returns keyboard focus to the app window on close.
public sealed class WpfUserPrompt : IUserPrompt
{
    /// <summary>
    /// A null or unmatched severity falls back to the question icon; only a Yes answer returns
    /// true.
    /// </summary>
    public bool Confirm(string message, string title, PromptSeverity? severity = null) =>
        DialogFocus.Show(message, title, MessageBoxButton.YesNo, severity switch
        {
            PromptSeverity.Warning => MessageBoxImage.Warning,
            PromptSeverity.Error => MessageBoxImage.Error,
            PromptSeverity.Info => MessageBoxImage.Information,
            _ => MessageBoxImage.Question,
        }) == MessageBoxResult.Yes;

    /// <summary>
    /// Cancel, or closing the box without choosing, maps to PromptChoice.Cancel.
    /// </summary>
    public PromptChoice Choose(string message, string title) =>
        DialogFocus.Show(message, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) switch
        {
            MessageBoxResult.Yes => PromptChoice.Yes,
            MessageBoxResult.No => PromptChoice.No,
            _ => PromptChoice.Cancel,
        };

    /// <summary>
    /// Returns true only when the dialog was accepted; a false or null result is treated as cancel.
    /// </summary>
    public bool RetryOrCancel(string message, string title) =>
        new FlashNotCompletedDialog(title, message) { Owner = DialogFocus.DefaultOwner }.ShowDialog() == true;

    /// <summary>
    /// Any severity other than Warning or Error, including Info, shows the information icon.
    /// </summary>
    public void Inform(string message, string title, PromptSeverity severity = PromptSeverity.Info) =>
        DialogFocus.Show(message, title, MessageBoxButton.OK, severity switch
        {
            PromptSeverity.Warning => MessageBoxImage.Warning,
            PromptSeverity.Error => MessageBoxImage.Error,
            _ => MessageBoxImage.Information,
        });
}
