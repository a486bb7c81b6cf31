/*
 * Builds a landscape A4 QuestPDF report for an attribute capability study from the view model, the
 * computed AttributeCapabilityResult, a report number and branding data. Build is the only entry
 * point; it nests header, content and footer lambdas, and the content column is laid out in
 * reading order: study data, MSA status boxes, the results table, notes on the defect estimate,
 * the overall assessment, the stability section and the subgroup table. A page break then starts
 * the release page, which repeats the assessment banner and adds the deviation box and signature
 * block. The assessment text and colour are computed once inside the content lambda and shared by
 * both banners, so the two always match.
 */
using System.Linq;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.ViewModels;
using MsaTool.Core.AttributeCapability;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Stateless static holder; every value used comes from the Build arguments, apart from the current
/// clock time in the footer.
/// </summary>
public static class AttributeCapabilityReportDocument
{
    /// <summary>
    /// Returns the composed document without generating a file. reportNumber is printed
    /// zero-padded, so 42 appears as "EN-000042".
    /// </summary>
    public static IDocument Build(AttributeCapabilityViewModel vm, AttributeCapabilityResult result, int reportNumber, CompanyBranding branding)
    {
        // Computed once and reused in the Method column and the results table; any method other
        // than Binomial gets the Poisson wording.
        var methodLabel = result.Method == AttributeCapabilityMethod.Binomial
            ? "Binomial (each part is assessed exactly once)"
            : "Poisson (a part can have multiple defects)";

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 with 1.2 cm margins on every side; the 10 pt default applies
                // wherever a text call sets no FontSize of its own.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // QuestPDF draws the page header on every page, so the branding, report number and
                // title repeat on the release page.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // The branding helper adds its items to this row first; the report number
                        // is added afterwards, right-aligned within its own relative share of the
                        // width.
                        ReportBrandingHeader.AddTo(row, branding);
                        // The D6 format pads to at least six digits; larger numbers print in full,
                        // so 1234567 stays seven digits.
                        row.RelativeItem().AlignRight().Text($"Q-Report: EN-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
                    });

