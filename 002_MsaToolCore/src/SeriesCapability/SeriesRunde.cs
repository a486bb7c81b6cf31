/*
 * Splits an ordered list of measurement points into rounds: each run of adjacent points sharing a
 * timestamp becomes one round that holds their values in order, with the cavity numbers dropped.
 */
namespace MsaTool.Core.SeriesCapability;

public static class SeriesRoundGrouper
{
    public static IReadOnlyList<SeriesRunde> GruppiereRunden(IReadOnlyList<SeriesMeasurementPoint> punkte)
    {
        var result = new List<SeriesRunde>();
        var index = 0;
        while (index < punkte.Count)
        {
            var zeitpunkt = punkte[index].Zeitpunkt;
            var values = new List<double>();
            // Only adjacent points merge, so equal timestamps separated by another time form two
            // rounds.
            while (index < punkte.Count && punkte[index].Zeitpunkt == zeitpunkt)
            {
                values.Add(punkte[index].Wert);
                index++;
            }
            result.Add(new SeriesRunde { Zeitpunkt = zeitpunkt, Werte = values });
        }
        return result;
    }
}

public sealed record SeriesRunde
{
    public required DateTime Zeitpunkt { get; init; }

    public required IReadOnlyList<double> Werte { get; init; }
}
