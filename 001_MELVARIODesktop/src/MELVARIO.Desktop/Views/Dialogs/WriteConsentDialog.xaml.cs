/*
 * Builds a consent dialog from a WriteConsentRequest: each request item becomes a checkable Row,
 * and an optional owner section adds one more checkbox. The proceed button is enabled only when
 * every row and the shown owner checkbox are checked, and Item_Changed recomputes this. Each
 * button sets Outcome before DialogResult, so callers read Outcome and Accepted once ShowDialog
 * returns.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MELVARIO.Desktop.Services.Ui;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Generic write-consent dialog. Bound to a <see cref="WriteConsentRequest"/>; proceed
/// is enabled only once every item and the owner checkbox are explicitly accepted.
/// </summary>
public partial class WriteConsentDialog : Window
{
    /// <summary>Caller checks this after ShowDialog.</summary>
    public WriteConsentOutcome Outcome { get; private set; } = WriteConsentOutcome.Cancelled;

    /// <summary>Every item the user had accepted when the dialog closed.</summary>
    public IReadOnlyList<(string Type, string Body)> Accepted => _rows
        .Where(r => r.Accepted)
        .Select(r => (r.Type, r.Body))
        .ToList();

    private readonly List<Row> _rows;
    private readonly WriteConsentOwner? _owner;

    public WriteConsentDialog(WriteConsentRequest request)
    {
        InitializeComponent();
        MaxHeight = WindowSizing.DialogMaxHeight(SystemParameters.WorkArea.Height);
        ProceedButton.Content = request.ProceedLabel;

        _owner = request.Owner;
        // A row starts accepted when its type is in AlreadyAccepted, so earlier consents need not
        // be given again.
        _rows = [.. request.Items.Select(i => new Row
        {
            Type = i.Type,
            Title = i.Title,
            Body = i.Body,
            Info = i.Info,
            Accepted = request.AlreadyAccepted.Contains(i.Type),
        })];
        ItemsList.ItemsSource = _rows;

        if (_owner is not null)
        {
            OwnerBorder.Visibility = Visibility.Visible;
            OwnerPrompt.Text = _owner.Prompt;
            OwnerName.Text = string.IsNullOrWhiteSpace(_owner.Name) ? "(no name on file)" : _owner.Name;
            OwnerEmail.Text = _owner.Email;
            OwnerNote.Text = _owner.Note ?? string.Empty;
            OwnerNote.Visibility = _owner.Note is null ? Visibility.Collapsed : Visibility.Visible;
            ChangeOwnerButton.Visibility = _owner.AllowChange ? Visibility.Visible : Visibility.Collapsed;
            // The edit button needs both AllowChange and an inline customer; the change button
            // needs only AllowChange.
            EditOwnerButton.Visibility = _owner.AllowChange && _owner.IsInlineCustomer
                ? Visibility.Visible
                : Visibility.Collapsed;
            // A caller-supplied ConfirmText replaces both default wordings.
            OwnerCheckbox.Content = _owner.ConfirmText
                ?? (_owner.AllowChange
                    ? "I confirm this ECU is to be assigned to the account above"
                    : "I confirm I am writing to this account's ECU");
        }

        // Run once here so pre-accepted rows are counted before the user touches anything.
        UpdateProceedState();
    }

    private void Item_Changed(object sender, RoutedEventArgs e) => UpdateProceedState();

    private void UpdateProceedState()
    {
        // The owner counts as one extra item. With 3 rows and an owner, total is 4; 3 checked rows
        // and an unchecked owner give "3 of 4 accepted" and a disabled button. With no rows and no
        // owner, total and accepted are both 0 and proceed is enabled at once.
        var total = _rows.Count + (_owner is not null ? 1 : 0);
        var accepted = _rows.Count(r => r.Accepted) + (_owner is not null && OwnerCheckbox.IsChecked == true ? 1 : 0);

        ProceedButton.IsEnabled = accepted == total;
        ProgressText.Text = accepted == total ? string.Empty : $"{accepted} of {total} accepted";
    }

    private void ProceedButton_Click(object sender, RoutedEventArgs e)
    {
        // Outcome is set first because assigning DialogResult closes a modal window.
        Outcome = WriteConsentOutcome.Confirmed;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Outcome = WriteConsentOutcome.Cancelled;
        DialogResult = false;
    }

    private void ChangeOwnerButton_Click(object sender, RoutedEventArgs e)
    {
        // ChangeOwner and EditOwner also return true, so callers must branch on Outcome, not
        // DialogResult.
        Outcome = WriteConsentOutcome.ChangeOwner;
        DialogResult = true;
    }

    private void EditOwnerButton_Click(object sender, RoutedEventArgs e)
    {
        Outcome = WriteConsentOutcome.EditOwner;
        DialogResult = true;
    }

    /// <summary>One row of the bound item list.</summary>
    internal sealed class Row : INotifyPropertyChanged
    {
        public required string Type { get; init; }
        public required string Title { get; init; }
        public required string Body { get; init; }
        public required bool Info { get; init; }

        private bool _accepted;
        public bool Accepted
        {
            get => _accepted;
            set
            {
                // Unchanged values raise no PropertyChanged, so bindings are not refreshed
                // needlessly.
                if (_accepted == value) return;
                _accepted = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Accepted)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
