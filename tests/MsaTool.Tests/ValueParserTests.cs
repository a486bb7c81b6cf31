/*
 * Checks that the measurement and integer parsers accept only an optionally signed run of ASCII
 * digits with surrounding spaces, rejecting everything else.
 */
using MsaTool.App.Shared.Validation;

namespace MsaTool.Tests;

public sealed class ValueParserTests
{
    /// <summary>
    /// Comma and dot both act as decimal separator, so "1,234" is 1.234; exponents, grouping and
    /// missing digits on either side fail.
    /// </summary>
    [Theory]
    [InlineData("1,5", 1.5)]
    [InlineData(" -2.25 ", -2.25)]
    [InlineData("+10", 10.0)]
    [InlineData("1,234", 1.234)]
    [InlineData("1.000,5", null)]
    [InlineData("1e3", null)]
    [InlineData(".5", null)]
    [InlineData("5.", null)]
    [InlineData("", null)]
    [InlineData("١,٥", null)]
    public void Messwert(string text, double? erwartet)
    {
        Assert.Equal(erwartet is not null, MeasurementValueParser.TryParse(text, out var wert));
        if (erwartet is not null) Assert.Equal(erwartet.Value, wert);
    }

    [Theory]
    [InlineData(" +42 ", 42)]
    [InlineData("-7", -7)]
    [InlineData("4.0", null)]
    [InlineData("2147483648", null)]
    [InlineData("١٢", null)]
    [InlineData(null, null)]
    public void Ganzzahl(string? text, int? erwartet)
    {
        Assert.Equal(erwartet is not null, IntegerValueParser.TryParse(text, out var wert));
        // On failure, null input included, the out value must be 0.
        Assert.Equal(erwartet ?? 0, wert);
    }
}
