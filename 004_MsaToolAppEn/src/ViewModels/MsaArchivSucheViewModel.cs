/*
 * Searches MSA archive files in a configured folder as the user types. Each change to Suchtext
 * calls AktualisiereTreffer, which asks the repository for matches and rebuilds Treffer. Every
 * entry carries its own command that opens the file through the shell. A missing folder leaves the
 * repository null, and the status text tells the user where to configure it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using MsaTool.App.En.Common;
using MsaTool.Core.Administration;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// Search model for searching simple MSA archive files (.msa) in the
/// configured archive folder.
/// </summary>
public sealed class MsaArchivSucheViewModel : ObservableObject
{
    private readonly MsaArchivRepository? _repository;
    private readonly string? _archivOrdner;
    private string _suchtext = "";

    public ObservableCollection<MsaArchivTrefferEintrag> Treffer { get; } = new();

    public string Suchtext
    {
        get => _suchtext;
        set
        {
            if (SetField(ref _suchtext, value))
            {
                AktualisiereTreffer();
            }
        }
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public bool IstKonfiguriert => _repository is not null;

    public MsaArchivSucheViewModel(string? archivOrdner)
    {
        _archivOrdner = archivOrdner;
        // A null or blank folder yields no repository, so IstKonfiguriert is false. The
        // constructor runs one search so the status text is filled immediately.
        _repository = string.IsNullOrWhiteSpace(archivOrdner) ? null : MsaArchivRepository.ForDirectory(archivOrdner);
        AktualisiereTreffer();
    }

    private void AktualisiereTreffer()
    {
        // Cleared first, so old hits never remain when the folder is unconfigured or unreachable.
        Treffer.Clear();

        if (_repository is null)
        {
            StatusText = "No MSA archive folder configured. Please set a folder in the Administrator menu under '1. Storage/Backup Paths'.";
            return;
        }

        if (!_repository.IstErreichbar)
        {
            StatusText = "Archive folder currently not reachable: " + _archivOrdner;
            return;
        }

        var treffer = _repository.Suche(Suchtext);
        foreach (var t in treffer)
        {
            // Copied into a loop-local variable so each lambda opens its own file.
            var dateipfad = t.Dateipfad;
            Treffer.Add(new MsaArchivTrefferEintrag
            {
                Dateiname = t.Dateiname,
                Dateipfad = dateipfad,
                GeaendertAm = t.GeaendertAm,
                OeffnenCommand = new RelayCommand(() => Oeffnen(dateipfad))
            });
        }

        // Examples: zero hits give "No matches.", one gives "1 match.", and seven give "7
        // matches.".
        StatusText = treffer.Count switch
        {
            0 => "No matches.",
            1 => "1 match.",
            _ => $"{treffer.Count} matches."
        };
    }

    private static void Oeffnen(string dateipfad)
    {
        try
        {
            // Shell execute opens the file with its associated program. Any failure is shown in a
            // dialog rather than rethrown.
            Process.Start(new ProcessStartInfo(dateipfad) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"The file could not be opened:\n{dateipfad}\n\n({ex.Message})",
                "Open Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

/// <summary>A single archive search hit with its file name, path, modification
/// time and a command that opens the file.</summary>
public sealed class MsaArchivTrefferEintrag
{
    public required string Dateiname { get; init; }

    public required string Dateipfad { get; init; }

    public required DateTime GeaendertAm { get; init; }

    /// <summary>
    /// 24-hour display format, for example "2024-03-05 14:07".
    /// </summary>
    public string GeaendertAmText => GeaendertAm.ToString("yyyy-MM-dd HH:mm");

    public required RelayCommand OeffnenCommand { get; init; }
}
