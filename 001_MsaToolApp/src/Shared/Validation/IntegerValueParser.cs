using System.Globalization;
using System.Text.RegularExpressions;

namespace MsaTool.App.Shared.Validation;

/// <summary>
/// Strikte Wert-Parsung für ganzzahlige Eingabefelder.
/// Erlaubt optionales führendes +/- gefolgt von nur Ziffern, kein Tausender-Trenner, kein Nachkommastellenanteil, kein Exponent.
/// Framework-unabhängige MVVM-Hilfe (kein WPF/WinForms): kann von WPF und WinForms ViewModels/Handlern aufgerufen werden,
/// bevor eine datenändernde Schaltfläche ausgelöst wird.
/// </summary>
public static class IntegerValueParser
{
    private static readonly Regex Pattern = new(@"^[+-]?\d+$", RegexOptions.Compiled);

    /// <summary>Parst Text aus optionalem führendem Vorzeichen und Ziffern in einen Ganzzahlwert in <paramref name="value"/>; null/leer/defekt liefert <c>false</c>.</summary>
    public static bool TryParse(string? input, out int value)
    {
        value = 0;
        // Whitespace-only input fails here. Otherwise, surrounding whitespace is trimmed before
        // matching.
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = input.Trim();

        // Zulässige Form: optionales führendes Vorzeichen, dann nur Ziffern.
        if (!Pattern.IsMatch(text))
        {
            return false;
        }

        // The form is already fixed, but this can still fail. Values outside Int32, e.g.
        // "2147483648", return false. So do non-ASCII digits, which the regex \d accepts and the
        // invariant parse rejects.
        return int.TryParse(
            text,
            NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out value);
    }
}
