/*
 * Two chart types for series capability: EinzelwertImr and GruppeXbarR.
 */
namespace MsaTool.Core.SeriesCapability;

public enum SeriesChartTyp
{

    EinzelwertImr,

    GruppeXbarR,
}
