using MsaTool.Core.GageRR;

namespace MsaTool.App.Common;

/// <summary>
/// Deutsche Texte der Gage-R&amp;R-Bewertung: VDA-Bewertung nach %P/TV (bzw. %StudyVar ohne
/// Toleranz) und AIAG-Bewertung nach %StudyVar. Werte ohne eigenen Text ergeben "-".
/// </summary>
public static class Msa2Labels
{
    public static string RatingText(GageRRRatingCategory category) => category switch
    {
        GageRRRatingCategory.Capable => "FÄHIG",
        GageRRRatingCategory.ConditionallyCapable => "BEDINGT FÄHIG",
        GageRRRatingCategory.NotCapable => "NICHT FÄHIG",
        _ => "-",
    };

    public static string RatingBasisText(GageRRRatingBasis basis) => basis switch
    {
        GageRRRatingBasis.Tolerance => "(nach %P/TV)",
        GageRRRatingBasis.StudyVar => "(nach %StudyVar, keine Toleranz angegeben)",
        _ => "-",
    };

    public static string StudyVarRatingText(GageRRStudyVarRatingCategory category) => category switch
    {
        GageRRStudyVarRatingCategory.Good => "geeignet (≤ 10 %)",
        GageRRStudyVarRatingCategory.Conditional => "bedingt geeignet (10-30 %)",
        GageRRStudyVarRatingCategory.NotSuitable => "nicht geeignet (> 30 %)",
        _ => "-",
    };
}
