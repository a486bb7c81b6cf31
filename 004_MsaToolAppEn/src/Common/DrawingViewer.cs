/*
 * Opens a stored drawing or document according to its extension. The pages of a PDF are counted
 * first with PdfSeitenRenderer: if counting fails, the file goes straight to the default program,
 * and if the count is over the display limit, the user chooses between opening it externally,
 * showing only the first pages, or cancelling. PDFs and JPG/PNG files are then shown in
 * ZeichnungAnzeigeWindow, titled "Drawing" or "Document" depending on the entry point. A PDF whose
 * window fails, and every other extension, go to the default program through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using MsaTool.App.En.Views;

namespace MsaTool.App.En.Common
{
    /// <summary>Opens a stored drawing: a PDF up to 10 pages internally (more: asks whether to open it in the default program), JPG/PNG as an image, everything else (or if opening a PDF fails) in the default program.</summary>
    public static class DrawingViewer
    {
        public static void OeffneZeichnung(string dateipfad, string anzeigename = null)
        {
            Oeffne(dateipfad, anzeigename, "Drawing");
        }

        public static void OeffneDokument(string dateipfad, string anzeigename = null)
        {
            Oeffne(dateipfad, anzeigename, "Document");
        }

        private static void Oeffne(string dateipfad, string anzeigename, string titelPraefix)
        {
            // The extension is lower-cased so that ".PDF" or ".Png" are recognised like their
            // lower-case forms.
            var endung = Path.GetExtension(dateipfad).ToLowerInvariant();
            var istPdf = endung == ".pdf";

            if (istPdf)
            {
                int seiten;
                try
                {
                    seiten = PdfSeitenRenderer.ErmittleSeitenzahl(dateipfad);
                }
                catch (Exception)
                {
                    // A PDF whose pages cannot be counted is never shown internally.
                    ExternOeffnen(dateipfad);
                    return;
                }
                // The dialog text states MaxAnzeigeSeiten, the limit that UeberschreitetAnzeigegrenze
                // checks.
                if (PdfSeitenRenderer.UeberschreitetAnzeigegrenze(seiten))
                {
                    var antwort = MessageBox.Show(
                        $"This PDF has {seiten} pages. The toolbox displays at most {PdfSeitenRenderer.MaxAnzeigeSeiten} pages internally; the file itself is stored completely.\n\n" +
                        "Yes: open the complete file in the default program\n" +
                        $"No: show only the first {PdfSeitenRenderer.MaxAnzeigeSeiten} pages in the toolbox\n" +
                        "Cancel: do not open",
                        "Display limit",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Information);
                    if (antwort == MessageBoxResult.Yes)
                    {
                        ExternOeffnen(dateipfad);
                        return;
                    }
                    // Cancel, which is also the result of closing this dialog, opens nothing; only
                    // No continues to the internal window.
                    if (antwort != MessageBoxResult.No)
                    {
                        return;
                    }
                }
            }

            // Only a PDF's failure is caught and redirected to the default program; an exception
            // from an image window propagates to the caller.
            if (istPdf || Array.IndexOf(AlsBildAnzeigbareEndungen, endung) >= 0)
            {
                try
                {
                    var fenster = new ZeichnungAnzeigeWindow(dateipfad, anzeigename, titelPraefix);
                    fenster.Show();
                    return;
                }
                catch (Exception) when (istPdf)
                {
                    // for example an encrypted or damaged PDF: open externally instead of a dead end
                }
            }

            ExternOeffnen(dateipfad);
        }

        private static void ExternOeffnen(string dateipfad)
        {
            // UseShellExecute makes the shell open the file with its associated program instead of
            // starting the path as an executable.
            Process.Start(new ProcessStartInfo(dateipfad) { UseShellExecute = true });
        }

        private static readonly string[] AlsBildAnzeigbareEndungen = { ".jpg", ".jpeg", ".png" };
    }
}
