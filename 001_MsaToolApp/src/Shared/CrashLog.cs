using System.Globalization;
using System.IO;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.Shared;

/// <summary>
/// Ein einfaches, eigenständiges Absturz-Log (kein externes Framework, bewusst nicht Microsoft.Extensions.Logging).
/// Alle Unbehandelt-Ausnahme-Handler der Apps schreiben hier hinein, statt still zu sterben.
/// Protokolliert bewusst nur die technische Ausnahme-Information — keine Lizenzdateien, Schlüssel, Kundendaten oder Nutzdaten.
/// </summary>
public sealed class CrashLog
{
    private readonly string _filePath;

    private CrashLog(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>Legt das Fehler-Log für das Produkt unter <c>&lt;Datenwurzel&gt;\&lt;ProductFolderName&gt;\logs\errors.log</c> fest.</summary>
    public static CrashLog ForProduct(string productFolderName)
        => new(Path.Combine(DataPaths.CommonRoot(), productFolderName, "logs", "errors.log"));

    /// <summary>Testhaken: explizite Dateipfad statt ermittelter Produktpfad.</summary>
    public static CrashLog ForFile(string filePath)
        => new(filePath);

    /// <summary>Schreibt die Ausnahme in das Log (best-effort, darf selbst nicht abstürzen) und gibt die Fehlerkennung zurück, die dem Benutzer im Absturzdialog gezeigt wird.</summary>
    public string Record(Exception exception)
    {
        // The shape is yyyyMMdd-HHmmss plus 8 hex characters of a fresh GUID, so two crashes in
        // the same UTC second still get distinct IDs. It is built before the try, so an ID is
        // returned even when writing fails.
        var errorId = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}";
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The time is read again here, so this timestamp may differ slightly from the one
            // inside errorId.
            var entry =
                $"[{DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)}] Fehlerkennung {errorId}{Environment.NewLine}" +
                $"{exception}{Environment.NewLine}{Environment.NewLine}";
            // Each entry is appended. This class never truncates or rotates the file.
            File.AppendAllText(_filePath, entry);
        }
        catch
        {
            // Absturz-Log darf selbst nicht abstürzen.
        }

        return errorId;
    }
}
