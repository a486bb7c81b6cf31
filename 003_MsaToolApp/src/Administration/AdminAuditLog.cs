/*
 * Appends one semicolon-separated line per administration change to a CSV file, and writes the
 * header first when the file does not exist yet. The target path is fixed at construction, either
 * under the product's folder in the common data root or as an explicit file path. Each Append call
 * creates any missing directory, then writes the header (when needed) and the row in a single
 * append.
 */
using System.Globalization;
using System.IO;
using System.Text;
using MsaTool.Core.Administration;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.Administration;

/// <summary>
/// Hängt Administrationsänderungen als Zeile an eine CSV-Datei (Änderungsprotokoll) an.
/// Bei <see cref="ForProduct"/> liegt die Datei im gemeinsamen Datenverzeichnis des Produkts.
/// </summary>
public sealed class AdminAuditLog
{
    private const string FileName = "admin_aenderungsprotokoll.csv";
    /// <summary>
    /// Six columns, in the same order as the six fields joined in Append.
    /// </summary>
    private const string Header = "Zeitpunkt;WindowsBenutzer;Bereich;Feld;AlterWert;NeuerWert";

    private readonly string _filePath;

    private AdminAuditLog(string filePath)
    {
        _filePath = filePath;
    }

    public static AdminAuditLog ForProduct(string productFolderName) =>
        new(Path.Combine(DataPaths.CommonRoot(), productFolderName, FileName));

    public static AdminAuditLog ForFile(string filePath) => new(filePath);

    public void Append(AdminAuditLogEntry entry)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The header depends only on whether the file exists, so an existing but empty file gets
        // no header line.
        var istNeueDatei = !File.Exists(_filePath);
        var sb = new StringBuilder();
        if (istNeueDatei)
        {
            sb.AppendLine(Header);
        }

        // The timestamp is written in invariant format without an offset, and null old or new
        // values become empty fields.
        sb.AppendLine(string.Join(';',
            entry.ZeitpunktUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            EscapeCsv(entry.WindowsBenutzer),
            EscapeCsv(entry.Bereich),
            EscapeCsv(entry.Feld),
            EscapeCsv(entry.AlterWert ?? ""),
            EscapeCsv(entry.NeuerWert ?? "")));

        File.AppendAllText(_filePath, sb.ToString());
    }

    // Trennzeichen und Zeilenumbrüche dürfen nicht in Feldwerte gelangen; es wird ohne
    // Anführungszeichen geschrieben.
    private static string EscapeCsv(string value) =>
        value.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');
}
