/*
 * Turns pasted tabular text, with one column per cavity, into named value lists plus
 * human-readable warnings. Lines are normalized and split either on tabs or on whitespace and
 * semicolons. The most frequent token count among fully numeric lines fixes the column count. A
 * first line containing any non-numeric token counts as a header. Data rows with the wrong width
 * or a non-number are skipped with a warning instead of failing the whole parse. Every number
 * check goes through TryParseNumber, which defers to MeasurementValueParser.
 */
using System.Text.RegularExpressions;
using MsaTool.App.Shared.Validation;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Cavities keep the column order of the input; Warnings hold one message per skipped row or
/// unusable header.
/// </summary>
public sealed record CavityParseResult
{
    public required IReadOnlyList<(string Name, List<double> Values)> Cavities { get; init; }

    public required IReadOnlyList<string> Warnings { get; init; }
}

public static class CavityDataParser
{
    public static CavityParseResult Parse(string text)
    {
        var warnings = new List<string>();
        // CRLF and lone CR become LF, and blank lines are dropped, so the row numbers in later
        // warnings count non-empty lines only.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        // Empty or whitespace-only text yields no cavities and no warnings.
        if (lines.Count == 0)
        {
            return new CavityParseResult
            {
                Cavities = Array.Empty<(string, List<double>)>(),
                Warnings = warnings
            };
        }

        // A single tab anywhere switches every line to tab splitting, so spaces inside header
        // names then stay within one name.
        var useTab = lines.Any(l => l.Contains('\t'));
        var splitPattern = @"\s+|;";

        string[] SplitLine(string line) =>
            useTab ? line.Split('\t') : Regex.Split(line, splitPattern);

        var parsedLines = lines.Select(SplitLine).ToList();
        var numericRows = parsedLines
            .Where(tokens => tokens.Length > 0 && tokens.All(t => TryParseNumber(t) is not null))
            .Select(tokens => tokens.Length)
            .ToList();

        // The mode of the numeric row widths wins. For example, rows of 3, 3 and 4 values give 3
        // columns. On a tie, the width seen first is kept because the descending sort is stable.
        // Without any numeric row, the first line's token count is used.
        var columnCount = numericRows.Count > 0
            ? numericRows.GroupBy(x => x).OrderByDescending(g => g.Count()).First().Key
            : parsedLines[0].Length;

        var hasHeader = parsedLines[0].Length == 0 || parsedLines[0].Any(t => TryParseNumber(t) is null);

        string[] names = new string[columnCount];
        if (hasHeader)
        {
            var first = parsedLines[0];
            // Header names are used only when the header has exactly columnCount tokens; blank
            // names fall back to N1, N2 and so on.
            if (first.Length == columnCount)
            {
                for (var i = 0; i < columnCount; i++)
                {
                    var token = first[i].Trim();
                    names[i] = token.Length > 0 ? token : $"N{i + 1}";
                }
            }
            else
            {
                for (var i = 0; i < columnCount; i++)
                    names[i] = $"N{i + 1}";
                warnings.Add($"Kopfzeile ('{lines[0]}') ließ sich nicht eindeutig auf {columnCount} Spalten aufteilen - Kavitäten automatisch N1..N{columnCount} benannt.");
            }
        }
        else
        {
            for (var i = 0; i < columnCount; i++)
                names[i] = $"N{i + 1}";
        }

        var dataStart = hasHeader ? 1 : 0;
        var columns = new List<double>[columnCount];
        for (var i = 0; i < columnCount; i++)
            columns[i] = new List<double>();

        for (var r = dataStart; r < lines.Count; r++)
        {
            var tokens = parsedLines[r];
            // A row whose width differs from columnCount is dropped as a whole.
            if (tokens.Length != columnCount)
            {
                warnings.Add($"Zeile {r + 1}: {tokens.Length} statt {columnCount} Werte - Zeile übersprungen.");
                continue;
            }

            // Values go into a temporary array first, so a row is added only when all its columns
            // parse, keeping every column list the same length.
            var parsed = new double[columnCount];
            var ok = true;
            for (var c = 0; c < columnCount; c++)
            {
                var value = TryParseNumber(tokens[c]);
                if (value is null)
                {
                    warnings.Add($"Zeile {r + 1}, Spalte {c + 1} ('{tokens[c].Trim()}') ist keine Zahl - Zeile übersprungen.");
                    ok = false;
                    break;
                }
                parsed[c] = value.Value;
            }
            if (!ok) continue;

            for (var c = 0; c < columnCount; c++)
                columns[c].Add(parsed[c]);
        }

        var result = new List<(string, List<double>)>();
        for (var c = 0; c < columnCount; c++)
            result.Add((names[c], columns[c]));

        return new CavityParseResult
        {
            Cavities = result,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Returns null when the trimmed token is not accepted as a measurement value.
    /// </summary>
    internal static double? TryParseNumber(string token)
    {
        token = token.Trim();

        return MeasurementValueParser.TryParse(token, out var value) ? value : null;
    }
}
