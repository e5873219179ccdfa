using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// View model for the account panel. Holds the signed-in user's identity and tier
/// alongside an optional sub-section that shows who the tech is working on behalf of.
/// </summary>
public partial class AccountPanelViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _tierLabel = "Customer";

    /// <summary>
    /// Credit breakdown for the tier. Empty when there is no cached view — the panel
    /// then shows just the tier name with no credit list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCreditGroups))]
    private IReadOnlyList<CreditBalanceItem> _creditBalances = System.Array.Empty<CreditBalanceItem>();

    /// <summary>
    /// True when a credit breakdown is available, so the panel can hide the credit
    /// list entirely when it is missing rather than rendering an empty block.
    /// </summary>
    public bool HasCreditGroups => CreditBalances.Count > 0;

    [ObservableProperty]
    private bool _showOnBehalfOf;

    [ObservableProperty]
    private string _onBehalfOfLabel = "Self";

    [ObservableProperty]
    private bool _isIdle = true;

    [ObservableProperty]
    private bool _canRefreshCredits = true;

    /// <summary>
    /// Nominee-picker re-entry handler.
    /// </summary>
    public System.Action? ChangeNominationRequested { get; set; }

    /// <summary>
    /// When no handler is attached, the command does nothing.
    /// </summary>
    [RelayCommand]
    private void ChangeNomination() => ChangeNominationRequested?.Invoke();

    /// <summary>
    /// Credit refresh handler.
    /// </summary>
    public System.Action? RefreshCreditsRequested { get; set; }

    [RelayCommand]
    private void RefreshCredits() => RefreshCreditsRequested?.Invoke();

    /// <summary>
    /// Label for the on-behalf-of row.
    /// </summary>
    public static string ComputeNomineeLabel(bool isSelf, bool isInline, string? name, string? email)
    {
        // Self wins even when a name or email is known, so the row never shows the tech's own
        // details.
        if (isSelf)
        {
            return "Self";
        }

        // Name is preferred over email. Whitespace-only values are skipped, so a name of "  "
        // falls through to the email. The result is trimmed.
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(email))
        {
            return email.Trim();
        }

        // Reached only when both name and email are blank. The wording tells an inline customer
        // apart from an existing one.
        return isInline ? "New customer" : "Customer";
    }
}
