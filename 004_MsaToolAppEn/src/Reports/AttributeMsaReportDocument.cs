/*
 * Builds a landscape QuestPDF document for an attribute (Type 3) measurement system study from the
 * view model's study data and a computed AttributeMsaResult. A single page template holds a header
 * with branding and the report number, and a footer with the creation time and the page count. The
 * content flows in this order: study metadata, a metric table, an overall assessment box and a
 * deviation box when the result is critical. After those come two gauge charts, a per-appraiser
 * bar chart and a per-part detail table. A forced page break then starts a closing section with
 * the repeated assessment, a narrative and the signature block. Appraiser numbers are turned into
 * names through vm.GetAppraiserDisplayName everywhere they appear; the caller renders the returned
 * IDocument.
 */
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.ViewModels;
using MsaTool.Core.AttributeMsa;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.En.Reports;

public static class AttributeMsaReportDocument
{
    /// <summary>
    /// Returns the composed document without writing any output. A null branding value is passed
    /// unchanged to ReportBrandingHeader.AddTo.
    /// </summary>
    public static IDocument Build(AttributeMsaViewModel vm, AttributeMsaResult result,
        int reportNumber, CompanyBranding? branding)
    {
        // The names follow the order of result.AppraiserResults, so they match the per-appraiser
        // rows below; an empty list yields an empty "Appraisers:" entry.
        var appraiserNames = string.Join(", ",
            result.AppraiserResults.Select(a => vm.GetAppraiserDisplayName(a.OperatorNumber)));

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 is about 842 × 595 pt, and 1.2 cm margins take about 34 pt per
                // side. That leaves roughly 774 pt of width, so the 700 pt charts and the 680 pt
                // release block below fit without scaling.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // The header is drawn on every page, so the report number and gage identity repeat
                // on each sheet.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        ReportBrandingHeader.AddTo(row, branding);
                        // D6 pads the number with zeros to six digits, e.g. 42 becomes
                        // "EN-000042"; a larger number is printed in full.
                        row.RelativeItem().AlignRight().Text($"Q-Report: EN-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    col.Item().PaddingTop(18).Text("Attribute Measurement System Analysis (Type 3) - MSA3 Report").FontSize(18).Bold();
                    col.Item().PaddingTop(6).Text("Gage: " + vm.Pruefmittel + "  |  No. " + vm.PruefmittelNummer).FontSize(13).Bold().FontColor(Colors.Blue.Darken3);
                    col.Item().PaddingTop(1).Text($"measured on part: {vm.Bauteil} - {vm.Merkmal} ({vm.Teilenummer})").FontSize(9).FontColor(Colors.Grey.Darken2).Italic();
                    col.Item().PaddingTop(4).LineHorizontal(1);
                });

