namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// Abstraction over message box dialogs so ViewModels can show dialogs without depending on
/// System.Windows.
/// </summary>
public interface IUserPrompt
{
    /// <summary>
    /// Shows a modal prompt with Yes/No buttons — returns true for Yes, false for No (or a plain
    /// dismiss).
    /// </summary>
    bool Confirm(string message, string title, PromptSeverity? severity = null);

    /// <summary>Shows a modal prompt with Yes/No/Cancel — for when declining one choice shouldn't mean accepting its alternative.</summary>
    PromptChoice Choose(string message, string title);

    /// <summary>Shows a plain dismissible message with just OK — no choice being asked for.</summary>
    void Inform(string message, string title, PromptSeverity severity = PromptSeverity.Info);

    /// <summary>
    /// Shows a failure with Retry and Cancel — true for Retry.
    /// </summary>
    bool RetryOrCancel(string message, string title);
}
