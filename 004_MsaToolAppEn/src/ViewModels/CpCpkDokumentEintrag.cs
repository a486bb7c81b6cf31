/*
 * Represents one document attached to a Cp/Cpk evaluation. Opening and removing are delegated to
 * callbacks supplied by the owner, and each callback receives this entry so the owner knows which
 * document to act on. Only the description can be changed after construction, through SetField.
 */
using MsaTool.App.En.Common;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// Attachment on the Cp/Cpk evaluation.
/// </summary>
public sealed class CpCpkDokumentEintrag : ObservableObject
{
    public CpCpkDokumentEintrag(string bezeichnung, string dateipfad, Action<CpCpkDokumentEintrag> oeffnen, Action<CpCpkDokumentEintrag> entfernen, string? originalname = null)
    {
        _bezeichnung = bezeichnung;
        Dateipfad = dateipfad;
        Originalname = originalname;
        OeffnenCommand = new RelayCommand(() => oeffnen(this));
        EntfernenCommand = new RelayCommand(() => entfernen(this));
    }

    /// <summary>Optional description.</summary>
    private string? _bezeichnung;
    public string? Bezeichnung { get => _bezeichnung; set => SetField(ref _bezeichnung, value); }

    /// <summary>Path of the stored document file.</summary>
    public string Dateipfad { get; }

    /// <summary>Original file name.</summary>
    public string? Originalname { get; }
    /// <summary>
    /// Shows the stored original name when there is one, otherwise the file-name part of the stored
    /// path.
    /// </summary>
    public string Dateiname => Originalname ?? Path.GetFileName(Dateipfad);

    public RelayCommand OeffnenCommand { get; }
    public RelayCommand EntfernenCommand { get; }
}
