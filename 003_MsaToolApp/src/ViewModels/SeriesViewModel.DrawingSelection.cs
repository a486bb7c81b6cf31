using Microsoft.Win32;
using MsaTool.Core.DataStorage;
using System.IO;
using System.Windows;

namespace MsaTool.App.ViewModels
{
    public sealed partial class SeriesViewModel
    {
        private void ZeichnungAuswaehlen()
        {
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Bitte zuerst eine Teilenummer eintragen, bevor eine Zeichnung hinterlegt wird.", "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Zeichnung auswählen",
                Filter = "Zeichnung (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Die Datei wird zuerst in die Bibliothek kopiert, damit das gespeicherte Setup
                // auf den hinterlegten Pfad verweist.
                ZeichnungDateipfad = _repository.SaveDrawing(Teilenummer!, dialog.FileName);
                ZeichnungOriginalname = Path.GetFileName(dialog.FileName);
                MerkeGespeichertenStand(_repository.SaveSetup(BuildSetup(), ErwarteteRevision));
                // Ältere Zeichnungen erst entfernen, nachdem das Setup mit der neuen gespeichert
                // ist; misslingt das Speichern, verweist das Setup noch auf die ältere Datei.
                _repository.RemoveSupersededDrawings(Teilenummer!, ZeichnungDateipfad);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
            {
                ZeigeSpeicherfehler("Zeichnung konnte nicht hinterlegt werden", ex);
            }
        }
    }
}
