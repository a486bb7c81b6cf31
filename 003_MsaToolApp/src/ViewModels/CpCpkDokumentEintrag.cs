/*
 * Observable list entry for a stored document. Bezeichnung is editable and raises change
 * notification through SetField, while the path is fixed. The open and remove commands pass the
 * entry itself to callbacks supplied by the owning view model.
 */
using System.IO;
using MsaTool.App.Common;

namespace MsaTool.App.ViewModels;

public sealed class CpCpkDokumentEintrag : ObservableObject
{
    private string _bezeichnung;

    public CpCpkDokumentEintrag(string bezeichnung, string dateipfad, Action<CpCpkDokumentEintrag> oeffnen, Action<CpCpkDokumentEintrag> entfernen, string? originalname = null)
    {
        _bezeichnung = bezeichnung;
        Dateipfad = dateipfad;
        Originalname = originalname;
        OeffnenCommand = new RelayCommand(() => oeffnen(this));
        EntfernenCommand = new RelayCommand(() => entfernen(this));
    }

    public string Bezeichnung
    {
        get => _bezeichnung;
        set => SetField(ref _bezeichnung, value);
    }

    public string Dateipfad { get; }

    public string? Originalname { get; }

    /// <summary>
    /// Prefers the given Originalname; otherwise uses only the file-name part of Dateipfad.
    /// </summary>
    public string Dateiname => Originalname ?? Path.GetFileName(Dateipfad);

    public RelayCommand OeffnenCommand { get; }

    public RelayCommand EntfernenCommand { get; }
}
