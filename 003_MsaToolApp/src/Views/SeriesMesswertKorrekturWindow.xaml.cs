using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MsaTool.App.Shared.Validation;
using MsaTool.App.ViewModels;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.Views;

public partial class SeriesMesswertKorrekturWindow : Window
{
    private readonly SeriesRepository _repository;
    private readonly string _teilenummer;
    private readonly bool _mehrfachwerkzeug;
    // Messwertestand beim Oeffnen dieses Fensters (wird per Speichern fortgeschrieben, weil
    // das Fenster fuer mehrere, nacheinander moegliche Korrekturen offen bleibt).
    private long _aufruferRevision;

    /// <summary>Messwertestand in der letzten geladenen Kandidatenliste - maßgeblich für die Anzeige.</summary>
    private long _kandidatenRevision;

    public bool WurdeGeaendert { get; private set; }

    /// <summary>Nur gesetzt, wenn die Anzeige des Aufrufers den jeweils letzten bekannten Stand traf.</summary>
    public long? RevisionFuerAufrufer { get; private set; }

    public SeriesMesswertKorrekturWindow(
        SeriesRepository repository,
        string teilenummer,
        bool mehrfachwerkzeug,
        long aufruferRevision = 0)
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
        // The revision is read before the rows. If a write lands in between, the list is newer
        // than the revision, so the next correction conflicts instead of overwriting rows nobody
        // saw.
        _kandidatenRevision = _repository.GetRevision(_teilenummer);
        // Neueste Messwerte zuerst - die wahrscheinlichsten Kandidaten stehen damit oben.
        List<SeriesMesswertKandidat> kandidaten = _repository.LoadMeasurements(_teilenummer)
            .Select(m => new SeriesMesswertKandidat
            {
                RowIndex = m.RowIndex,
                ZeitpunktText = m.Zeitpunkt.ToString("dd.MM.yyyy HH:mm:ss"),
                Kavitaet = m.Kavitaet,
                MehrfachwerkzeugAnzeigen = _mehrfachwerkzeug,
                Wert = m.Wert,
            })
            .Reverse()
            .ToList();
        // Grid position is not the storage row. Corrections use each candidate's RowIndex, so the
        // reversed order cannot hit the wrong row.
        KandidatenGrid.ItemsSource = kandidaten;
        // Eingabefeld nach jedem Neuladen leeren.
        NeuerWertBox.Clear();
    }

    private void KorrigierenButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "";
        // Red is set up front. Only the success path switches to green, so every early return
        // shows its message in red.
        StatusText.Foreground = Brushes.Firebrick;
        if (KandidatenGrid.SelectedItem is not SeriesMesswertKandidat ausgewaehlt)
        {
            StatusText.Text = "Bitte zuerst einen Messwert in der Liste auswählen.";
            return;
        }
        if (!MeasurementValueParser.TryParse(NeuerWertBox.Text, out double neuerWert))
        {
            StatusText.Text = "Ungültiger Zahlenwert - bitte Punkt oder Komma als Dezimaltrennzeichen verwenden.";
            return;
        }
        // This text is only for the confirmation. It always uses comma and four places, e.g. 12.5
        // becomes "12,5000", while the unrounded parsed value is what gets saved.
        string neuerWertText = neuerWert.ToString("0.0000",
            System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        MessageBoxResult frage = MessageBox.Show(
            $"Messwert von {ausgewaehlt.WertText} auf {neuerWertText} ändern?\n\n" +
            "Der bisherige Wert bleibt im Korrekturprotokoll auf dem Historie-Tab nachvollziehbar erhalten.",
            "Messwert korrigieren", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (frage != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Der Messwertestand muss beim Ausführen unverändert sein - genau dafür wurde
            // der Kandidat eingelesen (siehe LadeKandidaten). Kommt jemand anderes zuvor,
            // meldet CorrectMeasurement einen Konflikt.
            long kandidatenRevision = _kandidatenRevision;
            long neueRevision = _repository.CorrectMeasurement(
                _teilenummer, ausgewaehlt.RowIndex, neuerWert, kandidatenRevision);
            // This is set before reloading, so the caller still learns of the change if the reload
            // below throws.
            WurdeGeaendert = true;
            // Nur wenn die Anzeige des Aufrufers dem eingelesenen Stand entsprach und keine
            // andere Änderung dazwischen lag, wird die neue Revision weitergegeben; sonst muss
            // der Aufrufer sichtbar neu laden.
            if (kandidatenRevision == _aufruferRevision && neueRevision == kandidatenRevision + 1)
            {
                // Advancing the caller's revision lets a second correction in the same open window
                // pass its revision on as well.
                _aufruferRevision = neueRevision;
                RevisionFuerAufrufer = neueRevision;
            }
            else
            {
                // A value from an earlier correction is cleared too, because the caller's display
                // is now behind.
                RevisionFuerAufrufer = null;
            }
            // Neu laden, damit die Liste den korrigierten Stand zeigt.
            LadeKandidaten();
            StatusText.Foreground = Brushes.SeaGreen;
            StatusText.Text = "Wert wurde korrigiert.";
        }
        catch (DataConflictException ex)
        {
            MessageBox.Show("Korrektur NICHT gespeichert:\n" + ex.Message,
                "Stand nicht aktuell", MessageBoxButton.OK, MessageBoxImage.Warning);
            try
            {
                // Reload failures are caught here on their own, since the catch below never sees
                // exceptions thrown inside this handler.
                LadeKandidaten();
                StatusText.Text = "Die Liste wurde neu geladen - bitte den Wert erneut auswählen.";
            }
            catch (Exception ladeEx) when (ladeEx is DataStorageException or IOException or UnauthorizedAccessException)
            {
                StatusText.Text = ladeEx.Message;
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            // WurdeGeaendert stays false here unless an earlier correction in this window already
            // succeeded.
            MessageBox.Show("Korrektur konnte nicht gespeichert werden:\n" + ex.Message,
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SchliessenButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
