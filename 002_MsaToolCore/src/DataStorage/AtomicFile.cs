namespace MsaTool.Core.DataStorage;

/// <summary>
/// Dateizugriffe des Datenspeichers: Lesen toleriert gleichzeitige Schreiber, Schreiben geht ueber
/// eine Temp-Datei neben dem Ziel und wird per Umbenennen atomar ersetzt.
/// </summary>
public static class AtomicFile
{
    private const int MaxUniqueAttempts = 1000;

    /// <summary>
    /// FileShare.ReadWrite|Delete: another writer may replace or delete the file while it is read.
    /// </summary>
    public static string ReadAllTextShared(string path)
    {
        using var stream = OpenShared(path);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static string[] ReadAllLinesShared(string path)
    {
        using var stream = OpenShared(path);
        using var reader = new StreamReader(stream);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line)
        {
            lines.Add(line);
        }

        return lines.ToArray();
    }

    /// <summary>
    /// Writes a temp file beside the target, then moves it over the target. An interrupted write
    /// leaves the previous file intact.
    /// </summary>
    public static void WriteAllText(string path, string text)
    {
        var temp = TempPathFor(path);
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>Loescht die Datei; Fehler werden ignoriert.</summary>
    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Kopiert ueber eine Temp-Datei und ersetzt ein vorhandenes Ziel.</summary>
    public static void CopyFile(string sourcePath, string targetPath)
    {
        var temp = TempPathFor(targetPath);
        try
        {
            File.Copy(sourcePath, temp, overwrite: true);
            File.Move(temp, targetPath, overwrite: true);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>
    /// Kopiert unter einem freien Namen {baseName}{ext}, {baseName}_2{ext}, ... und liefert den
    /// neuen Pfad. Ein vorhandenes Dokument wird nie ueberschrieben.
    /// </summary>
    public static string CopyUnique(string sourcePath, string directory, string baseName, string extension)
    {
        var temp = TempPathFor(Path.Combine(directory, baseName + extension));
        try
        {
            File.Copy(sourcePath, temp, overwrite: true);
            for (var n = 1; n <= MaxUniqueAttempts; n++)
            {
                var target = Path.Combine(directory, (n == 1 ? baseName : baseName + "_" + n) + extension);
                if (File.Exists(target))
                {
                    continue;
                }

                try
                {
                    // Without overwrite the move fails if another writer took the name meanwhile.
                    File.Move(temp, target, overwrite: false);
                    return target;
                }
                catch (IOException) when (File.Exists(target))
                {
                }
            }

            throw new DataStorageException("Kein freier Dateiname fuer das Dokument gefunden.");
        }
        finally
        {
            TryDelete(temp);
        }
    }

    private static FileStream OpenShared(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    private static string TempPathFor(string path)
        => path + "." + Guid.NewGuid().ToString("N") + ".tmp";
}
