/*
 * Lays out a report header in one relative slot of a QuestPDF row: an optional logo beside the
 * company name and address, with the name falling back to a fixed title when blank.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MsaTool.App.Administration;

namespace MsaTool.App.Reports;

/// <summary>
/// QuestPDF header helper: renders the configured logo + company details in
/// the right half of a <see cref="RowDescriptor"/>.
/// </summary>
internal static class ReportBrandingHeader
{
    public static void AddTo(RowDescriptor row, CompanyBranding branding)
    {
        row.RelativeItem(1).Row(inner =>
        {
            if (branding.LogoBytes is not null)
            {
                // FitArea scales the logo to fit within the 60-wide, 44-high box.
                inner.ConstantItem(60).MaxHeight(44).Image(branding.LogoBytes).FitArea();
            }

            // The left padding applies only when a logo is drawn, so the text stays flush left
            // without one.
            inner.RelativeItem(1).AlignMiddle().PaddingLeft(branding.LogoBytes is not null ? 10 : 0).Column(c =>
            {
                c.Item().Text(string.IsNullOrWhiteSpace(branding.Firmenname) ? "QM-Toolbox" : branding.Firmenname)
                    .FontSize(12).Bold().FontColor(Colors.Grey.Darken3);
                if (!string.IsNullOrWhiteSpace(branding.Adresse))
                {
                    c.Item().Text(branding.Adresse).FontSize(8).FontColor(Colors.Grey.Darken1);
                }
            });
        });
    }
}
