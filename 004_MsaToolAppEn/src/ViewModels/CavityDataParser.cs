using System.Text.RegularExpressions;
using MsaTool.App.Shared.Validation;

namespace MsaTool.App.En.ViewModels;

/// <summary>Result of parsing a cavity table.</summary>
public sealed record CavityParseResult
{
    public required IReadOnlyList<(string Name, List<double> Values)> Cavities { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
}

/// <summary>
/// Shapes pasted text into a rectangular matrix - cavities as columns, one sampled
/// part per row. Deliberately liberal in what it accepts (tabs, semicolons, spaces,
/// decimal point or comma) and strict about what it rejects: rows whose values do
/// not all parse as numbers are skipped with a warning rather than guessed.
/// </summary>
public static class CavityDataParser
{
    /// <summary>
    /// Shapes raw pasted text into a matrix - cavities as columns, parts as rows.
    /// - Several values per line/separator (tab, semicolon, whitespace) == multiple
    ///   cavities; a single value per row == one cavity.
    /// - Cavity names may appear in an optional header row (tokens that are not
    ///   numbers, e.g. "Cav 1"/"Cav 2") and are reused; otherwise automatic N1..Nk.
    /// - Rows with the wrong number of values or a value that is not a number are
    ///   skipped and reported in the warnings.
    /// </summary>
    public static CavityParseResult Parse(string text)
    {
        var warnings = new List<string>();

        // Any line ending splits rows. Blank lines are dropped, so row numbers in warnings count
        // only non-empty lines.
        var lines = text
            .Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        if (lines.Count == 0)
        {
            // Empty or whitespace-only text yields no cavities and no warnings.
            return new CavityParseResult { Cavities = [], Warnings = warnings };
        }

        // One tab anywhere switches every line to tab-only splitting, so spaces inside a cell such
        // as "Cav 1" stay one token.
        var useTab = lines.Any(l => l.Contains('\t'));
        string[] SplitLine(string line) => useTab ? line.Split('\t') : Regex.Split(line, @"\s+|;");

        var tokenRows = lines.Select(SplitLine).ToList();
        // Rows with an empty token, e.g. from "; " or a doubled tab, do not vote on the column
        // count.
        var tokenCounts = tokenRows.Where(tokens => tokens.Length > 0 && tokens.All(t => t.Length > 0)).Select(t => t.Length).ToList();
        // The most frequent token count wins; on a tie the count seen first wins. Example: rows of
        // 4, 4 and 3 tokens give 4. With no voting rows, the first line decides.
        var cavityCount = tokenCounts.Count > 0
            ? tokenCounts.GroupBy(x => x).OrderByDescending(g => g.Count()).First().Key
            : tokenRows[0].Length;

        // Name row present if its cells cannot all be measurement values.
        var first = tokenRows[0];
        var firstRowNumeric = first.Length > 0 && first.All(t => double.TryParse(t, out _));
        var names = new string[cavityCount];
        int firstDataRow;

        if (!firstRowNumeric)
        {
            // First-row tokens become names only if their count matches; an empty token falls back
            // to N1..Nk.
            if (first.Length == cavityCount)
            {
                for (var i = 0; i < cavityCount; i++)
                {
                    var n = first[i].Trim();
                    names[i] = n.Length > 0 ? n : $"N{(i + 1)}";
                }
            }
            else
            {
                for (var i = 0; i < cavityCount; i++)
                {
                    names[i] = $"N{(i + 1)}";
                }

                warnings.Add($"Header row ('{lines[0]}') could not be unambiguously split into {cavityCount} columns - cavities automatically named N1..N{cavityCount}.");
            }

            // The first row is consumed here and never read as data.
            firstDataRow = 1;
        }
        else
        {
            for (var i = 0; i < cavityCount; i++)
            {
                names[i] = $"N{(i + 1)}";
            }

            // Row 0 is read as data and names are always N1..Nk.
            firstDataRow = 0;
        }

        var cols = new List<double>[cavityCount];

        for (var i = 0; i < cavityCount; i++)
        {
            cols[i] = [];
        }

        for (var r = firstDataRow; r < lines.Count; r++)
        {
            var tokens = tokenRows[r];

            // A row with the wrong count is skipped whole, so all columns keep the same length.
            if (tokens.Length != cavityCount)
            {
                warnings.Add($"Row {r + 1}: {tokens.Length} instead of {cavityCount} values - row skipped.");
                continue;
            }

            // Values are buffered and appended only once every cell parses, so one bad cell cannot
            // leave columns ragged.
            var values = new double[cavityCount];
            var ok = true;

            for (var c = 0; c < cavityCount; c++)
            {
                var v = TryParseValue(tokens[c]);

                if (v is null)
                {
                    warnings.Add($"Row {r + 1}, column {c + 1} ('{tokens[c].Trim()}') is not a number - row skipped.");
                    ok = false;
                    break;
                }

                values[c] = v.Value;
            }

            if (!ok)
            {
                continue;
            }

            for (var c = 0; c < cavityCount; c++)
            {
                cols[c].Add(values[c]);
            }
        }

        var cavities = new List<(string Name, List<double> Values)>();

        for (var i = 0; i < cavityCount; i++)
        {
            cavities.Add((names[i], cols[i]));
        }

        return new CavityParseResult { Cavities = cavities, Warnings = warnings };
    }

    /// <summary>Parses one measurement value locale-tolerantly (decimal point or comma).</summary>
    internal static double? TryParseValue(string token)
        => MeasurementValueParser.TryParse(token.Trim(), out var value) ? value : null;
}
