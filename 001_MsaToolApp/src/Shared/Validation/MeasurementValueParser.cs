using System.Globalization;
using System.Text.RegularExpressions;

namespace MsaTool.App.Shared.Validation;

/// <summary>
/// Strikte Wert-Parsung für dezimale Messwert-Felder.
/// Erlaubt optionales führendes +/- gefolgt von Ziffern, optional mit einem Dezimalpunkt oder Komma und weiteren Ziffern, kein Tausender-Trenner, kein Exponent.
/// Framework-unabhängige MVVM-Hilfe (kein WPF/WinForms): kann von WPF und WinForms ViewModels/Handlern aufgerufen werden,
/// bevor eine datenändernde Schaltfläche ausgelöst wird.
/// </summary>
public static class MeasurementValueParser
{
    /// <summary>
    /// Digits are required on both sides of the separator, so ".5" and "5." are rejected. At most
    /// one separator is allowed.
    /// </summary>
    private static readonly Regex Pattern = new(@"^[+-]?\d+([.,]\d+)?$", RegexOptions.Compiled);

    /// <summary>Parst Text aus optionalem führendem Vorzeichen, Ziffern und optionalem Dezimalteil kulturunabhängig in einen Messwert in <paramref name="value"/>; null/leer/defekt liefert <c>false</c>.</summary>
    public static bool TryParse(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = input.Trim();

        // Zulässige Form: optionales führendes Vorzeichen, dann nur Ziffern, optional ein Dezimalpunkt oder Komma als Nachkommazahlenanteil.
        if (!Pattern.IsMatch(text))
        {
            return false;
        }

        // Comma and point are the same decimal separator: "1,5" gives 1.5, and "1,234" gives
        // 1.234, not 1234.
        var normalized = text.Replace(',', '.');
        // Non-ASCII digits pass the regex \d but fail this invariant parse, so they return false.
        return double.TryParse(
            normalized,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);
    }
}