                    col.Item().PaddingTop(18).Text("Attribute Process/Machine Capability - Report").FontSize(18).Bold();
                    col.Item().PaddingTop(1).Text("Machine/Line: " + vm.Maschine).FontSize(9).Italic().FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(2).LineHorizontal(1);
                });

                page.Content().PaddingTop(10).PaddingBottom(8).Column(col =>
                {
                    // Three equal relative columns side by side: process data, study data and
                    // method data.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Process Data").Bold();
                            c.Item().Text("Machine/Line: " + vm.Maschine);
                            c.Item().Text("Part: " + vm.Bauteil);
                            c.Item().Text("Characteristic: " + vm.Merkmal);
                            c.Item().Text("Part Number: " + vm.Teilenummer);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Study").Bold();
                            c.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}");
                            c.Item().Text("Created By: " + vm.Ersteller);
                            c.Item().Text("Department: " + vm.Abteilung);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Method").Bold();
                            c.Item().Text(methodLabel).FontSize(9);
                            c.Item().Text($"Subgroups: {result.Subgroups.Count}");
                            // Two decimals: a requirement of 1.333 prints as "1.33".
                            c.Item().Text($"Requirement: {result.RequiredIndex:0.00}");
                        });
                    });

                    // The three MSA boxes are tested independently, so each whose condition holds
                    // adds its own box, one after another.
                    if (vm.ShowMsaPendingWarning)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Orange.Lighten4)
                           .Border(0.75f).BorderColor(Colors.Orange.Darken2)
                           .Padding(10)
                           .Text("Note: according to the Process Wizard, the Measurement System Analysis (MSA) for this characteristic has not yet been performed/approved - this report is therefore only preliminary (AIAG order: MSA -> Stability -> Capability).")
                           .FontSize(9).Bold();
                    }

                    if (vm.ShowMsaDoneConfirmation)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Green.Lighten4)
                           .Border(0.75f).BorderColor(Colors.Green.Darken2)
                           .Padding(10)
                           .Text("MSA already performed and approved according to the Process Wizard.")
                           .FontSize(9).Bold();
                    }

                    // Depends only on MsaDoneAtEntry being null, regardless of the two display
                    // flags checked above.
                    if (vm.MsaDoneAtEntry is null)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Grey.Lighten3)
                           .Border(0.75f).BorderColor(Colors.Grey.Darken1)
                           .Padding(10)
                           .Text("MSA status not specified - this report is therefore preliminary.")
                           .FontSize(9).Bold();
                    }

                    col.Item().PaddingTop(20).Text("Result").FontSize(14).Bold();
                    // The 2:1:2:1 column ratios put two label/value pairs on each row; QuestPDF
                    // fills cells left to right in call order, so the eight pairs below make four
                    // rows.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                        });

                        // Local helpers capture the table. Label cells are plain and bordered;
                        // value cells are shaded and bold.
                        void LabelCell(string text) =>
                            table.Cell().Border(0.75f).Padding(6).Text(text);
                        void ValueCell(string text) =>
                            table.Cell().Background(Colors.Blue.Lighten5).Border(0.75f).Padding(6).Text(text).Bold();

                        LabelCell("Total Inspected");
                        ValueCell($"{result.TotalInspected}");
                        LabelCell("Total Defects");
                        ValueCell($"{result.TotalDefects}");
                        LabelCell("Defect Rate");
                        // The percent format multiplies by 100: a DefectRate of 0.0123 prints as
                        // "1.2300%".
                        ValueCell($"{result.DefectRate:0.0000%}");
                        LabelCell("PPM");
                        // PPM is rounded to a whole number, so 12345.6 prints as "12346".
                        ValueCell($"{result.Ppm:0}");
                        LabelCell("Sigma Level (Z-Bench)");
                        ValueCell($"{result.ZBench:0.000}");
                        LabelCell("Cpk Equivalent");
                        ValueCell($"{result.CpkEquivalent:0.000}");
                        LabelCell("Requirement");
                        ValueCell($"{result.RequiredIndex:0.00}");
                        // The method text goes into a label-styled cell, which completes the
                        // fourth row of the grid.
                        LabelCell("Method");
                        LabelCell(methodLabel);
                    });

                    // Because of the else-if, the zero-defect and all-defective notes never both
                    // appear, and the zero-defect case is checked first.
                    if (result.IsZeroDefectEstimate)
                    {
                        col.Item().PaddingTop(8).Background(Colors.Blue.Lighten5).Padding(8)
                           .Text("Note: 0 defects observed - the sigma level is based on the 95% confidence upper bound of the defect rate, not on the mathematically undefined point estimate (Phi^-1(1) would be infinite). This is a conservative, not an \"infinitely good\", metric.")
                           .FontSize(8).Italic();
                        // The pattern match succeeds only when the nullable upper bound has a
                        // value; otherwise only the general zero-defect note is shown.
                        if (result.ZeroDefectUpperBoundPpm is double upperBoundPpm)
                        {
                            col.Item().PaddingTop(4).Background(Colors.Blue.Lighten5).Padding(8)
                               .Text($"Specifically: one-sided 95% confidence upper bound of the defect rate = {upperBoundPpm:0.00} PPM.")
                               .FontSize(8).Italic();
                        }

                        // Shown only for a zero-defect result that is still not capable and has a
                        // required sample size. N0 adds the current culture's group separators, so
                        // 3000 prints as "3,000" under English cultures.
                        if (!result.IsCapable && result.RequiredSampleSizeForZeroDefectClaim is int neededSampleSize)
                        {
                            col.Item().PaddingTop(4).Background(Colors.Blue.Lighten5).Padding(8)
                               .Text($"Note: for a requirement of {vm.RequiredIndex:0.00}, at least {neededSampleSize:N0} inspected parts would be needed even with 0 defects (95% confidence) - with {result.TotalInspected:N0} parts inspected, NOT CAPABLE despite 0 defects is therefore statistically correct, not a sign of insufficient quality.")
                               .FontSize(8).Italic();
                        }
                    }
                    else if (result.IsAllDefectiveEstimate)
                    {
                        col.Item().PaddingTop(8).Background(Colors.Orange.Lighten4).Padding(8)
                           .Text("Note: 100% defect rate observed - the sigma level is based on the 95% confidence lower bound of the defect rate.")
                           .FontSize(8).Italic();
                    }

                    // Independent of the estimate notes, so it can appear together with either of
                    // them.
                    if (result.IsSmallSampleWarning)
                    {
                        col.Item().PaddingTop(8).Background(Colors.Grey.Lighten3).Padding(8)
                           .Text("Note: significance is limited due to the small sample size.")
                           .FontSize(8).Italic();
                    }

                    // AIAG attribute capability sheet order: MSA -> Stability -> Capability
                    var controlChart = vm.LastControlChart;
                    // A missing control chart counts as stable, so without a chart the verdict
                    // rests on result.IsCapable alone; the grey box further down marks that case
                    // as preliminary.
                    var chartStable = controlChart is null || controlChart.IsStable;
                    // Overall capability needs both a capable result and a stable chart, or no
                    // chart at all.
                    var overallCapable = result.IsCapable && chartStable;

                    // Three cases: stable and capable, stable and not capable, or unstable. The
                    // unstable case ignores IsCapable and shows the Cpk equivalent next to the
                    // requirement.
                    var statusText = chartStable
                        ? result.IsCapable
                            ? $"CAPABLE (requirement {result.RequiredIndex:0.00} met)"
                            : $"NOT CAPABLE (requirement {result.RequiredIndex:0.00} not met)"
                        : $"UNSTABLE - CAPABILITY ASSESSMENT NOT RELIABLE (Cpk equivalent={result.CpkEquivalent:0.000}, requirement {result.RequiredIndex:0.00})";
                    // The conditional prefix appears only when the overall verdict fails and
                    // conditional release is set; a stable, capable study ignores the flag.
                    var releaseText = !overallCapable && vm.IsConditionalRelease
                        ? "ASSESSMENT: CONDITIONALLY RELEASED - " + statusText
                        : "ASSESSMENT: " + statusText;

                    // Colour priority: orange if unstable, then green if capable, then orange for
                    // a conditional release, otherwise red. For example, a stable study that is
                    // not capable turns red, or orange if IsConditionalRelease is true.
                    var statusColor = !chartStable
                        ? Colors.Orange.Lighten4
                        : result.IsCapable
                            ? Colors.Green.Lighten4
                            : vm.IsConditionalRelease ? Colors.Orange.Lighten4 : Colors.Red.Lighten4;

                    // The first of two identical assessment banners; the second appears on the
                    // release page after the page break.
                    col.Item().PaddingTop(14).Background(statusColor)
                       .Padding(12)
                       .Text(releaseText)
                       .FontSize(14).Bold();

                    if (controlChart is not null)
                    {
                        // The chart label comes from the chart's own Method, not from
                        // result.Method.
                        var chartLabel = controlChart.Method == AttributeCapabilityMethod.Binomial ? "p-Chart" : "u-Chart";
                        // EnsureSpace(180) moves the whole row to the next page when less than 180
                        // points remain. The chart takes two thirds of the width, a 16 pt gap
                        // follows, and the summary takes one third.
                        col.Item().PaddingTop(16).EnsureSpace(180).Row(row =>
                        {
                            row.RelativeItem(2).Column(c =>
                            {
                                c.Item().Text("Stability: Control Chart (" + chartLabel + ")").FontSize(14).Bold();
                                // The SVG is generated at 1200 by 230 and FitArea scales it into
                                // the 130 pt high box while keeping its aspect ratio.
                                c.Item().PaddingTop(4).Height(130).Svg(AttributeCapabilityCharts.BuildAttributeControlChartSvg(controlChart, 1200, 230)).FitArea();
                            });
                            row.ConstantItem(16);
                            row.RelativeItem(1).Column(c =>
                            {
                                c.Item().Text("Assessment").Bold();
                                c.Item().Text($"Center Line: {controlChart.CenterLine:0.0000}");
                                c.Item().Text($"Subgroups: {controlChart.Points.Count}");
                                // Badge colour priority: red when unstable, then grey for
                                // degenerate control limits, otherwise green.
                                c.Item().PaddingTop(6).Background(!controlChart.IsStable ? Colors.Red.Lighten4 : controlChart.HasDegenerateControlLimits ? Colors.Grey.Lighten3 : Colors.Green.Lighten4)
                                   .Padding(8).Text(AttributeControlChartLabels.StatusText(controlChart.StatusCategory)).Bold();
                                // At most the first three violations are printed; any others do
                                // not appear in the report.
                                foreach (var v in controlChart.Violations.Take(3))
                                {
                                    c.Item().PaddingTop(2).Text(AttributeControlChartLabels.FormatViolation(v)).FontSize(7);
                                }
                            });
                        });
                        // Repeats the instability in words below the chart, in addition to the
                        // orange assessment banner above.
                        if (!controlChart.IsStable)
                        {
                            col.Item().PaddingTop(6).Background(Colors.Orange.Lighten4).Padding(8)
                               .Text("Note: the process is NOT stable - the metric remains visible above, but per the assessment does not qualify as a reliable capability statement (AIAG order: MSA -> Stability -> Capability).")
                               .FontSize(8).Italic();
                        }
                    }
                    else
                    {
                        // Reached whenever no control chart is available; the box shows the
                        // current subgroup count next to the stated minimum.
                        col.Item().PaddingTop(10).Background(Colors.Grey.Lighten3)
                           .Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10)
                           .Text($"Stability check (control chart) not performed - requires at least 2 subgroups (available: {result.Subgroups.Count}). " +
                                 "The capability metric above is only preliminary without a stability proof (AIAG order: MSA -> Stability -> Capability).")
                           .FontSize(9).Italic();
                    }

                    // EnsureSpace(150) keeps the heading from being stranded at the foot of a
                    // page, away from the table rows.
                    col.Item().PaddingTop(20).EnsureSpace(150).Column(subgroups =>
                    {
                        subgroups.Item().Text("Subgroups (Days/Shifts)").FontSize(12).Bold();
                        subgroups.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1.5f);
                            });

                            // Static because it captures nothing; Element passes each header
                            // cell's container through this shared styling.
                            static IContainer HeaderCell(IContainer c) =>
                                c.Background(Colors.Grey.Lighten3).Border(0.75f).PaddingVertical(2).PaddingHorizontal(5);

                            void BodyCell(string text) =>
                                table.Cell().Border(0.5f).PaddingVertical(1).PaddingHorizontal(5).Text(text).FontSize(8);

                            // Declared as a table header so QuestPDF repeats it on every page the
                            // subgroup table spans.
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCell).Text("Label").Bold().FontSize(8);
                                header.Cell().Element(HeaderCell).Text("Inspected").Bold().FontSize(8);
                                header.Cell().Element(HeaderCell).Text("Error").Bold().FontSize(8);
                                header.Cell().Element(HeaderCell).Text("Defect Rate").Bold().FontSize(8);
                            });

                            foreach (var subgroup in result.Subgroups)
                            {
                                // A zero inspected count yields 0 instead of dividing by zero; 3
                                // defects in 120 inspected gives 0.025, printed as "2.50%".
                                var rate = subgroup.InspectedCount > 0 ? (double)subgroup.DefectCount / subgroup.InspectedCount : 0d;
                                BodyCell(subgroup.Label);
                                BodyCell($"{subgroup.InspectedCount}");
                                BodyCell($"{subgroup.DefectCount}");
                                BodyCell($"{rate:0.00%}");
                            }
                        });
                    });

                    // Forces the release section onto a fresh page so it can be signed as a page
                    // of its own.
                    col.Item().PageBreak();

                    // Only the pending-MSA box is repeated here; the confirmation and
                    // not-specified boxes appear on the first page only.
                    if (vm.ShowMsaPendingWarning)
                    {
                        col.Item().PaddingBottom(14).Background(Colors.Orange.Lighten4)
                           .Border(0.75f).BorderColor(Colors.Orange.Darken2)
                           .Padding(10)
                           .Text("Note: according to the Process Wizard, the Measurement System Analysis (MSA) for this characteristic has not yet been performed/approved - this report is therefore only preliminary (AIAG order: MSA -> Stability -> Capability).")
                           .FontSize(9).Bold();
                    }

                    // Reuses statusColor and releaseText, so this banner matches the first-page
                    // verdict exactly.
                    col.Item().Background(statusColor)
                       .Padding(12)
                       .Text(releaseText)
                       .FontSize(14).Bold();

                    // The deviation box appears only when the overall verdict fails. A conditional
                    // release gets orange styling and a justification heading; otherwise it is red
                    // with a corrective-action heading.
                    if (!overallCapable)
                    {
                        var approvalBgColor = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                        var approvalBorderColor = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;
                        col.Item().PaddingTop(16).Background(approvalBgColor)
                           .Border(0.75f).BorderColor(approvalBorderColor).Padding(10)
                           .Column(freigabeBox =>
                           {
                               freigabeBox.Item().Text(vm.IsConditionalRelease ? "Justification for Conditional Release" : "Deviation / Corrective Action").Bold().FontSize(10);
                               // An empty or whitespace-only entry is replaced by the placeholder
                               // asking for a reference.
                               freigabeBox.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                   ? "Not yet recorded - please add a deviation/action reference (e.g. 8D no.) in Setup."
                                   : vm.AbweichungMassnahme);
                           });
                    }

                    // The top gap shrinks from 90 to 40 when the deviation box is shown, so that
                    // box and the signature block share the page. The block is fixed at 680 pt
                    // wide and centred.
                    col.Item().PaddingTop(!overallCapable ? 40 : 90).AlignCenter().Width(680).Column(freigabe =>
                    {
                        freigabe.Item().AlignCenter().Text("Document Release").FontSize(16).Bold();
                        freigabe.Item().PaddingTop(6).LineHorizontal(1);
                        // Two signature columns separated by a 60 pt gap, matching the gap in the
                        // heading row above so the headings sit over their columns.
                        freigabe.Item().PaddingTop(28).Row(row =>
                        {
                            row.RelativeItem().Text("Release").FontSize(13).Bold();
                            row.ConstantItem(60);
                            row.RelativeItem().Text("Release (Quality Manager)").FontSize(13).Bold();
                        });
                        freigabe.Item().PaddingTop(18).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                // Both inner columns have the same fixed 58 pt height, so the
                                // signature lines below them line up. The left column is prefilled
                                // with Ersteller and the study date; the right one has blank lines
                                // for hand entry.
                                c.Item().Height(58).Column(inner =>
                                {
                                    inner.Item().Text("Created / Reviewed By").Bold().FontSize(9);
                                    inner.Item().PaddingTop(6).Text(vm.Ersteller).FontSize(11);
                                    inner.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}").FontSize(10);
                                });
                                c.Item().PaddingTop(6).LineHorizontal(1);
                                c.Item().PaddingTop(3).Text("Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            row.ConstantItem(60);
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Height(58).Column(inner =>
                                {
                                    inner.Item().PaddingTop(30).LineHorizontal(1);
                                    inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                c.Item().PaddingTop(6).LineHorizontal(1);
                                c.Item().PaddingTop(3).Text("Date, Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });
                        // A one-line identification of the study beneath the signatures, built
                        // from the same fields as the first page.
                        freigabe.Item().PaddingTop(28).AlignCenter()
                           .Text($"Machine: {vm.Maschine}  |  Part: {vm.Bauteil} - {vm.Merkmal}  |  Study Date: {vm.Datum:yyyy-MM-dd}")
                           .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                page.Footer().Row(row =>
                {
                    // Uses the local clock when the footer is composed, so it shows the print
                    // time, not the study date in Datum.
                    row.RelativeItem().Text($"Created: {System.DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    // QuestPDF fills in the current page number and the total page count during
                    // layout.
                    row.RelativeItem().AlignRight().Text(t =>
                    {
                        t.Span("Page ").FontSize(8);
                        t.CurrentPageNumber().FontSize(8);
                        t.Span(" of ").FontSize(8);
                        t.TotalPages().FontSize(8);
                    });
                });
            });
        });
    }
}
