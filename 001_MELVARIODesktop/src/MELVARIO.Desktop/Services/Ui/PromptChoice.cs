/*
 * The three answers a Yes/No/Cancel prompt can return.
 */
namespace MELVARIO.Desktop.Services.Ui;

public enum PromptChoice
{
    Yes,
    No,
    Cancel,
}
