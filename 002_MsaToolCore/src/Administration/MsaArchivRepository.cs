/*
 * Searches a root folder and all its subfolders for PDF files by file name, and deletes single
 * files inside that folder. Suche returns an empty list when the folder is missing. Otherwise it
 * matches the trimmed text case-insensitively, where empty text matches every PDF, and sorts
 * newest first by last write time. Loeschen reports failure as false instead of throwing, whether
 * the path lies outside the root, the file is missing or an IO, access or argument error occurs.
 */
namespace MsaTool.Core.Administration;

public sealed class MsaArchivRepository
{
    private readonly string _wurzelordner;

    private MsaArchivRepository(string wurzelordner)
    {
        _wurzelordner = wurzelordner;
    }

    public static MsaArchivRepository ForDirectory(string wurzelordner)
    {
        return new MsaArchivRepository(wurzelordner);
    }

    public bool IstErreichbar => Directory.Exists(_wurzelordner);

    public IReadOnlyList<MsaArchivTreffer> Suche(string suchtext)
    {
        var treffer = new List<MsaArchivTreffer>();

        if (!IstErreichbar)
        {
            return treffer;
        }

        var suche = suchtext.Trim();

        try
        {
            // An IO or access error during the walk ends it early, and the files collected up to
            // then are still returned, sorted.
            foreach (var pfad in Directory.EnumerateFiles(_wurzelordner, "*.pdf", SearchOption.AllDirectories))
            {
                var dateiname = Path.GetFileName(pfad);

                if (string.IsNullOrEmpty(suche)
                    || dateiname.Contains(suche, StringComparison.OrdinalIgnoreCase))
                {
                    treffer.Add(new MsaArchivTreffer
                    {
                        Dateiname = dateiname,
                        Dateipfad = pfad,
                        GeaendertAm = File.GetLastWriteTime(pfad),
                    });
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return treffer.OrderByDescending(t => t.GeaendertAm).ToList();
    }

    public bool Loeschen(string dateipfad)
    {
        try
        {
            var wurzel = Path.GetFullPath(_wurzelordner).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var ziel = Path.GetFullPath(dateipfad);

            // The added separator keeps a sibling folder from passing the check. With root
            // C:\Archiv, the path C:\Archiv2\a.pdf fails, and the root path itself fails too.
            if (!ziel.StartsWith(wurzel + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!File.Exists(ziel))
            {
                return false;
            }

            File.Delete(ziel);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
