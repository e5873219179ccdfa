/*
 * Severity levels for prompts; Inform uses Info as its default.
 */
namespace MELVARIO.Desktop.Services.Ui;

public enum PromptSeverity
{
    Info,
    Warning,
    Error,
}
