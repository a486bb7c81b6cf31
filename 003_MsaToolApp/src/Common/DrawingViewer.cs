using System.Diagnostics;
using System.IO;
using System.Windows;
using MsaTool.App.Views;

namespace MsaTool.App.Common;

/// <summary>Öffnet eine hinterlegte Zeichnung: PDF bis 10 Seiten intern (mehr: Rückfrage, ob im Standardprogramm geöffnet wird), JPG/PNG als Bild, alles andere (oder wenn das Öffnen einer PDF misslingt) im Standardprogramm.</summary>
public static class DrawingViewer
{
    public static void OeffneZeichnung(string dateipfad, string? anzeigename = null)
    {
        Oeffne(dateipfad, anzeigename, "Zeichnung");
    }

    public static void OeffneDokument(string dateipfad, string? anzeigename = null)
    {
        Oeffne(dateipfad, anzeigename, "Dokument");
    }

    /// <summary>
    /// Eine PDF wird immer intern angezeigt, außer das Zählen der Seiten misslingt, der Benutzer
    /// wählt die externe Anzeige oder das Fenster kann nicht aufgebaut werden.
    /// </summary>
    private static void Oeffne(string dateipfad, string? anzeigename, string titelPraefix)
    {
        var endung = Path.GetExtension(dateipfad).ToLowerInvariant();
        var istPdf = endung == ".pdf";

        if (istPdf)
        {
            int seiten;
            try
            {
                // Lässt sich die Seitenzahl nicht lesen, geht die Datei ohne Fehlermeldung an das
                // Standardprogramm.
                seiten = PdfSeitenRenderer.ErmittleSeitenzahl(dateipfad);
            }
            catch (Exception)
            {
                ExternOeffnen(dateipfad);
                return;
            }
            // Der Dialogtext nennt 10 Seiten; er muss zur Grenze passen, die
            // UeberschreitetAnzeigegrenze prüft.
            if (PdfSeitenRenderer.UeberschreitetAnzeigegrenze(seiten))
            {
                var antwort = MessageBox.Show(
                    $"Diese PDF hat {seiten} Seiten. Die Toolbox zeigt intern höchstens {PdfSeitenRenderer.MaxAnzeigeSeiten} Seiten an; die Datei selbst ist vollständig hinterlegt.\n\n" +
                    "Ja: vollständige Datei im Standardprogramm öffnen\n" +
                    $"Nein: nur die ersten {PdfSeitenRenderer.MaxAnzeigeSeiten} Seiten in der Toolbox anzeigen\n" +
                    "Abbrechen: nicht öffnen",
                    "Anzeigegrenze",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Information);
                if (antwort == MessageBoxResult.Yes)
                {
                    ExternOeffnen(dateipfad);
                    return;
                }
                // Abbrechen (auch Schließen des Dialogs) öffnet nichts; nur Nein führt zur
                // internen Anzeige.
                if (antwort != MessageBoxResult.No)
                {
                    return;
                }
            }
        }

        // Jede PDF, die bis hierher kommt, wird intern angezeigt.
        if (istPdf || Array.IndexOf(AlsBildAnzeigbareEndungen, endung) >= 0)
        {
            // Nur Fehler bei PDFs werden abgefangen und extern geöffnet; Fehler bei Bildern
            // werden weitergereicht.
            try
            {
                var fenster = new ZeichnungAnzeigeWindow(dateipfad, anzeigename, titelPraefix);
                fenster.Show();
                return;
            }
            catch (Exception) when (istPdf)
            {
                // z. B. verschlüsselte oder beschädigte PDF: extern öffnen statt Sackgasse
            }
        }

        ExternOeffnen(dateipfad);
    }

    private static void ExternOeffnen(string dateipfad)
    {
        // Shell-Ausführung, damit die Datei im zugeordneten Standardprogramm geöffnet und nicht
        // als Prozess gestartet wird.
        Process.Start(new ProcessStartInfo(dateipfad) { UseShellExecute = true });
    }

    private static readonly string[] AlsBildAnzeigbareEndungen = { ".jpg", ".jpeg", ".png" };
}
