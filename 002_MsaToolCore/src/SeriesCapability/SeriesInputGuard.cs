using System.Text.Json;
using MsaTool.Core.DataStorage;

namespace MsaTool.Core.SeriesCapability;

public static class SeriesInputGuard
{
    // Uebernahme-Folgepruefung als Werterueckgabe statt Dialog; das UI formuliert daraus
    // die Dialogtexte.
    public static Plan Plane(SeriesSetup maske, string? zuletztGeladenFingerprint, IEnumerable<double?> alleEingaben, SeriesSetup neuerStand)
        => new()
        {
            SetupGeaendert = zuletztGeladenFingerprint is null || Fingerprint(maske) != zuletztGeladenFingerprint,
            HatMessrundenEingaben = HatEingaben(alleEingaben),
            StrukturGeaendert = !StrukturGleich(maske, neuerStand),
        };

    // Der Unveraendertheit-Fingerprint: JSON ueber die fachlichen Felder, Zeitpunkt ausgeblendet
    // (ErstelltAm). W-Index und Kavitaetenfelder gehoeren zum Fingerprint.
    public static string Fingerprint(SeriesSetup setup)
        => JsonSerializer.Serialize(setup with { ErstelltAm = default });

    /// <summary>
    /// Only these three fields count as structure; changing limits or other fields still lets
    /// values be taken over.
    /// </summary>
    public static bool StrukturGleich(SeriesSetup a, SeriesSetup b) =>
        a.SampleGroupSize == b.SampleGroupSize
        && a.Werkzeugmodus == b.Werkzeugmodus
        && a.Kavitaetenanzahl == b.Kavitaetenanzahl;

    /// <summary>
    /// An empty sequence, or one holding only nulls, means no entries.
    /// </summary>
    public static bool HatEingaben(IEnumerable<double?> werte) => werte.Any(w => w is not null);

    // Prueft, ob eine Sicherung zur geladenen Maske passt. Liefert null bei Kompatibilitaet,
    // sonst den Grund als Text.
    public static string? PruefeKompatibilitaet(ConflictRecoveryEntry entry, SeriesSetup maske)
    {
        // Ordinal comparison, so the kind must match exactly, including case.
        if (!string.Equals(entry.Art, "Serie", StringComparison.Ordinal))
        {
            return $"Die Sicherung gehoert nicht zum Serien-Modul (Art: {entry.Art}).";
        }

        // Der gespeicherte Schluessel ist bereits getrimmt; verglichen wird mit der getrimmten
        // Teilenummer der Maske.
        if (!string.Equals(entry.Schluessel, maske.Teilenummer?.Trim(), StringComparison.Ordinal))
        {
            return $"Die Sicherung gehoert zur Teilenummer '{entry.Schluessel}', in der Maske ist '{maske.Teilenummer}' geladen.";
        }

        // Struktur-Vergleich: dieselbe Sicherung unter einer anderen Struktur ist keine
        // kompatible Fortsetzung.
        if (entry.SampleGroupSize != maske.SampleGroupSize
            || !string.Equals(entry.Werkzeugmodus, maske.Werkzeugmodus.ToString(), StringComparison.Ordinal)
            || entry.Kavitaetenanzahl != maske.Kavitaetenanzahl)
        {
            // The tool mode is compared by its enum name, because the entry stores it as text.
            return "Die Struktur des Setups hat sich geaendert (Werte je Runde, Werkzeugmodus oder Kavitaetenanzahl). Die Messwerte werden NICHT automatisch uebernommen, weil sie nicht sicher zum jetzigen Setup passen.";
        }

        // Das der Maskenstruktur entsprechende Array muss vorhanden sein und passen.
        var passt = maske.Werkzeugmodus == SeriesWerkzeugModus.Einzelmerkmal
            ? entry.Runde is not null && entry.Runde.Length == maske.SampleGroupSize
            : entry.Kavitaeten is not null
                && entry.Kavitaeten.Length == maske.Kavitaetenanzahl
                && entry.Kavitaeten.All(k => k is not null && k.Length == maske.SampleGroupSize);
        // In single-feature mode only Runde is checked. Otherwise Kavitaeten needs one array per
        // cavity, each SampleGroupSize long; 4 cavities with 5 values per round means 4 arrays of
        // 5.
        if (!passt)
        {
            return "Die Sicherung enthaelt keine zur Maske passenden Messwerte.";
        }

        // Null means compatible; every other return carries the reason.
        return null;
    }

    // Werterueckgabe mit Plan-Objekten statt direkter Dialoge: die reine Guard-Logik ist
    // ohne UI testbar.
    public sealed record Plan
    {
        /// <summary>
        /// A missing last-loaded fingerprint counts as changed, so the first takeover always asks
        /// for confirmation.
        /// </summary>
        public bool SetupGeaendert { get; init; }
        public bool HatMessrundenEingaben { get; init; }
        public bool StrukturGeaendert { get; init; }

        // Sicherung und Bestaetigung vor der Uebernahme noetig:
        public bool BrauchtSicherungUndBestaetigung => SetupGeaendert || HatMessrundenEingaben;

        // true = Messwerte duerfen uebernommen werden; bei StrukturGeaendert nicht.
        public bool DarfMesswerteUebernehmen => HatMessrundenEingaben && !StrukturGeaendert;
    }

}
