/*
 * Fills a review form from a DesktopInfringementDraft, checks the edited entries on save, writes
 * them back into that same draft and sends it through SyneRenApiClient. The constructor copies
 * each draft field into a control, and SaveButton_Click reads the controls back in the same
 * pattern. The draft is changed only after every check passes. Because the draft is changed before
 * the service call, a failed save still leaves the edited values in it. StatusText is shared by
 * the save handler and TryReadMinutes for all messages.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using SyneRen.DownloadAssistant.Models;
using SyneRen.DownloadAssistant.Services;

namespace SyneRen.DownloadAssistant;

public partial class ConfirmInfringementWindow : Window
{
    private readonly SyneRenApiClient _api;

    private readonly DesktopInfringementDraft _draft;

    /// <summary>
    /// Raised only after ConfirmInfringementAsync returns without throwing, just before the window
    /// closes; cancelling never raises it.
    /// </summary>
    public event EventHandler? Saved;

    public ConfirmInfringementWindow(SyneRenApiClient api, DesktopInfringementDraft draft)
    {
        _api = api;
        _draft = draft;

        InitializeComponent();

        SourceText.Text = string.IsNullOrWhiteSpace(draft.OriginalFileName)
            ? "Review the source record and amend any fields needed before confirming."
            : $"Source file: {draft.OriginalFileName}. Review the source record and amend any fields needed before confirming.";

        DriverTextBox.Text = draft.DriverName;
        // Shown as yyyy-MM-dd, but read back with DateTime.TryParse under the current culture, so
        // any format that culture accepts is also taken.
        InfringementDateTextBox.Text = draft.InfringementDate.ToString("yyyy-MM-dd");
        InfringementTypeTextBox.Text = draft.InfringementType;
        DescriptionTextBox.Text = draft.Description;
        // Shown read-only for comparison only; the saved VehicleId comes solely from
        // VehicleComboBox.
        DetectedVehicleTextBox.Text = string.IsNullOrWhiteSpace(draft.VehicleRegistration)
            ? "No vehicle registration found"
            : draft.VehicleRegistration;
        DrivingMinutesTextBox.Text = draft.DrivingTimeMinutes.ToString();
        DutyMinutesTextBox.Text = draft.DutyTimeMinutes.ToString();
        RestMinutesTextBox.Text = draft.RestTimeMinutes.ToString();
        OffenceMinutesTextBox.Text = draft.OffenceDurationMinutes.ToString();
        RootCauseTextBox.Text = draft.RootCause;
        ContributingFactorsTextBox.Text = draft.ContributingFactors;
        ActionTakenTextBox.Text = draft.ActionTaken;
        PreventiveMeasuresTextBox.Text = draft.PreventiveMeasures;
        TrainingRequiredCheckBox.IsChecked = draft.TrainingRequired;
        TrainingNotesTextBox.Text = draft.TrainingNotes;

        VehicleComboBox.ItemsSource = draft.VehicleOptions;
        // If VehicleId matches no option, FirstOrDefault yields null, the combo starts empty, and
        // saving without a choice stores a null VehicleId.
        VehicleComboBox.SelectedItem = draft.VehicleOptions.FirstOrDefault(item => item.VehicleId == draft.VehicleId);
        SelectSeverity(draft.Severity);
    }

    /// <summary>
    /// Matches case-insensitively against the item captions, so "high" selects High.
    /// </summary>
    private void SelectSeverity(string severity)
    {
        foreach (var item in SeverityComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), severity, StringComparison.OrdinalIgnoreCase))
            {
                SeverityComboBox.SelectedItem = item;
                return;
            }
        }

        // Unknown or empty severities fall back to index 1, the Medium item in the markup.
        SeverityComboBox.SelectedIndex = 1;
    }

    private async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!DateTime.TryParse(InfringementDateTextBox.Text, out var infringementDate))
            {
                StatusText.Text = "Enter a valid infringement date.";
                return;
            }

            if (string.IsNullOrWhiteSpace(InfringementTypeTextBox.Text) ||
                string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
            {
                StatusText.Text = "Infringement type and description are required.";
                return;
            }

            // The checks short-circuit, so only the first invalid box reports a message.
            if (!TryReadMinutes(DrivingMinutesTextBox, "driving", out var drivingMinutes) ||
                !TryReadMinutes(DutyMinutesTextBox, "duty", out var dutyMinutes) ||
                !TryReadMinutes(RestMinutesTextBox, "rest", out var restMinutes) ||
                !TryReadMinutes(OffenceMinutesTextBox, "offence", out var offenceMinutes))
            {
                return;
            }

            // Keeps only the date part of any time entered, and relabels it Utc without shifting
            // the clock value.
            _draft.InfringementDate = DateTime.SpecifyKind(infringementDate.Date, DateTimeKind.Utc);
            // Text is non-null here because the whitespace check above already rejected null.
            _draft.InfringementType = InfringementTypeTextBox.Text.Trim();
            // Falls back to Medium when nothing is selected.
            _draft.Severity = (SeverityComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Medium";
            _draft.Description = DescriptionTextBox.Text?.Trim() ?? string.Empty;
            _draft.VehicleId = (VehicleComboBox.SelectedItem as DesktopVehicleOption)?.VehicleId;
            _draft.DrivingTimeMinutes = drivingMinutes;
            _draft.DutyTimeMinutes = dutyMinutes;
            _draft.RestTimeMinutes = restMinutes;
            _draft.OffenceDurationMinutes = offenceMinutes;
            _draft.RootCause = RootCauseTextBox.Text?.Trim() ?? string.Empty;
            _draft.ContributingFactors = ContributingFactorsTextBox.Text?.Trim() ?? string.Empty;
            _draft.ActionTaken = ActionTakenTextBox.Text?.Trim() ?? string.Empty;
            _draft.PreventiveMeasures = PreventiveMeasuresTextBox.Text?.Trim() ?? string.Empty;
            _draft.TrainingRequired = TrainingRequiredCheckBox.IsChecked == true;
            _draft.TrainingNotes = TrainingNotesTextBox.Text?.Trim() ?? string.Empty;

            // Both buttons stay disabled while awaiting, to block a second submit or a close
            // mid-save. They are re-enabled only in the catch, because success closes the window.
            SaveButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            StatusText.Foreground = Brushes.SteelBlue;
            StatusText.Text = "Saving the reviewed infringement…";

            await _api.ConfirmInfringementAsync(_draft);

            Saved?.Invoke(this, EventArgs.Empty);
            Close();
        }
        catch (Exception exception)
        {
            StatusText.Foreground = Brushes.Firebrick;
            StatusText.Text = exception.Message;
            SaveButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }

    private bool TryReadMinutes(TextBox textBox, string label, out int value)
    {
        // Rejects blanks, decimals, values beyond int range and negatives; "90" passes, while
        // "1.5" and "-5" fail.
        if (int.TryParse(textBox.Text, out value) && value >= 0)
        {
            return true;
        }

        StatusText.Text = $"Enter a whole number of zero or more for {label} minutes.";
        return false;
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // Closes without touching the draft or raising Saved.
        Close();
    }
}
