using System.Windows;
using Microsoft.Win32;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.En.ViewModels;

public sealed partial class SeriesViewModel
{
    private void ZeichnungAuswaehlen()
    {
        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            MessageBox.Show("Please enter a part number first before attaching a drawing.", "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Drawing",
            Filter = "Drawing (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The file is copied into the series folder first; the setup stores the copy's path.
            ZeichnungDateipfad = _repository.SaveDrawing(Teilenummer, dialog.FileName);
            ZeichnungOriginalname = Path.GetFileName(dialog.FileName);

            // Persist the new drawing reference - revision check as with the setup save.
            var revision = _repository.SaveSetup(BuildSetup(), ErwarteteRevision);
            MerkeGespeichertenStand(revision);

            // Older drawing files are removed only after the setup that points to the new drawing
            // has been saved.
            _repository.RemoveSupersededDrawings(Teilenummer, ZeichnungDateipfad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            ZeigeSpeicherfehler("Drawing could not be attached", ex);
        }
    }
}
