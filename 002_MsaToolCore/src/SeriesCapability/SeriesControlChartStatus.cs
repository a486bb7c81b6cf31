/*
 * Two control chart states for a series: Einlaufphase and Eingefroren.
 */
namespace MsaTool.Core.SeriesCapability;

public enum SeriesControlChartStatus
{
    Einlaufphase,

    Eingefroren,
}
