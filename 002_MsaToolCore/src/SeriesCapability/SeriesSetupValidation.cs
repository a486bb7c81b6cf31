/*
 * Checks the values-per-round count and builds the German error text naming the rejected value.
 */
namespace MsaTool.Core.SeriesCapability;

public static class SeriesSetupValidation
{
    public const int MinSampleGroupSize = 1;
    public const int MaxSampleGroupSize = 10;

    /// <summary>
    /// The two branches together accept 1 through 10; 0, negatives and 11 fail.
    /// </summary>
    public static bool IsValidSampleGroupSize(int sampleGroupSize)
        => sampleGroupSize is 1 || sampleGroupSize is >= 2 and <= MaxSampleGroupSize;

    public static string InvalidSampleGroupSizeMessage(int sampleGroupSize)
        => $"Ungültige Werteanzahl je Messrunde ({sampleGroupSize}). Zulässig sind 1 oder 2 bis {MaxSampleGroupSize}.";
}
