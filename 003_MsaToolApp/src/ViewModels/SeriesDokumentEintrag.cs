using System.IO;
using MsaTool.App.Common;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Ein Dokument in einer Serienmessung: haelt den Ablagepfad
/// (<see cref="Dateipfad"/>) und optional den Original-Dateinamen
/// (<see cref="Originalname"/>, fuer die Anzeige).
/// </summary>
public sealed class SeriesDokumentEintrag : ObservableObject
{
    private string _bezeichnung;

    public string Bezeichnung
    {
        get => _bezeichnung;
        set => SetField(ref _bezeichnung, value);
    }

    /// <summary>
    /// The path is fixed for the entry's lifetime; only Bezeichnung can change and notify.
    /// </summary>
    public string Dateipfad { get; }

    /// <summary>Anzuzeigender Original-Dateiname, falls bekannt.</summary>
    public string? Originalname { get; }

    /// <summary>
    /// Der angezeigte Dateiname: bevorzugt das Original; ohne bekanntes Original
    /// die letzte Dateinamenskomponente von <see cref="Dateipfad"/>.
    /// </summary>
    public string Dateiname => Originalname ?? Path.GetFileName(Dateipfad);

    public RelayCommand OeffnenCommand { get; }

    public RelayCommand EntfernenCommand { get; }

    public SeriesDokumentEintrag(
        string bezeichnung,
        string dateipfad,
        Action<SeriesDokumentEintrag> oeffnen,
        Action<SeriesDokumentEintrag> entfernen,
        string? originalname = null)
    {
        _bezeichnung = bezeichnung;
        Dateipfad = dateipfad;
        Originalname = originalname;
        // Each command passes the entry itself, so the owner decides what opening and removing do;
        // the entry holds no reference to its list.
        OeffnenCommand = new RelayCommand(() => oeffnen(this));
        EntfernenCommand = new RelayCommand(() => entfernen(this));
    }
}
