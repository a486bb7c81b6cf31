namespace MsaTool.Core.Administration;

/// <summary>
/// Pfadsicherheit fuer Sicherungsarchive: ohne diese Pruefung ist die
/// erzwungene schreibgeschuetzte Wiederherstellung (bzw. die Uebernahme in
/// den Arbeitsbereich) nicht sicher verwendbar.
/// </summary>
public static class AdminBackupPathSafety
{
    /// <summary>
    /// Eintrag ist nur zulaessig, wenn er weder absoluten Pfad, Laufwerks-
    /// angabe noch Traversal ("..", auch ueber mehrere Ebenen) enthaelt.
    /// </summary>
    public static bool IsSafeEntryName(string? entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName))
        {
            return false;
        }

        // Rejects names starting at a root such as "/etc"; drive forms are also caught by the
        // colon check below.
        if (Path.IsPathRooted(entryName))
        {
            return false;
        }

        // Backslashes are turned into slashes first, so "..\x" is caught like "../x"; empty
        // segments from "a//b" are dropped.
        string[] segments = entryName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            // Guards names made only of separators.
            return false;
        }

        foreach (string segment in segments)
        {
            if (segment == "." || segment == "..")
            {
                return false;
            }

            // Laufwerksangaben wie "C:" enthalten stets ':' - eine nach dem
            // Entpacken angehaengte Datei wuerde sonst als ADS/Laufwerk
            // aufgeloest werden.
            if (segment.Contains(':'))
            {
                return false;
            }
        }

        return true;
    }

    public static IReadOnlyList<string> FindUnsafeEntries(IEnumerable<string> entryNames) =>
        entryNames.Where(name => !IsSafeEntryName(name)).ToList();
}
