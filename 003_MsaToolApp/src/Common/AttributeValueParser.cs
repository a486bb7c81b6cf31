namespace MsaTool.App.Common;

/// <summary>Erkennt Schreibweisen von "i.O."/"n.i.O."; Punkte, Leerzeichen sowie
/// Gross-/Kleinschreibung werden dabei nicht beachtet.</summary>
public static class AttributeValueParser
{
    public const string InOrderDisplay = "i.O.";
    public const string NotInOrderDisplay = "n.i.O.";

    /// <summary>Liefert <c>true</c>/<c>false</c> fuer eindeutig erkennbare i.O./n.i.O.-
    /// Schreibweisen und <c>null</c> fuer alles andere (unbekanntes Wort, leer).</summary>
    public static bool? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Dots and spaces are removed, so "i. O.", "IO" and "n.i.o" all match. Words such as "ok"
        // return null.
        var normalized = text.Trim().Replace(".", "").Replace(" ", "").ToLowerInvariant();
        return normalized switch
        {
            "io" => true,
            "nio" => false,
            _ => null,
        };
    }
}
