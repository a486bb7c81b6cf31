using MsaTool.Core.GageRR;

namespace MsaTool.App.En.Common;

/// <summary>
/// English texts for the Gage R&amp;R ratings. In every mapping, an enum value without a case
/// renders as "-".
/// </summary>
public static class Msa2Labels
{
    public static string RatingText(GageRRRatingCategory category) => category switch
    {
        GageRRRatingCategory.Capable => "Acceptable",
        GageRRRatingCategory.ConditionallyCapable => "Conditionally Acceptable",
        GageRRRatingCategory.NotCapable => "Not Acceptable",
        _ => "-"
    };

    /// <summary>Follows the rating text, e.g. "Acceptable (based on %Tolerance)".</summary>
    public static string RatingBasisText(GageRRRatingBasis basis) => basis switch
    {
        GageRRRatingBasis.Tolerance => "(based on %Tolerance)",
        GageRRRatingBasis.StudyVar => "(based on %StudyVar)",
        _ => "-"
    };

    public static string StudyVarRatingText(GageRRStudyVarRatingCategory category) => category switch
    {
        GageRRStudyVarRatingCategory.Good => "Acceptable",
        GageRRStudyVarRatingCategory.Conditional => "Conditionally Acceptable",
        GageRRStudyVarRatingCategory.NotSuitable => "Not Acceptable",
        _ => "-"
    };
}
