/*
 * Appends one semicolon-separated line per administrative change to a CSV file, and writes the
 * header row first when the file does not exist yet. An instance is bound to one file path when it
 * is created, either under a product folder of the common data root or from an explicit path, and
 * that path never changes afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using MsaTool.Core.Administration;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.En.Administration;

public sealed class AdminAuditLog
{
    private const string FileName = "admin_change_log.csv";
    /// <summary>
    /// The column order here has to match the order of the values joined in Append, because no
    /// other code maps fields to columns.
    /// </summary>
    private const string Header = "Timestamp;WindowsUser;Area;Field;OldValue;NewValue";

    private readonly string _filePath;

    private AdminAuditLog(string filePath)
    {
        _filePath = filePath;
    }

    public static AdminAuditLog ForProduct(string productFolderName)
    {
        // The resulting path is CommonRoot/<productFolderName>/admin_change_log.csv.
        return new AdminAuditLog(Path.Combine(DataPaths.CommonRoot(), productFolderName, FileName));
    }

    public static AdminAuditLog ForFile(string filePath)
    {
        return new AdminAuditLog(filePath);
    }

    public void Append(AdminAuditLogEntry entry)
    {
        var directory = Path.GetDirectoryName(_filePath);
        // For a bare file name the directory part is empty, so no folder is created and the file
        // is resolved against the current directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Existence is checked before anything is written, so the header goes in only when the
        // file is created; the header and the first row are written by the same AppendAllText
        // call.
        var istNeu = !File.Exists(_filePath);
        var builder = new StringBuilder();
        if (istNeu)
        {
            builder.AppendLine(Header);
        }

        // The timestamp is formatted to the second with the invariant culture and no offset
        // marker, and a null old or new value becomes an empty field.
        builder.AppendLine(string.Join(';',
            entry.ZeitpunktUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            EscapeCsv(entry.WindowsBenutzer),
            EscapeCsv(entry.Bereich),
            EscapeCsv(entry.Feld),
            EscapeCsv(entry.AlterWert ?? ""),
            EscapeCsv(entry.NeuerWert ?? "")));

        File.AppendAllText(_filePath, builder.ToString());
    }

    /// <summary>
    /// For example "a;b\r\nc" becomes "a,b  c", which keeps each entry on one line with exactly six
    /// columns.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        // Kein Quoting: Semikolons und Zeilenumbrüche werden entschärft.
        return value.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');
    }
}
