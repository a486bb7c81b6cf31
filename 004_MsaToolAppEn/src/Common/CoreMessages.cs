/*
 * Turns exceptions and German message texts from the core into English text for the user. Describe
 * picks a branch by exception type: a few storage exceptions get English text built from their own
 * properties, most other listed types pass their Message through Translate, and unlisted types
 * keep their Message unchanged. Translate cleans the text, then tries exact strings, prefixes and
 * anchored regular expressions in a fixed sequence, copying captured values such as paths, names
 * and numbers into the English sentence. DescribeMigration and TranslateLabelled reuse Translate
 * for report lines that carry a "Serie"/"Setup" label. Text that matches nothing comes back as
 * given, with an untranslated note unless the caller turns that off.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.En.Common
{
    public static class CoreMessages
    {
        public static string Describe(Exception ex)
        {
            // A type switch takes the first case whose type matches. That is why the specific
            // storage exceptions come before DataStorageException, and FileNotFoundException comes
            // before IOException, from which it derives. Moving a general case upward would hide
            // the more specific text.
            switch (ex)
            {
                // The English sentence is composed from the Pfad property rather than from the
                // message. It reads the same as the translation Translate gives for the matching
                // German sentence.
                case DataRootUnavailableException unavailable:
                    return "The shared data folder is not reachable: " + unavailable.Pfad +
                           ". Nothing was saved. Please check the network connection or the share and try again.";

                // Translate has a pattern for the German access-rights sentence and rebuilds it
                // with the folder path. Any other message comes back raw with the untranslated
                // note.
                case DataAccessDeniedException:
                    return Translate(ex.Message);

                case DataConflictException conflict:
                    return DescribeConflict(conflict);

                case DataFormatUnreadableException fmt:
                    return DescribeFormat(fmt);

                // The numbers come straight from the Gefunden and Unterstuetzt properties.
                // Translate produces the same sentence when this information only arrives as
                // message text.
                case DataFormatTooNewException newer:
                    return $"The data has format version {newer.Gefunden}; this program version only supports up to {newer.Unterstuetzt}. " +
                           "Please update all workstations to the same program version.";

                case DataStorageException:
                    return Translate(ex.Message);

                case FileNotFoundException:
                    return Translate(ex.Message);

                case InvalidDataException:
                case ArgumentException:
                case InvalidOperationException:
                    return Translate(ex.Message);

                // markUnknown is false here, so a message that no pattern matches is shown exactly
                // as raised, without the technical-message line that the other branches add.
                case IOException:
                case UnauthorizedAccessException:
                    return Translate(ex.Message, markUnknown: false);

                // Exception types not listed above keep their message as is and are never run
                // through Translate.
                default:
                    return ex.Message;
            }
        }

        /// <summary>
        /// Null is treated as empty text, and Translate returns empty text unchanged, so a null
        /// argument yields an empty string rather than an exception.
        /// </summary>
        public static string TranslateText(string text) => Translate(text ?? "");

        /// <summary>Translates the message of the old-data takeover, including the text parts that come from the core itself ("Serie Teile-1: ..." / "Setup KopfRadial-A: ...").</summary>
        public static string DescribeMigration(MigrationReport report)
        {
            var sb = new StringBuilder();
            // The three counts come from the report lists and are not adjusted for singular. For
            // example, 4 taken over, 1 collision and 0 errors gives "Data takeover: 4 taken over,
            // 1 collisions (not overwritten), 0 errors.".
            sb.AppendLine($"Data takeover: {report.Uebernommen.Count} taken over, {report.Kollisionen.Count} collisions (not overwritten), {report.Fehler.Count} errors.");
            // The backup line only appears when the report carries a backup archive path.
            if (report.SicherungZip != null)
            {
                sb.AppendLine($"Backup of the local data: {report.SicherungZip}");
            }

            // Each collision and error line may start with a "Serie"/"Setup" label.
            // TranslateLabelled keeps that label apart, so only the reason after the colon is
            // translated.
            foreach (var kollision in report.Kollisionen)
            {
                sb.AppendLine("  COLLISION: " + TranslateLabelled(kollision));
            }

            foreach (var fehler in report.Fehler)
            {
                sb.AppendLine("  ERROR: " + TranslateLabelled(fehler));
            }
            // This closing sentence is appended in every case, whatever the counts are.
            sb.AppendLine("The local original data was not changed or deleted.");
            return sb.ToString();
        }

        private static string DescribeConflict(DataConflictException c)
        {
            // When the core supplies the last change, the user, machine and time are named.
            // ChangedUtc is converted to the machine's local time zone, so 12:00 UTC prints as
            // 13:00:00 on a machine at UTC+1. Without that record, the neutral "another
            // workstation" is used.
            var who = c.LetzteAenderung != null
                ? $"{c.LetzteAenderung.ChangedBy} on {c.LetzteAenderung.Machine} ({c.LetzteAenderung.ChangedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss})"
                : "another workstation";
            return $"'{c.Schluessel}' has meanwhile been changed by {who}. " +
                   "Your change was NOT saved, so that the other change is not overwritten. Please reload the current data and check your entry.";
        }

        private static string DescribeFormat(DataFormatUnreadableException f)
        {
            var scope = f.Gemeinsam ? "shared" : "local";
            // Only ReadAccessDenied gets the access-rights text; every other DataFormatProblem
            // value falls into the empty-or-damaged text.
            if (f.Problem != DataFormatProblem.ReadAccessDenied)
            {
                return $"The {scope} data cannot be checked. The format file is empty or damaged. Please contact your IT department or the administrator; the file is not repaired or replaced automatically.\n\n" +
                       $"Detail: {f.Pfad}. Nothing was saved, created or changed.";
            }
            return $"The {scope} data cannot be checked. Please have the access rights checked by your IT department.\n\n" +
                   $"Detail: no read access to {f.Pfad}. Nothing was saved, created or changed.";
        }

        private static string TranslateLabelled(string line)
        {
            // The pattern is anchored at both ends, and the name group stops at the first colon
            // because it excludes ':'. For example, "Serie Teile-1: im gemeinsamen Bestand bereits
            // vorhanden" yields "Series Teile-1: already present in the shared data".
            var m = Regex.Match(line, @"^(Serie|Setup) ([^:]+?): (.*)$", Opt);
            if (!m.Success)
            {
                // A line without the label is translated as a whole, so it gets the untranslated
                // note if nothing matches.
                return Translate(line);
            }
            var kind = m.Groups[1].Value == "Serie" ? "Series" : "Setup";
            return $"{kind} {m.Groups[2].Value}: {Translate(m.Groups[3].Value)}";
        }

        /// <summary>
        /// Empty text gets no note, so empty input stays empty.
        /// </summary>
        private static string Untranslated(string text) =>
            text.Length == 0 ? text : text + "\n(Technical message, not translated)";

        private static string Translate(string raw, bool markUnknown = true)
        {
            // ArgumentException messages end with a suffix such as " (Parameter 'nr')", and
            // stripping it lets the exact-string cases match. For example, "Teilenummer darf nicht
            // leer sein. (Parameter 'nr')" reduces to the sentence that maps to "The part number
            // must not be empty.".
            var text = Regex.Replace(raw.Trim(), @"\s*\(Parameter '[^']*'\)$", "", Opt);
            // If trimming and stripping leave nothing, the original raw value, including any
            // whitespace, is returned without a note.
            if (text.Length == 0)
            {
                return raw;
            }

            Match m;

            // The checks run top to bottom and the first hit returns, so a general pattern placed
            // above a specific one would take over its texts. Opt includes Singleline, so '.' also
            // matches line breaks and a captured path may span lines.
            m = Regex.Match(text, @"^Keine ausreichenden Zugriffsrechte auf den Datenordner: (.+)\. Es wurde nichts gespeichert\. Bitte die Schreibrechte beim Administrator pruefen\.$", Opt);
            if (m.Success)
                return "Insufficient access rights to the data folder: " + m.Groups[1].Value + ". Nothing was saved. Please ask the administrator to check the permissions.";

            m = Regex.Match(text, @"^Der gemeinsame Datenordner ist nicht erreichbar: (.+)\. Es wurde nichts gespeichert\. Bitte Netzwerkverbindung bzw\. Freigabe pruefen und erneut versuchen\.$", Opt);
            if (m.Success)
                return "The shared data folder is not reachable: " + m.Groups[1].Value + ". Nothing was saved. Please check the network connection or the share and try again.";

            // The quoted key is a lock name. TranslateLockKey replaces the two known role names
            // and leaves any other key as it is.
            m = Regex.Match(text, @"^'(.+)' wird gerade von einem anderen Arbeitsplatz gespeichert\. Es wurde nichts geaendert\. Bitte in einigen Sekunden erneut versuchen\.$", Opt);
            if (m.Success)
                return "'" + TranslateLockKey(m.Groups[1].Value) + "' is currently being saved by another workstation. Nothing was changed. Please try again in a few seconds.";

            // This is an exact comparison, so any difference in wording or punctuation falls
            // through to the later checks.
            if (text == "Am gemeinsamen Datenbestand laufen gerade Wartungsarbeiten (Sicherung/Wiederherstellung). Es wurde nichts gespeichert. Bitte spaeter erneut versuchen.")
                return "Maintenance work (backup/restore) is currently running on the shared data. Nothing was saved. Please try again later.";

            // The inner group may be empty, and its content is inserted as it is, without
            // translation.
            m = Regex.Match(text, @"^Der Zugriff auf den Datenspeicher ist fehlgeschlagen \((.*)\)\. Es wurde nichts als gespeichert gemeldet\.$", Opt);
            if (m.Success)
                return "Access to the data storage failed (" + m.Groups[1].Value + "). Nothing was reported as saved.";

            // These cases compare the whole cleaned text exactly. The last two are fragments
            // rather than sentences, so they match only when such a fragment is passed alone, for
            // example through TranslateText or as the reason part split off by TranslateLabelled.
            switch (text)
            {
                case "Der Datenordner ist erreichbar, Lesen und Schreiben funktionieren.": return "The data folder is reachable; reading and writing work.";
                case "Der Datenordner ist erreichbar, aber die Testdatei konnte nicht korrekt gelesen werden.": return "The data folder is reachable, but the test file could not be read back correctly.";
                case "Bitte zuerst einen gemeinsamen Datenordner auswaehlen.": return "Please select a shared data folder first.";
                case "Die Uebernahme ist nur moeglich, wenn der gemeinsame Datenordner eingestellt und gespeichert ist.": return "The takeover is only possible if the shared data folder is set and saved.";
                case "Fuer die Sicherung vor der Uebernahme ist ein Sicherungs-Zielordner erforderlich.": return "A backup target folder is required for the backup before the takeover.";
                case "Zielbestand muss ein gemeinsamer Datenordner sein.": return "The target must be a shared data folder.";
                case "im gemeinsamen Bestand bereits vorhanden": return "already present in the shared data";
                case "(nicht eingestellt)": return "(not set)";
            }

            // This message and several below are spelled with umlauts, unlike the ae/oe spellings
            // elsewhere. Each pattern must use exactly the spelling of the message it targets, or
            // it silently falls through to the untranslated note.
            if (text.StartsWith("Der gewählte Ordner ist bereits ein QM-Toolbox-Datenstamm", StringComparison.Ordinal))
            {
                var parentHint = "Please select the parent folder instead.";
                // Without Multiline, '$' matches at the end of the text, and Singleline lets the
                // group take every line after the hint. If this line is absent, the generic hint
                // without a path is kept.
                var parentMatch = Regex.Match(text, @"Bitte stattdessen den übergeordneten Ordner auswählen:\n(.+)$", Opt);
                if (parentMatch.Success)
                    parentHint = "Please select the parent folder instead:\n" + parentMatch.Groups[1].Value;
                return "The selected folder is already a QM-Toolbox data root (it contains the data structure of the toolbox). The folder above it must be chosen as the shared data folder; the toolbox creates the sub-folder itself. "
                    + "Nothing was created or changed.\n" + parentHint;
            }

            switch (text)
            {
                case "Bitte eine Zahl eingeben.": return "Please enter a number.";
                case "Bitte nur eine ganze Zahl aus Ziffern eingeben (ohne Vorzeichen, Punkt, Komma oder Leerzeichen).": return "Please enter a whole number consisting of digits only (no sign, period, comma or space).";
                case "Der zentrale Berichtsnummern-Zaehler ist beschaedigt. Es wurde keine Nummer vergeben. Bitte den Administrator informieren.": return "The central report number counter is damaged. No number was assigned. Please inform the administrator.";
            }
            // The bound is copied as digits, so "Zulässig sind Werte von 0 bis 500." gives
            // "Permitted values are 0 to 500.".
            m = Regex.Match(text, @"^Dieser Wert wird nicht unterstützt\. Zulässig sind Werte von 0 bis (\d+)\.$", Opt);
            if (m.Success) return "This value is not supported. Permitted values are 0 to " + m.Groups[1].Value + ".";

            // The pattern is not anchored at the end, so everything after "vergeben" is replaced
            // by the fixed English advice. The lazy reason group stops at the first ") Datei: ".
            // For "... ungültig (Die Datei ist leer.) Datei: C:\data\counter.txt. Es wurde keine
            // Berichtsnummer vergeben", the reason becomes "The file is empty." and the file group
            // keeps its dot because it must be followed by ". Es wurde".
            m = Regex.Match(text, @"^Der lokale Berichtsnummern-Zähler ist nicht lesbar oder ungültig \((.*?)\) Datei: (.+?)\. Es wurde keine Berichtsnummer vergeben", Opt);
            if (m.Success)
                return $"The local report number counter cannot be read or is invalid ({TranslateCounterReason(m.Groups[1].Value)}) File: {m.Groups[2].Value}. " +
                       "No report number was assigned, no PDF was created and the counter file was not changed, so that no number that was already assigned is repeated. " +
                       "Please do not delete or replace the file, but inform the administrator (the last assigned number is needed for recovery).";

            // Only the prefix up to "erreicht." is matched. The limit value is copied and the rest
            // of the German message is replaced by fixed English text.
            m = Regex.Match(text, @"^Der lokale Berichtsnummern-Zähler hat den höchsten unterstützten Wert \((\d+)\) erreicht\.", Opt);
            if (m.Success) return "The local report number counter has reached the highest supported value (" + m.Groups[1].Value + "). No report number was assigned, no PDF was created and the counter was not reset. Please inform the administrator.";

            m = Regex.Match(text, @"^Der zentrale Berichtsnummern-Zaehler hat den hoechsten unterstuetzten Wert \((\d+)\) erreicht\.", Opt);
            if (m.Success) return "The central report number counter has reached the highest supported value (" + m.Groups[1].Value + "). No number was assigned. Please inform the administrator.";

            // This gives the same sentence as the DataFormatTooNewException branch of Describe,
            // for cases where only the message text is available.
            m = Regex.Match(text, @"^Der Datenbestand hat Formatversion (\d+), diese Programmversion unterstuetzt nur bis (\d+)\.", Opt);
            if (m.Success) return $"The data has format version {m.Groups[1].Value}; this program version only supports up to {m.Groups[2].Value}. Please update all workstations to the same program version.";

            m = Regex.Match(text, @"^Die Sicherung gehoert nicht zum Serien-Modul \(Art: (.*)\)\.$", Opt);
            if (m.Success) return "The backup does not belong to the series module (type: " + m.Groups[1].Value + ").";

            m = Regex.Match(text, @"^Die Sicherung gehoert zur Teilenummer '(.*)', in der Maske ist '(.*)' geladen\.$", Opt);
            if (m.Success) return $"The backup belongs to part number '{m.Groups[1].Value}', but '{m.Groups[2].Value}' is loaded in the form.";

            // This is a prefix match, so any detail after the opening sentence is dropped in
            // favour of the fixed English explanation.
            if (text.StartsWith("Die Struktur des Setups hat sich geaendert", StringComparison.Ordinal))
                return "The structure of the setup has changed (values per round, tool mode or number of cavities). The measurement values are NOT taken over automatically, because they do not reliably match the current setup.";

            // The first number may be negative, so an invalid input such as -3 still gets English
            // text instead of the untranslated note.
            m = Regex.Match(text, @"^Ungültige Werteanzahl je Messrunde \((-?\d+)\)\. Zulässig sind 1 oder 2 bis (\d+)\.$", Opt);
            if (m.Success) return $"Invalid number of values per round ({m.Groups[1].Value}). Allowed are 1 or 2 to {m.Groups[2].Value}.";

            switch (text)
            {
                case "Die Sicherung enthaelt keine zur Maske passenden Messwerte.": return "The backup does not contain any measurement values that match the form.";
                case "Die Konfliktsicherung ist leer oder beschaedigt.": return "The conflict backup is empty or damaged.";
                case "Die Konfliktsicherung stammt aus einer neueren Programmversion.": return "The conflict backup originates from a newer program version.";
                case "Konfliktsicherung konnte nicht unter einem eindeutigen Namen angelegt werden.": return "The conflict backup could not be created under a unique name.";
            }

            switch (text)
            {
                case "Teilenummer darf nicht leer sein.": return "The part number must not be empty.";
                case "Mindestens ein Messwert erforderlich.": return "At least one measurement value is required.";
                case "Keine Messwerte fuer diese Teilenummer vorhanden.": return "There are no measurement values for this part number.";
                case "Kein freier Dateiname fuer das Dokument gefunden.": return "No free file name was found for the document.";
                case "Ungueltiger Messwert-Index.": return "Invalid measurement index.";
                case "Diese Zeile ist kein gueltiger Messwert-Datensatz.": return "This row is not a valid measurement record.";
                case "Ausgewaehlte Zeichnungsdatei nicht gefunden.": return "The selected drawing file was not found.";
                case "Ausgewaehlte Dokumentdatei nicht gefunden.": return "The selected document file was not found.";
                case "Einzelmerkmal-Setup darf keine Kavitaeten-Messwerte enthalten.": return "A single-characteristic setup must not contain cavity measurement values.";
                case "Mehrfachwerkzeug-Setup darf keine Einzelmerkmal-Messwerte enthalten.": return "A multi-cavity setup must not contain single-characteristic measurement values.";
                case "Die Messwerte haben keine Streuung (alle gleich), Cg/Cgk sind nicht berechenbar.": return "The measurement values have no spread (all equal); Cg/Cgk cannot be calculated.";
            }

            m = Regex.Match(text, @"^Nur PDF/JPG/PNG erlaubt, nicht '(.*)'\.$", Opt);
            if (m.Success) return "Only PDF/JPG/PNG is allowed, not '" + m.Groups[1].Value + "'.";

            if (text == "Mindestens eine Subgruppe (z.B. ein Pruefzeitraum) wird benoetigt.")
                return "At least one subgroup (e.g. an inspection period) is required.";

            m = Regex.Match(text, @"^Subgruppe ""(.*)"": geprueft/produzierte Teile muss groesser 0 sein\.$", Opt);
            if (m.Success) return "Subgroup \"" + m.Groups[1].Value + "\": inspected/produced parts must be greater than 0.";

            m = Regex.Match(text, @"^Subgruppe ""(.*)"": Fehleranzahl darf nicht negativ sein\.$", Opt);
            if (m.Success) return "Subgroup \"" + m.Groups[1].Value + "\": the number of defects must not be negative.";

            // \s+ accepts any run of whitespace, including a line break, between "die" and
            // "Fehleranzahl".
            m = Regex.Match(text, @"^Subgruppe ""(.*)"": bei Binomial \(jedes Teil wird genau einmal bewertet\) kann die\s+Fehleranzahl nicht groesser sein als die Anzahl gepruefter Teile\.$", Opt);
            if (m.Success) return "Subgroup \"" + m.Groups[1].Value + "\": with binomial evaluation (each part is assessed exactly once) the number of defects cannot exceed the number of inspected parts.";

            m = Regex.Match(text, @"^Fuer eine Regelkarte werden mindestens (\d+) (Subgruppen|Messwerte) benoetigt\.$", Opt);
            if (m.Success) { var w = m.Groups[2].Value == "Subgruppen" ? "subgroups" : "measurement values"; return $"A control chart requires at least {m.Groups[1].Value} {w}."; }

            if (text == "Es wird mindestens 1 Teil benoetigt.") return "At least 1 part is required.";

            m = Regex.Match(text, @"^Es werden mindestens (\d+) (Teile|Pruefer|Wiederholungen|Messwerte) benoetigt\.$", Opt);
            // The captured German noun is mapped by value. Any alternative not named in the
            // ternary chain falls to the last word, which is "measurement values" for "Messwerte".
            if (m.Success) { var w = m.Groups[2].Value == "Teile" ? "parts" : m.Groups[2].Value == "Pruefer" ? "appraisers" : m.Groups[2].Value == "Wiederholungen" ? "repetitions" : "measurement values"; return $"At least {m.Groups[1].Value} {w} are required."; }

            m = Regex.Match(text, @"^Es werden genau (\d+) (Ablesungen|Messwerte) erwartet \(Teile x Pruefer x Wiederholungen\), gefunden: (\d+)\.$", Opt);
            if (m.Success) { var w = m.Groups[2].Value == "Ablesungen" ? "readings" : "measurement values"; return $"Exactly {m.Groups[1].Value} {w} are expected (parts x appraisers x repetitions), found: {m.Groups[3].Value}."; }

            m = Regex.Match(text, @"^Es werden genau (\d+) Referenzwerte erwartet \(einer je Teil\), gefunden: (\d+)\.$", Opt);
            if (m.Success) return $"Exactly {m.Groups[1].Value} reference values are expected (one per part), found: {m.Groups[2].Value}.";

            m = Regex.Match(text, @"^Doppelte Ablesung fuer Teil (.*), Pruefer (.*), Wiederholung (.*)\.$", Opt);
            if (m.Success) return $"Duplicate reading for part {m.Groups[1].Value}, appraiser {m.Groups[2].Value}, repetition {m.Groups[3].Value}.";

            m = Regex.Match(text, @"^Es fehlt mindestens eine Wiederholung fuer Teil (.*), Pruefer (.*)\.$", Opt);
            if (m.Success) return $"At least one repetition is missing for part {m.Groups[1].Value}, appraiser {m.Groups[2].Value}.";

            // Each German label maps to its English form; for example, "Pruefer-Nr. 4 liegt
            // ausserhalb von 1..3." becomes "Appraiser no. 4 is outside 1..3.".
            m = Regex.Match(text, @"^(Teil-Nr\.|Pruefer-Nr\.|Wiederholung) (-?\d+) liegt ausserhalb von 1\.\.(\d+)\.$", Opt);
            if (m.Success) { var w = m.Groups[1].Value == "Teil-Nr." ? "Part no." : m.Groups[1].Value == "Pruefer-Nr." ? "Appraiser no." : "Repetition"; return $"{w} {m.Groups[2].Value} is outside 1..{m.Groups[3].Value}."; }

            if (text == "OSG muss groesser sein als USG.") return "The USL must be greater than the LSL.";

            m = Regex.Match(text, @"^Keine X-quer/R-Konstanten fuer Stichprobenumfang (\d+) hinterlegt \(unterstuetzt: (\d+)-(\d+)\)\.$", Opt);
            if (m.Success) return $"No X-bar/R constants are available for sample size {m.Groups[1].Value} (supported: {m.Groups[2].Value}-{m.Groups[3].Value}).";

            m = Regex.Match(text, @"^Manifest nennt Produkt '(.*)', erwartet wurde '(.*)'\.$", Opt);
            if (m.Success) return $"The manifest names product '{m.Groups[1].Value}', but '{m.Groups[2].Value}' was expected.";

            m = Regex.Match(text, @"^Strukturversion (\d+) wird von dieser Programmversion nicht unterstuetzt \(unterstuetzt bis (\d+)\)\.$", Opt);
            if (m.Success) return $"Structure version {m.Groups[1].Value} is not supported by this program version (supported up to {m.Groups[2].Value}).";

            m = Regex.Match(text, @"^(\d+) unsichere\(r\) Pfad\(e\) im Archiv, z\.B\. '(.*)'\.$", Opt);
            if (m.Success) return m.Groups[1].Value + " unsafe path(s) in the archive, e.g. '" + m.Groups[2].Value + "'.";

            m = Regex.Match(text, @"^Datei '(.*)' im Manifest gelistet, aber nicht im Archiv gefunden\.$", Opt);
            if (m.Success) return "File '" + m.Groups[1].Value + "' is listed in the manifest but was not found in the archive.";

            m = Regex.Match(text, @"^Pruefsumme von '(.*)' stimmt nicht mit dem Manifest ueberein\.$", Opt);
            if (m.Success) return "The checksum of '" + m.Groups[1].Value + "' does not match the manifest.";

            // Gauge R&R: known catalog terms
            // Test mode (DataPaths.ValidateTestRoot); the variable name and the paths are copied.
            m = Regex.Match(text, @"^(\w+) ist gesetzt, aber leer\. ", Opt);
            // The pattern above matches only the opening of the message up to "leer. ". The
            // English text states the consequence in full instead of translating the remainder.
            if (m.Success) return m.Groups[1].Value + " is set but empty. Test mode is NOT activated and the software does not start (no fallback to productive paths).";
            m = Regex.Match(text, @"^(\w+) muss ein absoluter Pfad sein \(war: '(.*)'\)\.$", Opt);
            if (m.Success) return $"{m.Groups[1].Value} must be an absolute path (was: '{m.Groups[2].Value}').";
            m = Regex.Match(text, @"^(\w+) darf nicht in einem FINAL-Verzeichnis liegen \('(.*)'\)\.$", Opt);
            if (m.Success) return $"{m.Groups[1].Value} must not lie in a FINAL folder ('{m.Groups[2].Value}').";
            // This is also a prefix match: the German remainder is dropped, and an English request
            // for a separate test folder is appended.
            m = Regex.Match(text, @"^(\w+) zeigt auf einen produktiven Datenbereich oder dessen Vorfahren \('(.*)'\)\.", Opt);
            if (m.Success) return $"{m.Groups[1].Value} points to a productive data area or one of its parents ('{m.Groups[2].Value}'). Please specify a separate, new test folder.";
            m = Regex.Match(text, @"^(\w+): Der Ordner '(.*)' ist nicht leer und wurde nicht von der Testfassung angelegt \(Markierungsdatei (.*) fehlt\)\.", Opt);
            if (m.Success) return $"{m.Groups[1].Value}: the folder '{m.Groups[2].Value}' is not empty and was not created by the test version (marker file {m.Groups[3].Value} is missing). Nothing is used.";

            // These single terms are compared as whole text, so they translate only when passed
            // alone, not inside a sentence.
            switch (text)
            {
                case "Teil": return "Part";
                case "Pruefer": return "Appraiser";
                case "Teil x Pruefer (Interaktion)": return "Part x Appraiser (Interaction)";
                case "Wiederholung (Equipment)": return "Repeatability (Equipment)";
                case "Gesamt": return "Total";
            }

            // Unmatched text is returned raw, not cleaned, so a stripped parameter suffix
            // reappears. markUnknown decides whether the technical-message note is added.
            return markUnknown ? Untranslated(raw) : raw;
        }

        /// <summary>The lock key is a technical identifier; the role is translated, the rest is displayed as-is.</summary>
        private static string TranslateLockKey(string key)
        {
            // The key must match exactly; any other key is shown as given.
            switch (key)
            {
                case "Berichtsnummern-Zaehler": return "Report number counter";
                case "Gemeinsamer Datenbestand (es laufen noch Schreibvorgaenge anderer Arbeitsplaetze)": return "Shared data (write operations of other workstations are still running)";
                default: return key;
            }
        }

        /// <summary>Reason from the counter error message, in English.</summary>
        private static string TranslateCounterReason(string grund)
        {
            // The reason is trimmed only for the comparison. An unknown reason is returned with
            // its original spacing and stays German.
            switch (grund.Trim())
            {
                case "Die Datei ist leer.": return "The file is empty.";
                case "Der Inhalt ist keine gültige Zahl.": return "The content is not a valid number.";
                case "Der Wert wird nicht unterstützt.": return "The value is not supported.";
                default: return grund;
            }
        }

        /// <summary>
        /// Static readonly fields are initialised before the class's methods first run, so Opt is
        /// set for every method above even though it is declared last.
        /// </summary>
        private static readonly RegexOptions Opt = RegexOptions.Singleline | RegexOptions.CultureInvariant;
    }
}
