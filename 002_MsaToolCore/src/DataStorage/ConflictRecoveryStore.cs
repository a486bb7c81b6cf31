using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MsaTool.Core.DataStorage;

/// <summary>
/// Legt Konfliktsicherungen lokal ab: je Sicherung eine JSON-Datei, bei Bedarf mit den
/// Messwerten daneben als <c>{name}.messwerte.txt</c>, die sich im Importfeld wieder einfuegen
/// lassen.
/// </summary>
public sealed class ConflictRecoveryStore
{
    private const string FolderName = "Konfliktsicherungen";
    private const int MaxUniqueAttempts = 1000;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private ConflictRecoveryStore(string directory) => Directory = directory;

    /// <summary>
    /// Lokal wie die anderen Maschinendateien des Produkts:
    /// ...\CommonApplicationData\{Produkt}\Konfliktsicherungen (im Testmodus unter dem Teststamm),
    /// unabhaengig vom gemeinsamen Datenordner.
    /// </summary>
    public static ConflictRecoveryStore ForProduct(string productFolderName)
        => new(Path.Combine(DataRoot.LocalProductRoot(productFolderName), FolderName));

    public string Directory { get; }

    /// <summary>
    /// Sichert den Eintrag unter einem neuen, eindeutigen Namen und liefert den Pfad der JSON-Datei,
    /// bei jedem Fehler null. Wirft nie: der Aufrufer steckt bereits in einer Fehlerbehandlung.
    /// </summary>
    public string? TrySave(ConflictRecoveryEntry entry, string? messwerteText)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var json = JsonSerializer.Serialize(entry, Json);
            var name = $"{entry.Art}_{LibraryGuard.Sanitize(entry.Schluessel)}_{DateTime.Now:yyyyMMdd-HHmmss}";
            for (var n = 1; n <= MaxUniqueAttempts; n++)
            {
                var stamm = Path.Combine(Directory, n == 1 ? name : name + "_" + n);
                var pfad = stamm + ".json";
                FileStream stream;
                try
                {
                    // CreateNew claims the name; an existing backup is never overwritten.
                    stream = new FileStream(pfad, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException) when (File.Exists(pfad))
                {
                    continue;
                }

                using (stream)
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(json);
                }

                if (messwerteText is not null)
                {
                    AtomicFile.WriteAllText(stamm + ".messwerte.txt", messwerteText);
                }

                return pfad;
            }

            throw new IOException("Konfliktsicherung konnte nicht unter einem eindeutigen Namen angelegt werden.");
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Liest eine Sicherung. Wirft IOException/UnauthorizedAccessException beim Lesen,
    /// JsonException bei ungueltigem JSON und InvalidDataException bei leerer oder zu neuer Datei.
    /// </summary>
    public static ConflictRecoveryEntry Load(string path)
    {
        var text = AtomicFile.ReadAllTextShared(path);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("Die Konfliktsicherung ist leer oder beschaedigt.");
        }

        var entry = JsonSerializer.Deserialize<ConflictRecoveryEntry>(text, Json)
            ?? throw new InvalidDataException("Die Konfliktsicherung ist leer oder beschaedigt.");
        if (entry.Formatversion > ConflictRecoveryEntry.AktuelleFormatversion)
        {
            throw new InvalidDataException("Die Konfliktsicherung stammt aus einer neueren Programmversion.");
        }

        return entry;
    }

    /// <summary>Ein Wert je Zeile, Dezimalpunkt, ohne Exponent.</summary>
    public static string MesswerteText(IReadOnlyList<double> werte)
    {
        var sb = new StringBuilder();
        foreach (var wert in werte)
        {
            sb.AppendLine(Zahl(wert));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Kopfzeile mit den Kavitaetennamen, darunter je Zeile ein Wert je Kavitaet; Spalten durch
    /// Tabulator getrennt, so wie das Importfeld des Mehrfachwerkzeugs sie liest. Fehlende Werte
    /// kuerzerer Kavitaeten bleiben leer.
    /// </summary>
    public static string MesswerteTextMehrfach(IReadOnlyList<(string Name, IReadOnlyList<double> Werte)> kavitaeten)
    {
        if (kavitaeten.Count == 0)
        {
            return "";
        }

        var sb = new StringBuilder();
        sb.AppendLine(string.Join("\t", kavitaeten.Select(k => k.Name)));
        var zeilen = kavitaeten.Max(k => k.Werte.Count);
        for (var i = 0; i < zeilen; i++)
        {
            sb.AppendLine(string.Join("\t", kavitaeten.Select(k => i < k.Werte.Count ? Zahl(k.Werte[i]) : "")));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Round-trip text with a decimal point. The import parser takes no exponent, so very small or
    /// large values are written out in full.
    /// </summary>
    private static string Zahl(double wert)
    {
        var text = wert.ToString("R", CultureInfo.InvariantCulture);
        if (text.Contains('E')
            && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var dezimal))
        {
            return dezimal.ToString(CultureInfo.InvariantCulture);
        }

        return text;
    }
}