                page.Content().PaddingTop(4).Column(col =>
                {
                    // Three relative items with no weights split the row into equal thirds: gage,
                    // part and study data.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("Gage").Bold().FontColor(Colors.Blue.Darken3);
                            col.Item().Text("Gage: " + vm.Pruefmittel);
                            col.Item().Text("Gage No.: " + vm.PruefmittelNummer);
                            // The resolution always shows four decimals, e.g. 0.01 prints as
                            // "0.0100".
                            col.Item().Text($"Resolution: {vm.Aufloesung:0.0000}");
                            col.Item().Text("Calibration Certificate: " + vm.Kalibrierzertifikat);
                        });
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("Part / Study").Bold();
                            col.Item().Text("Part: " + vm.Bauteil);
                            col.Item().Text("Characteristic: " + vm.Merkmal);
                            col.Item().Text("Part Number: " + vm.Teilenummer);
                            col.Item().Text($"Parts (p) / Appraisers (o) / Reps (r): {vm.PartCount} / {vm.OperatorCount} / {vm.RepetitionCount}");
                        });
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("Study").Bold();
                            col.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}");
                            col.Item().Text("Created By: " + vm.Ersteller);
                            col.Item().Text("Department: " + vm.Abteilung);
                            col.Item().Text("Appraisers: " + appraiserNames);
                        });
                    });

                    col.Item().PaddingTop(20).Row(row =>
                    {
                        row.AutoItem().Text("Result").FontSize(14).Bold();
                        // The colour is chosen in this order: green if IsFullyGood, else red if
                        // IsCritical, else orange. Because IsFullyGood is tested first, green wins
                        // if both flags are set. The two assessment boxes below use the same rule.
                        row.RelativeItem().AlignRight().AlignMiddle().Text(AttributeMsaLabels.SuitabilityText(result.Suitability))
                            .FontSize(12).Bold()
                            .FontColor(result.IsFullyGood ? Colors.Green.Darken2 :
                                       result.IsCritical ? Colors.Red.Darken2 : Colors.Orange.Darken3);
                    });

                    // Column widths are relative (2.4 : 1.1 : 1.5), so the metric name column
                    // takes about 48 % of the table width.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2.4f);
                            columns.RelativeColumn(1.1f);
                            columns.RelativeColumn(1.5f);
                        });

                        // These local helpers each append the next cell. QuestPDF fills cells left
                        // to right and row by row, so every metric must add exactly three cells or
                        // all later rows shift.
                        void HeaderCell(string text)
                            => table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).Padding(6).Text(text).Bold();
                        void RowCell(string text)
                            => table.Cell().Border(0.75f).Padding(6).Text(text);
                        void StatusCell(string text)
                            => table.Cell().Background(Colors.Blue.Lighten5).Border(0.75f).Padding(6).Text(text).Bold();

                        HeaderCell("Metric"); HeaderCell("Value"); HeaderCell("Assessment");

                        RowCell("Overall Agreement (Score vs Attribute)");
                        // The "0.0%" format multiplies by 100, so the result percentages are
                        // fractions; e.g. 0.925 prints as "92.5%".
                        StatusCell($"{result.OverallAgreementPercent:0.0%}");
                        RowCell(AttributeMsaLabels.AgreementText(result.AgreementCategory));

                        RowCell("Overall Repeatability");
                        StatusCell($"{result.OverallRepeatabilityPercent:0.0%}");
                        RowCell(AttributeMsaLabels.RepeatabilityText(result.RepeatabilityCategory));

                        RowCell("Kappa Overall (vs. Reference, chance-corrected)");
                        StatusCell(FormatKappa(result.OverallKappaVsReference));
                        RowCell(AttributeMsaLabels.KappaText(result.KappaCategory));

                        // Each appraiser adds three rows whose assessment cell is an empty
                        // RowCell. This keeps the three-cell rhythm of the grid intact.
                        foreach (var a in result.AppraiserResults)
                        {
                            var name = vm.GetAppraiserDisplayName(a.OperatorNumber);
                            RowCell("  of which " + name + " - Agreement"); StatusCell($"{a.AgreementPercent:0.0%}"); RowCell("");
                            RowCell("  of which " + name + " - Repeatability"); StatusCell($"{a.RepeatabilityPercent:0.0%}"); RowCell("");
                            RowCell("  of which " + name + " - Kappa"); StatusCell(FormatKappa(a.KappaVsReference)); RowCell("");
                        }
                    });

                    // EnsureSpace(60) moves the whole box to the next page if less than 60 pt
                    // remain. This keeps the heading and its summary line together.
                    col.Item().PaddingTop(14).EnsureSpace(60).Background(result.IsFullyGood ? Colors.Green.Lighten4 :
                                       result.IsCritical ? Colors.Red.Lighten4 : Colors.Orange.Lighten4)
                        .Padding(12)
                        .Column(col =>
                        {
                            col.Item().Text("OVERALL ASSESSMENT: " + AttributeMsaLabels.OverallStatusText(result))
                                .FontSize(13).Bold();
                            col.Item().PaddingTop(4).Text($"Agreement: {AttributeMsaLabels.AgreementText(result.AgreementCategory)}  |  Repeatability: {AttributeMsaLabels.RepeatabilityText(result.RepeatabilityCategory)}  |  Kappa: {FormatKappa(result.OverallKappaVsReference)} ({AttributeMsaLabels.KappaText(result.KappaCategory)})")
                                .FontSize(11);
                        });

                    // The deviation box appears only for a critical result. If AbweichungMassnahme
                    // is null, empty or whitespace, a prompt to record a reference is printed
                    // instead.
                    if (result.IsCritical)
                    {
                        col.Item().PaddingTop(10).Background(Colors.Red.Lighten5).Border(0.75f).BorderColor(Colors.Red.Darken1).Padding(10).Column(inner =>
                        {
                            inner.Item().Text("Deviation / Corrective Action").Bold().FontSize(10);
                            inner.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme) ? "Not yet recorded - please add a deviation/action reference (e.g. 8D no.) in Setup." : vm.AbweichungMassnahme);
                        });
                    }

                    // Two 90 pt gauges plus their paddings and the heading need a little over 200
                    // pt. Reserving 220 keeps the whole chart pair on one page.
                    col.Item().PaddingTop(20).EnsureSpace(220).Column(col =>
                    {
                        col.Item().Text("Assessment per AIAG MSA").FontSize(14).Bold();
                        // The same 700 × 90 size goes both to the SVG builder and to the
                        // container, and FitArea scales the SVG into that box.
                        col.Item().PaddingTop(10).AlignCenter().Width(700).Height(90).Svg(
                            AttributeMsaCharts.BuildGaugeSvg(result.OverallAgreementPercent, "Overall Agreement", 700, 90)).FitArea();
                        col.Item().PaddingTop(12).AlignCenter().Width(700).Height(90).Svg(
                            AttributeMsaCharts.BuildGaugeSvg(result.OverallRepeatabilityPercent, "Overall Repeatability", 700, 90)).FitArea();
                    });

                    // The reserved 330 pt covers the 300 pt bar chart plus its heading. The name
                    // lookup is handed over as a method group so the chart labels use the same
                    // display names as the tables.
                    col.Item().PaddingTop(24).EnsureSpace(330).Column(col =>
                    {
                        col.Item().Text("Agreement / Repeatability per Appraiser").FontSize(14).Bold();
                        col.Item().PaddingTop(10).AlignCenter().Width(700).Height(300).Svg(
                            AttributeMsaCharts.BuildAppraiserBarChartSvg(result, vm.GetAppraiserDisplayName, 700, 300)).FitArea();
                    });

                    col.Item().PaddingTop(20).EnsureSpace(200).Column(col =>
                    {
                        col.Item().Text("Detail per Part and Appraiser").FontSize(12).Bold();
                        // Six relative columns; the two appraiser-result columns are widest
                        // because they hold the joined trial list.
                        col.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(0.7f);
                                columns.RelativeColumn(0.9f);
                                columns.RelativeColumn(1.6f);
                                columns.RelativeColumn(1.6f);
                                columns.RelativeColumn(1.1f);
                                columns.RelativeColumn(1.1f);
                            });

                            void HeaderCell(string text)
                                => table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).PaddingVertical(3).PaddingHorizontal(5).Text(text).Bold().FontSize(8);
                            // When warn is true the text turns red. The detail loop sets it for
                            // every "no" in the two check columns.
                            void RowCell(string text, bool warn = false)
                                => table.Cell().Border(0.5f).PaddingVertical(2).PaddingHorizontal(5).Text(text).FontSize(8)
                                    .FontColor(warn ? Colors.Red.Darken2 : Colors.Black);

                            HeaderCell("Part"); HeaderCell("Reference"); HeaderCell("Appraiser");
                            HeaderCell("Repetitions"); HeaderCell("Self-Consistent"); HeaderCell("Matches Reference");

                            // The rows are sorted by part, then by appraiser, regardless of the
                            // order of PartRows. E.g. (2,1), (1,2), (1,1) print as (1,1), (1,2),
                            // (2,1).
                            foreach (var row in result.PartRows
                                         .OrderBy(r => r.PartNumber)
                                         .ThenBy(r => r.OperatorNumber))
                            {
                                RowCell($"{row.PartNumber}");
                                RowCell(row.Reference ? "Pass" : "Fail");
                                RowCell(vm.GetAppraiserDisplayName(row.OperatorNumber));
                                // Every trial of the row is listed in stored order, e.g. "Pass /
                                // Fail / Pass"; a row with no trials gives an empty cell.
                                RowCell(string.Join(" / ", row.Trials.Select(t => t ? "Pass" : "Fail")));
                                RowCell(row.IsSelfConsistent ? "yes" : "no", warn: !row.IsSelfConsistent);
                                RowCell(row.MatchesReference ? "yes" : "no", warn: !row.MatchesReference);
                            }
                        });
                    });

                    // The forced break makes the closing assessment, narrative and release block
                    // always start on a fresh page.
                    col.Item().PageBreak();

                    // Repeats the earlier assessment box so the closing page can be read on its
                    // own.
                    col.Item().EnsureSpace(60).Background(result.IsFullyGood ? Colors.Green.Lighten4 :
                                       result.IsCritical ? Colors.Red.Lighten4 : Colors.Orange.Lighten4)
                        .Padding(12)
                        .Column(col =>
                        {
                            col.Item().Text("OVERALL ASSESSMENT: " + AttributeMsaLabels.OverallStatusText(result))
                                .FontSize(13).Bold();
                            col.Item().PaddingTop(4).Text($"Agreement: {AttributeMsaLabels.AgreementText(result.AgreementCategory)}  |  Repeatability: {AttributeMsaLabels.RepeatabilityText(result.RepeatabilityCategory)}  |  Kappa: {FormatKappa(result.OverallKappaVsReference)} ({AttributeMsaLabels.KappaText(result.KappaCategory)})")
                                .FontSize(11);
                        });

                    // The narrative text gets the same name resolver, so appraiser names match the
                    // tables and charts.
                    col.Item().PaddingTop(10).Text(AttributeMsaNarrative.SuitabilityNarrative(result, vm.GetAppraiserDisplayName)).FontSize(11);

                    // The release block is centred at 680 pt wide. Two equal columns are separated
                    // by a fixed 60 pt gap, both in the title row and in the signature row.
                    col.Item().PaddingTop(40).AlignCenter().Width(680).Column(col =>
                    {
                        col.Item().AlignCenter().Text("Document Release").FontSize(16).Bold();
                        col.Item().PaddingTop(6).LineHorizontal(1);

                        col.Item().PaddingTop(28).Row(row =>
                        {
                            row.RelativeItem().Text("Release").FontSize(13).Bold();
                            row.ConstantItem(60);
                            row.RelativeItem().Text("Release (Quality Manager)").FontSize(13).Bold();
                        });

                        col.Item().PaddingTop(18).Row(row =>
                        {
                            row.RelativeItem().Column(inner =>
                            {
                                // Both sides use a fixed 58 pt height, so the signature lines
                                // under them stay level. The left side is prefilled with the
                                // creator and the study date; the right side holds blank lines for
                                // the manager's name.
                                inner.Item().Height(58).Column(col =>
                                {
                                    col.Item().Text("Created / Reviewed By").Bold().FontSize(9);
                                    col.Item().PaddingTop(6).Text(vm.Ersteller).FontSize(11);
                                    col.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}").FontSize(10);
                                });
                                inner.Item().PaddingTop(6).LineHorizontal(1);
                                inner.Item().PaddingTop(3).Text("Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            row.ConstantItem(60);
                            row.RelativeItem().Column(inner =>
                            {
                                inner.Item().Height(58).Column(col =>
                                {
                                    col.Item().PaddingTop(30).LineHorizontal(1);
                                    col.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                inner.Item().PaddingTop(6).LineHorizontal(1);
                                inner.Item().PaddingTop(3).Text("Date, Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });

                        // This closing line restates the gage, part and study date, so the
                        // signature page can still be identified if it is separated from the rest.
                        col.Item().PaddingTop(28).AlignCenter().Text(
                            $"Gage: {vm.Pruefmittel} ({vm.PruefmittelNummer})  |  Part: {vm.Bauteil} - {vm.Merkmal}  |  Study Date: {vm.Datum:yyyy-MM-dd}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                page.Footer().Row(row =>
                {
                    // DateTime.Now gives the local time when the footer is composed. It is
                    // separate from the study date shown elsewhere.
                    row.RelativeItem().Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    row.RelativeItem().AlignRight().Text(t =>
                    {
                        // CurrentPageNumber and TotalPages are filled in by QuestPDF during
                        // layout, producing text such as "Page 2 of 3".
                        t.Span("Page ").FontSize(8); t.CurrentPageNumber().FontSize(8); t.Span(" of ").FontSize(8); t.TotalPages().FontSize(8);
                    });
                });
            });
        });
    }

    private const string InOrder = "Pass";
    private const string NotInOrder = "Fail";
    /// <summary>
    /// Kappa is shown with three decimals, e.g. 0.8 becomes "0.800" and -0.05 becomes "-0.050". A
    /// missing value prints "n/a", both in the tables and in the assessment lines.
    /// </summary>
    internal static string FormatKappa(double? kappa) => kappa.HasValue ? kappa.Value.ToString("0.000") : "n/a";
}
