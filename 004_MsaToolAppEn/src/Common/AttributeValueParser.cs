namespace MsaTool.App.En.Common;

/// <summary>
/// 'pass'/'ok'/'fail'/'nok' (case-insensitive, periods and spaces ignored) →
/// true/false/null (unrecognized).
/// </summary>
public static class AttributeValueParser
{
    /// <summary>Display texts for a pass/fail verdict.</summary>
    public const string InOrderDisplay = "Pass";
    public const string NotInOrderDisplay = "Fail";

    public static bool? TryParse(string? text)
    {
        // Null, empty or whitespace input gives null, the same result as unrecognized text.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Periods and inner spaces are removed: "N OK" and "n.ok" become "nok" (false), and "o.k."
        // becomes "ok" (true).
        var raw = text.Trim().Replace(".", "").Replace(" ", "").ToLowerInvariant();
        return raw switch
        {
            "pass" => true, "ok" => true,
            "fail" => false, "nok" => false,
            _ => null
        };
    }
}
