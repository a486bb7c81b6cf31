using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MsaTool.App.En.Common;
using MsaTool.App.En.ViewModels;
using MsaTool.App.Shared.Validation;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.En.Views;

/// <summary>
/// Corrects a measurement value in a series, without changing the time (a misread decimal
/// point would otherwise break the 10-measurement packages): the measurements are listed
/// against the Teilenummer, the chosen value is replaced, and the change is written to the
/// correction log.
/// An incorrect reading in a 10-measurement package can freeze a faulty package before
/// Cp/Cpk evaluates. The value is therefore corrected before calculation and remains
/// visible in the correction log.
/// </summary>
public partial class SeriesMesswertKorrekturWindow : Window
{
    private readonly SeriesRepository _repository;
    private readonly string _teilenummer;
    private readonly bool _mehrfachwerkzeug;
    /// <summary>
    /// The caller's last known revision; it only moves forward while this window's corrections stay
    /// in step with it.
    /// </summary>
    private long _aufruferRevision;
    /// <summary>
    /// Revision read with the listed rows and handed to CorrectMeasurement as the expected
    /// revision.
    /// </summary>
    private long _kandidatenRevision;

    /// <summary>Whether the value was actually corrected - then the caller reloads its list.</summary>
    public bool WurdeGeaendert { get; private set; }

    /// <summary>Common revision after the previous caller's correction - otherwise
    /// <see langword="null"/>.</summary>
    public long? RevisionFuerAufrufer { get; private set; }

    public SeriesMesswertKorrekturWindow(SeriesRepository repository, string teilenummer,
        bool mehrfachwerkzeug, long aufruferRevision = 0)
    {
        InitializeComponent();
        _repository = repository;
        _teilenummer = teilenummer;
        _mehrfachwerkzeug = mehrfachwerkzeug;
        _aufruferRevision = aufruferRevision;

        LadeKandidaten();
    }

    private void LadeKandidaten()
    {
        // Read before the rows, so the stored revision is never newer than the list it is paired
        // with.
        _kandidatenRevision = _repository.GetRevision(_teilenummer);
        // Newest readings first, so that the most common case - correcting a value just
        // taken - is visible right away (there can be hundreds of entries).
        var kandidaten = _repository.LoadMeasurements(_teilenummer)
            .Select(m => new SeriesMesswertKandidat
            {
                RowIndex = m.RowIndex,
                ZeitpunktText = m.Zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss"),
                Kavitaet = m.Kavitaet,
                MehrfachwerkzeugAnzeigen = _mehrfachwerkzeug,
                Wert = m.Wert
            })
            .Reverse()
            .ToList();
        KandidatenGrid.ItemsSource = kandidaten;
        NeuerWertBox.Clear();
    }

    private void KorrigierenButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "";
        // Red is preset for every validation message below; only the success path switches to
        // green.
        StatusText.Foreground = Brushes.Firebrick;

        if (KandidatenGrid.SelectedItem is not SeriesMesswertKandidat kandidat)
        {
            StatusText.Text = "Please select a measurement value in the list first.";
            return;
        }

        if (!MeasurementValueParser.TryParse(NeuerWertBox.Text, out var neuerWert))
        {
            StatusText.Text = "Invalid numeric value - please use a point or comma as the decimal separator.";
            return;
        }

        // Fixed culture and four decimals keep the confirmation independent of the system
        // settings, e.g. an entry of 12,5 is shown as 12.5000.
        var neuerWertText = neuerWert.ToString("0.0000", CultureInfo.GetCultureInfo("en-US"));
        if (EnglishYesNoDialog.Show(
            $"Change measurement value from {kandidat.WertText} to {neuerWertText}?\n\n" +
            $"The previous value remains traceable in the correction log on the History tab.",
            "Correct Measurement Value", MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            return;

        try
        {
            // The revision this correction is checked against, kept locally for the comparison
            // below.
            var kandidatenRevision = _kandidatenRevision;
            var neueRevision = _repository.CorrectMeasurement(
                _teilenummer, kandidat.RowIndex, neuerWert, kandidatenRevision);
            // Set before reloading, so the caller still learns of the saved change if the reload
            // below throws.
            WurdeGeaendert = true;
            // The caller's revision is only advanced when the caller was current and this
            // correction was the sole change, e.g. caller 5, list 5, new 6; otherwise null signals
            // the caller to reload.
            if (kandidatenRevision == _aufruferRevision && neueRevision == kandidatenRevision + 1)
            {
                _aufruferRevision = neueRevision;
                RevisionFuerAufrufer = neueRevision;
            }
            else
            {
                RevisionFuerAufrufer = null;
            }
            // Reloading also refreshes _kandidatenRevision, so a second correction in this window
            // is checked against the new revision.
            LadeKandidaten();
            StatusText.Foreground = Brushes.SeaGreen;
            StatusText.Text = "Value has been corrected.";
        }
        catch (DataConflictException conflict)
        {
            // Another user (or an older program window) changed the series in the meantime:
            // show this value fresh again, rather than overwriting (compare-and-swap revision).
            MessageBox.Show("Correction NOT saved:\n" + CoreMessages.Describe(conflict),
                "Data Not Current", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A reload failure is caught here so it shows in the status text instead of escaping
            // the conflict handler.
            try
            {
                LadeKandidaten();
                StatusText.Text = "The list was reloaded - please select the value again.";
            }
            catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
            {
                StatusText.Text = CoreMessages.Describe(ex);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or DataStorageException)
        {
            // IO/DataStorage: the log/measurement file write failed - without this, the
            // handler would crash the app.
            MessageBox.Show("Correction could not be saved:\n" + CoreMessages.Describe(ex),
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SchliessenButton_Click(object sender, RoutedEventArgs e)
        => Close();
}
