using System.Globalization;
using System.Windows.Controls;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.En.Common;

/// <summary>
/// Checks the number of values per round as Core does (SeriesSetupValidation: 1, or 2 to 10) and
/// gives the English twin of Core's message.
/// </summary>
public sealed class SampleGroupSizeValidationRule : ValidationRule
{
    public static string InvalidValueMessage(int sampleGroupSize)
        => $"Invalid number of values per round ({sampleGroupSize}). Allowed are 1 or 2 to {SeriesSetupValidation.MaxSampleGroupSize}.";

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (!int.TryParse(Convert.ToString(value, cultureInfo), NumberStyles.Integer, cultureInfo, out var sampleGroupSize))
        {
            return new ValidationResult(false, $"Please enter a whole number (1 or 2 to {SeriesSetupValidation.MaxSampleGroupSize}).");
        }

        return SeriesSetupValidation.IsValidSampleGroupSize(sampleGroupSize)
            ? ValidationResult.ValidResult
            : new ValidationResult(false, InvalidValueMessage(sampleGroupSize));
    }
}
