using MsaTool.App.En.Common;

namespace MsaTool.App.En.ViewModels;

// ------------------------------------------------------------------
// Purpose: ViewModel of one document of the series process capability:
//          a label, the file path, an "open" command and a "remove"
//          command. The behaviour is handed in as delegates so that
//          this ViewModel has no dependency on the page.
// ------------------------------------------------------------------
public sealed class SeriesDokumentEintrag : ObservableObject
{
    private string _bezeichnung;

    /// <summary>Freely editable document number / label.</summary>
    public string Bezeichnung
    {
        get => _bezeichnung;
        set => SetField(ref _bezeichnung, value);
    }

    /// <summary>Path of the document's file.</summary>
    public string Dateipfad { get; }

    /// <summary>Original file name (for the display).</summary>
    public string? Originalname { get; }

    /// <summary>Display text of the file name.</summary>
    public string Dateiname => Originalname ?? System.IO.Path.GetFileName(Dateipfad);

    /// <summary>Opens the document via the handed-in delegate.</summary>
    public RelayCommand OeffnenCommand { get; }

    /// <summary>Removes the entry via the handed-in delegate.</summary>
    public RelayCommand EntfernenCommand { get; }

    public SeriesDokumentEintrag(string bezeichnung, string dateipfad,
        Action<SeriesDokumentEintrag> oeffnen, Action<SeriesDokumentEintrag> entfernen,
        string? originalname = null)
    {
        // With no original name given, the display falls back to the file name part of the path.
        _bezeichnung = bezeichnung;
        Dateipfad = dateipfad;
        Originalname = originalname;
        // The commands pass this entry to the delegates, so a single page handler can serve every
        // entry of the list.
        OeffnenCommand = new RelayCommand(() => oeffnen(this));
        EntfernenCommand = new RelayCommand(() => entfernen(this));
    }
}
