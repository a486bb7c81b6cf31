/*
 * Builds a multi-page QuestPDF document about the process capability of several cavities of one
 * tool, using a view model with study and tolerance data and a list of per-cavity results. Build
 * computes shared flags from the results once: method labels from the first cavity, and lists of
 * implausible, unstable and non-normal cavities. It reuses them in the overview banners, the
 * comparison chart and table, the closing assessment page and the release box. Detail for each
 * cavity is drawn by CavityBlock, which Build calls once per result in list order. Content runs
 * overview, detail blocks, a forced break to the assessment page, then a second break to the
 * signature page, with header and footer on every page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.ViewModels;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.Statistics;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Process-capability report for a multi-cavity tool: overview, comparison chart and
/// table for all cavities, a detail block per cavity (normality, histogram, Q-Q plot,
/// control chart) and a closing release page.
/// </summary>
public static class CpCpkMultiReportDocument
{
    /// <summary>
    /// Expects vm.Lsl, vm.Usl and vm.Nominal to be set. results may be empty: labels then fall back
    /// to defaults, istBewertbar is false and no detail blocks are drawn.
    /// </summary>
    public static IDocument Build(
        CpCpkMultiViewModel vm,
        IReadOnlyList<CavityResult> results,
        int reportNumber,
        CompanyBranding branding)
    {
        // The null-forgiving operator only silences the compiler. Reading .Value on a null
        // nullable throws InvalidOperationException, so limits and nominal must be filled before
        // Build runs. These unwrapped values feed every CavityBlock histogram.
        var lsl = vm.Lsl!.Value;
        var usl = vm.Usl!.Value;
        var nominal = vm.Nominal!.Value;

        // the short-term labels depend on the capability method of the results
        var firstCapability = results.Count > 0 ? results[0].Capability : null;
        // Method, labels and istBewertbar are taken from the first cavity only and applied to the
        // whole report. With no results the generic title, "Cp" and "Cpk" are used.
        var methodLabel = firstCapability != null ? CapabilityLabels.MethodLabel(firstCapability.Method) : "Process Capability (Cp/Cpk)";
        // istBewertbar is true only when a first result exists and its RelevantIndex is not NaN.
        // It gates the comparison chart, the grey overall fill and the conditional-release box.
        var istBewertbar = firstCapability != null && !double.IsNaN(firstCapability.RelevantIndex);
        var shortTermLabel = firstCapability?.ShortTermIndexLabel ?? "Cp";
        var shortTermKLabel = firstCapability?.ShortTermIndexKLabel ?? "Cpk";
        // Each list keeps results in input order and is later joined with commas into the notes on
        // the assessment page. The three Any flags below are just non-empty checks on these lists.
        var implausibleCavityNames = results.Where(r => r.Capability.HasZeroVarianceWarning).Select(r => r.Name).ToList();
        var unstableCavityNames = results.Where(r => !r.Capability.IsStable).Select(r => r.Name).ToList();
        var nonNormalCavityNames = results.Where(r => !r.Capability.IsNormalityConfirmed).Select(r => r.Name).ToList();
        var anyImplausible = implausibleCavityNames.Count > 0;
        var anyUnstable = unstableCavityNames.Count > 0;
        var anyNonNormal = nonNormalCavityNames.Count > 0;
        // True only when the study is evaluable, no cavity has zero variance, and at least one
        // cavity is unstable, not normality-confirmed or not capable. Example: three stable,
        // normal cavities, one with IsCapable false and a numeric RelevantIndex, give true. Add
        // one zero-variance cavity and the result is false, which hides the justification box.
        var allowsConditionalRelease = istBewertbar && !anyImplausible
            && (anyUnstable || anyNonNormal || !results.All(r => r.Capability.IsCapable));

        // A single page definition holds everything; QuestPDF flows the content column across as
        // many physical pages as needed and repeats header and footer on each.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // Branding fills the left of the row, and the report number takes one
                        // relative share aligned right. The number is zero-padded to six digits,
                        // so reportNumber 42 prints as EN-000042.
                        ReportBrandingHeader.AddTo(row, branding);
                        row.RelativeItem(1).AlignRight().Text($"Q-Report: EN-{reportNumber:D6}")
                            .FontSize(9)
                            .FontColor(Colors.Grey.Darken2);
                    });

                    col.Item().PaddingTop(18).Text($"{methodLabel} - Multi-Cavity Tooling Report")
                        .Bold().FontSize(18);
                    col.Item().PaddingTop(2).LineHorizontal(1);
                });

                page.Content().PaddingTop(4).PaddingBottom(8).Column(col =>
                {
                    // Three equal-width columns: process identity, tolerance limits, and study and
                    // gage data.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Process Data").Bold();
                            c.Item().Text("Part: " + vm.Bauteil);
                            c.Item().Text("Characteristic: " + vm.Merkmal);
                            c.Item().Text("Part Number: " + vm.Teilenummer);
                            // A blank or whitespace-only drawing revision or tool number prints
                            // "-" instead of an empty value.
                            c.Item().Text("Drawing: " + (string.IsNullOrWhiteSpace(vm.Zeichnungsrevision) ? "-" : vm.Zeichnungsrevision!));
                            c.Item().Text("Tool/Mold No.: " + (string.IsNullOrWhiteSpace(vm.WerkzeugNummer) ? "-" : vm.WerkzeugNummer!));
                            c.Item().Text("Machine: " + vm.Maschine);
                        });
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Tolerance").Bold();
                            // Formatted from the nullable view-model properties rather than the
                            // unwrapped locals. Tolerance is Usl minus Lsl, e.g. 10.050 and 9.950
                            // print 0.100 mm.
                            c.Item().Text($"USL: {vm.Usl:0.000} mm");
                            c.Item().Text($"LSL: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Nominal: {vm.Nominal:0.000} mm");
                            c.Item().Text($"Tolerance: {(vm.Usl - vm.Lsl):0.000} mm");
                            c.Item().Text($"Resolution: {vm.Aufloesung:0.0000}");
                        });
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Study").Bold();
                            c.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}");
                            c.Item().Text("Appraiser: " + vm.Pruefer);
                            c.Item().Text("Department: " + vm.Abteilung);
                            c.Item().Text($"Gage: {vm.Pruefmittel} ({vm.PruefmittelNummer})");
                            c.Item().Text("Calibration Certificate: " + vm.Kalibrierzertifikat);
                            // An unset calibration expiry prints "-" rather than an empty date.
                            c.Item().Text(vm.KalibrierGueltigBis.HasValue ? $"Valid Until: {vm.KalibrierGueltigBis:yyyy-MM-dd}" : "Valid Until: -");
                            c.Item().Text($"Number of Cavities: {results.Count}");
                        });
                    });

                    col.Item().PaddingTop(6).Row(row =>
                    {
                        // The subgroup text applies only when the first cavity uses
                        // CapabilityMethod.ProcessCapability; any other method prints "-". A group
                        // size of 1 is described as moving range, any other size as Sbar/c4, e.g.
                        // 5 prints "5 (Sbar/c4)".
                        var usesSubgroups = firstCapability != null && firstCapability.Method == CapabilityMethod.ProcessCapability;
                        var groupSizeText = usesSubgroups
                            ? (vm.SampleGroupSize == 1 ? "Individual Parts (Moving Range)" : $"{vm.SampleGroupSize} (Sbar/c4)")
                            : "-";
                        row.RelativeItem(1).Text("Method: " + methodLabel).FontSize(9);
                        row.RelativeItem(1).Text("Sample Group Size (Sigma Within): " + groupSizeText).FontSize(9);
                    });

                    // Each MSA banner is decided by its own view-model flag. Nothing here makes
                    // one exclude another, so several can appear together.
                    if (vm.ShowMsaPendingWarning)
                    {
                        col.Item()
                            .PaddingTop(14)
                            .Background(Colors.Orange.Lighten4)
                            .Border(0.75f)
                            .BorderColor(Colors.Orange.Darken2)
                            .Padding(10)
                            .Text("Note: the Measurement System Analysis (MSA) for this characteristic has not yet been performed/released - this report is therefore only preliminary (AIAG order: MSA -> Stability -> Capability).")
                            .FontSize(9)
                            .Bold();
                    }

                    if (vm.ShowMsaDoneConfirmation)
                    {
                        col.Item()
                            .PaddingTop(14)
                            .Background(Colors.Green.Lighten4)
                            .Border(0.75f)
                            .BorderColor(Colors.Green.Darken2)
                            .Padding(10)
                            .Text("MSA already performed and released.")
                            .FontSize(9)
                            .Bold();
                    }

                    // A null MsaDoneAtEntry means no MSA status was entered and produces the grey
                    // preliminary note.
                    if (!vm.MsaDoneAtEntry.HasValue)
                    {
                        col.Item()
                            .PaddingTop(14)
                            .Background(Colors.Grey.Lighten3)
                            .Border(0.75f)
                            .BorderColor(Colors.Grey.Darken1)
                            .Padding(10)
                            .Text("MSA status not specified - this report is therefore preliminary.")
                            .FontSize(9)
                            .Bold();
                    }

                    // Order of precedence: not evaluable gives grey. Otherwise any zero-variance,
                    // unstable or non-normal cavity gives orange, whatever the capability. Only
                    // after that does vm.OverallIsCapable give green, a conditional release give
                    // orange, and anything else red. The same colour is reused for the
                    // closing-page bar so both bars match.
                    var overallFillColor = !istBewertbar
                        ? Colors.Grey.Lighten3
                        : (anyImplausible || anyUnstable || anyNonNormal
                            ? Colors.Orange.Lighten4
                            : (vm.OverallIsCapable
                                ? Colors.Green.Lighten4
                                : (vm.IsConditionalRelease ? Colors.Orange.Lighten4 : Colors.Red.Lighten4)));

                    // The wording comes from vm.OverallStatusText, not from the flags above, so
                    // text and colour are taken from separate sources.
                    col.Item()
                        .PaddingTop(20)
                        .Background(overallFillColor)
                        .Padding(12)
                        .Text("OVERALL ASSESSMENT: " + vm.OverallStatusText)
                        .Bold()
                        .FontSize(13);

                    // Splits normality into two disjoint groups: not computable (grey note) and
                    // computed but rejected (orange note). A cavity that passes the test is in
                    // neither.
                    var cavitiesWithNormalityWarning = results.Where(r => !r.Capability.Normality.IsComputable).ToList();
                    var cavitiesWithRejectedNormality = results.Where(r => r.Capability.Normality.IsComputable && !r.Capability.Normality.IsNormal).ToList();
                    // A label pair such as "Cp/Cpk", built from the first cavity's labels.
                    var normalityCandidateLabel = $"{shortTermLabel}/{shortTermKLabel}";
                    if (cavitiesWithNormalityWarning.Count > 0)
                    {
                        var names = string.Join(", ", cavitiesWithNormalityWarning.Select(r => r.Name));
                        col.Item()
                            .PaddingTop(10)
                            .Background(Colors.Grey.Lighten3)
                            .Border(0.75f)
                            .BorderColor(Colors.Grey.Darken1)
                            .Padding(10)
                            .Text(
                                $"Note: normal distribution test could not be determined for {names} (too few measurement values or no spread) - {normalityCandidateLabel} values for this cavity/cavities could not be tested for normal distribution.")
                            .Bold()
                            .FontSize(9);
                    }

                    if (cavitiesWithRejectedNormality.Count > 0)
                    {
                        var names = string.Join(", ", cavitiesWithRejectedNormality.Select(r => r.Name));
                        col.Item()
                            .PaddingTop(10)
                            .Background(Colors.Orange.Lighten4)
                            .Border(0.75f)
                            .BorderColor(Colors.Orange.Darken2)
                            .Padding(10)
                            .Text(
                                $"Note: normality assumption rejected for {names} - {normalityCandidateLabel} values for this cavity/cavities are only of limited significance (the calculation assumes a normal distribution).")
                            .Bold()
                            .FontSize(9);
                    }

                    // The green note appears only when both groups are empty, which also holds for
                    // an empty results list.
                    if (!cavitiesWithNormalityWarning.Any() && !cavitiesWithRejectedNormality.Any())
                    {
                        col.Item()
                            .PaddingTop(10)
                            .Background(Colors.Green.Lighten5)
                            .Border(0.75f)
                            .BorderColor(Colors.Green.Darken1)
                            .Padding(10)
                            .Text(
                                "The normality hypothesis was not rejected for any cavity. Process stability must also be considered when assessing the reliability of the capability results.")
                            .Bold()
                            .FontSize(9);
                    }

                    // ShowEntire keeps title, requirement line and chart on one page, moving the
                    // whole block to the next page if it does not fit.
                    col.Item()
                        .PaddingTop(20)
                        .ShowEntire()
                        .Column(vc =>
                        {
                            vc.Item().Text("Cpk Comparison Overview per Cavity").Bold().FontSize(14);
                            vc.Item().PaddingTop(4).Text($"{shortTermKLabel} Requirement: {vm.RequiredIndex:0.00}").Bold().FontSize(10);

                            // Gated on the first cavity's evaluability. Each cavity contributes
                            // its name and Cpk in list order, drawn against vm.RequiredIndex on a
                            // 900 by 220 SVG that FitArea scales into a 112-point-high slot.
                            if (istBewertbar)
                            {
                                vc.Item().PaddingTop(4).Height(112).Svg(CapabilityCharts.BuildCpkComparisonBarChartSvg(
                                    results.Select(r => (r.Name, r.Capability.Cpk)).ToList(),
                                    vm.RequiredIndex,
                                    900,
                                    220)).FitArea();
                                // Returns only from this column lambda, so the placeholder note
                                // below is skipped once the chart is drawn.
                                return;
                            }

                            vc.Item()
                                .PaddingTop(4)
                                .Background(Colors.Grey.Lighten3)
                                .Padding(10)
                                .Text($"No chart available: {shortTermLabel}/{shortTermKLabel} are not available for any cavity, because the measurement values are not in chronological order according to Setup.")
                                .FontSize(9)
                                .Italic();
                        });

                    // EnsureSpace(120) starts a new page when less than 120 points remain, so the
                    // title does not sit alone at the foot of a page.
                    col.Item().PaddingTop(12).EnsureSpace(120)
                        .Text("Comparison Table")
                        .Bold()
                        .FontSize(12);

                    col.Item().PaddingTop(6).Table(table =>
                    {
                        // Twelve widths, one per header below; Cavity and Assessment are wider and
                        // n narrower. QuestPDF fills cells row by row, so adding a header or cell
                        // without changing this list shifts every later value into the wrong
                        // column.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(0.6f);
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                            columns.RelativeColumn(1.1f);
                            columns.RelativeColumn(1.2f);
                        });

                        // Local static helpers that capture nothing from Build; each call fills
                        // the next free table position with a bordered header or body cell.
                        static void Header(string text, TableDescriptor t)
                        {
                            t.Cell().Border(0.75f).Background(Colors.Grey.Lighten3).Padding(5)
                                .Text(text).Bold().FontSize(9);
                        }

                        static void Cell(string text, TableDescriptor t)
                        {
                            t.Cell().Border(0.75f).Padding(5).Text(text).FontSize(9);
                        }

                        Header("Cavity", table);
                        Header("n", table);
                        Header("Mean", table);
                        Header(shortTermLabel, table);
                        Header(shortTermKLabel, table);
                        Header("Pp", table);
                        Header("Ppk", table);
                        Header("PPM Exp. (Short)", table);
                        Header("PPM Exp. (Long)", table);
                        Header("PPM Obs.", table);
                        Header("Normality", table);
                        Header("Assessment", table);

                        // One row of exactly twelve cells per cavity, in result order. Cp, Cpk,
                        // short-term PPM, Normality and Assessment use preformatted texts from
                        // CavityResult; the other values are formatted here.
                        foreach (var r in results)
                        {
                            Cell(r.Name, table);
                            Cell($"{r.Capability.SampleSize}", table);
                            Cell($"{r.Capability.Mean:0.0000}", table);
                            Cell(r.CpText, table);
                            Cell(r.CpkText, table);
                            Cell($"{r.Capability.Pp:0.000}", table);
                            Cell($"{r.Capability.Ppk:0.000}", table);
                            Cell(r.PpmWithinText, table);
                            Cell($"{r.Capability.PpmExpectedOverall:0.0}", table);
                            Cell($"{r.Capability.PpmObserved:0.0}", table);

                            // Normality cell: grey when the test could not be computed, white when
                            // normal, orange when rejected.
                            table.Cell().Border(0.75f)
                                .Background(
                                    !r.Capability.Normality.IsComputable
                                        ? Colors.Grey.Lighten4
                                        : (r.Capability.Normality.IsNormal ? Colors.White : Colors.Orange.Lighten4))
                                .Padding(5)
                                .Text(r.NormalityShortText).FontSize(9);

                            // Same precedence as the overall fill, applied to one cavity: a NaN
                            // RelevantIndex gives grey, then unstable or not normality-confirmed
                            // gives orange, then capable gives green, otherwise red. Example: a
                            // stable, normal cavity with IsCapable false shows red.
                            var assessmentFillColor = double.IsNaN(r.Capability.RelevantIndex)
                                ? Colors.Grey.Lighten4
                                : (!r.Capability.IsStable || !r.Capability.IsNormalityConfirmed
                                    ? Colors.Orange.Lighten4
                                    : (r.Capability.IsCapable ? Colors.Green.Lighten5 : Colors.Red.Lighten5));
                            table.Cell().Border(0.75f)
                                .Background(assessmentFillColor)
                                .Padding(5)
                                .Text(r.BewertungText).Bold().FontSize(9);
                        }
                    });

                    // The pointer to the detail pages is printed only when at least one cavity
                    // exists.
                    if (results.Count > 0)
                    {
                        col.Item()
                            .PaddingTop(10)
                            .Text("Individual results per cavity (normal distribution, histogram, Q-Q plot, control chart, values): see following page(s).")
                            .FontSize(8)
                            .Italic()
                            .FontColor(Colors.Grey.Darken2);
                    }

                    // Exact comparison with zero; the caveat is printed once if any cavity's
                    // observed PPM is exactly 0.
                    if (results.Any(r => r.Capability.PpmObserved == 0))
                    {
                        col.Item()
                            .PaddingTop(4)
                            .Text(
                                "Note: '0.0' for PPM observed refers only to the respective sample - this is not a zero guarantee for the population (see PPM expected for a model-based estimate).")
                            .FontSize(8)
                            .Italic()
                            .FontColor(Colors.Grey.Darken1);
                    }

                    // The first cavity sits in the same section as the "Individual Results per
                    // Cavity" title. EnsureSpace(340) moves both to a new page together, so the
                    // title is never separated from its first block.
                    if (results.Count > 0)
                    {
                        col.Item()
                            .PaddingTop(24)
                            .EnsureSpace(340)
                            .Column(section =>
                            {
                                section.Item().Text("Individual Results per Cavity").Bold().FontSize(14);
                                section.Item()
                                    .PaddingTop(14)
                                    .Element(cc => CavityBlock(cc, results[0], lsl, usl, nominal));
                            });

                        // The remaining cavities start at index 1, each preceded by a horizontal
                        // rule, because the first one was placed above.
                        for (var i = 1; i < results.Count; i++)
                        {
                            col.Item().PaddingTop(20).LineHorizontal(1);
                            col.Item()
                                .PaddingTop(20)
                                .Element(cc => CavityBlock(cc, results[i], lsl, usl, nominal));
                        }
                    }

                    // Forces the closing assessment onto a fresh page after the last detail block.
                    col.Item().PageBreak();

                    col.Item()
                        .Background(overallFillColor)
                        .Padding(12)
                        .Text("OVERALL ASSESSMENT: " + vm.OverallStatusText)
                        .Bold()
                        .FontSize(14);

                    // These notes reuse the lists built at the start, joined in result order.
                    if (implausibleCavityNames.Count > 0)
                    {
                        col.Item()
                            .PaddingTop(10)
                            .Background(Colors.Orange.Lighten4)
                            .Border(0.75f)
                            .BorderColor(Colors.Orange.Darken2)
                            .Padding(10)
                            .Text("Note: result for " + string.Join(", ", implausibleCavityNames) + " not plausible (zero variance - all measurement values identical, most common cause an incorrectly entered data set) - please check the measurement data.")
                            .Bold()
                            .FontSize(9);
                    }

                    if (unstableCavityNames.Count > 0)
                    {
                        col.Item()
                            .PaddingTop(10)
                            .Background(Colors.Orange.Lighten4)
                            .Border(0.75f)
                            .BorderColor(Colors.Orange.Darken2)
                            .Padding(10)
                            .Text("Note: trend for " + string.Join(", ", unstableCavityNames) + " not stable (special causes detected, see control chart on the respective cavity detail page) - the values remain visible, but per the overall assessment do not qualify as a reliable capability statement (AIAG order: MSA -> Stability -> Capability).")
                            .Bold()
                            .FontSize(9);
                    }

                    if (nonNormalCavityNames.Count > 0)
                    {
                        col.Item()
                            .PaddingTop(10)
                            .Background(Colors.Orange.Lighten4)
                            .Border(0.75f)
                            .BorderColor(Colors.Orange.Darken2)
                            .Padding(10)
                            .Text("Note: normality assumption rejected or not testable for " + string.Join(", ", nonNormalCavityNames) + " (see distribution box on the respective cavity detail page) - the values remain visible, but per the overall assessment are only of limited significance.")
                            .Bold()
                            .FontSize(9);
                    }

                    // Shown only when allowsConditionalRelease holds. vm.IsConditionalRelease then
                    // chooses orange "justification" wording or red "deviation" wording, so a red
                    // box appears when a release was possible but not granted.
                    if (allowsConditionalRelease)
                    {
                        var fillColor = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                        var borderColor = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;

                        col.Item()
                            .PaddingTop(16)
                            .Background(fillColor)
                            .Border(0.75f)
                            .BorderColor(borderColor)
                            .Padding(10)
                            .Column(vc =>
                            {
                                vc.Item().Text(vm.IsConditionalRelease
                                        ? "Justification for Conditional Release"
                                        : "Deviation / Corrective Action")
                                    .Bold()
                                    .FontSize(10);

                                // A blank AbweichungMassnahme prints a prompt to record a
                                // reference in Setup instead of an empty line.
                                vc.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                    ? "Not yet recorded - please add a deviation/action reference (e.g. 8D no.) in Setup."
                                    : vm.AbweichungMassnahme);
                            });
                    }

                    // Second forced break, so the signature page always comes last.
                    col.Item().PageBreak();

                    // Fixed 680-point width centred on the landscape page, with two signature
                    // blocks separated by a 60-point gap.
                    col.Item()
                        .PaddingTop(90)
                        .AlignCenter()
                        .Width(680)
                        .Column(freigabe =>
                        {
                            freigabe.Item().AlignCenter().Text("Document Release").Bold().FontSize(16);
                            freigabe.Item().PaddingTop(6).LineHorizontal(1);

                            freigabe.Item().PaddingTop(28).Row(row =>
                            {
                                row.RelativeItem(1).Text("Release").Bold().FontSize(13);
                                row.ConstantItem(60);
                                row.RelativeItem(1).Text("Release (Quality Manager)").Bold().FontSize(13);
                            });

                            freigabe.Item().PaddingTop(18).Row(row =>
                            {
                                row.RelativeItem(1).Column(c =>
                                {
                                    // Both blocks use a fixed 58-point upper area, so the
                                    // signature lines below them sit at the same height.
                                    c.Item().Height(58).Column(inner =>
                                    {
                                        inner.Item().Text("Created / Reviewed By")
                                            .Bold()
                                            .FontSize(9);
                                        // The left block is pre-filled with Pruefer and the study
                                        // date; the right block is left blank for hand entry.
                                        inner.Item().PaddingTop(6).Text(vm.Pruefer).FontSize(11);
                                        inner.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}").FontSize(10);
                                    });
                                    c.Item().PaddingTop(6).LineHorizontal(1);
                                    c.Item().PaddingTop(3).Text("Signature / Stamp")
                                        .FontSize(8)
                                        .FontColor(Colors.Grey.Darken2);
                                });
                                row.ConstantItem(60);
                                row.RelativeItem(1).Column(c =>
                                {
                                    c.Item().Height(58).Column(inner =>
                                    {
                                        // Blank name line, pushed 30 points down inside the fixed
                                        // area.
                                        inner.Item().PaddingTop(30).LineHorizontal(1);
                                        inner.Item().PaddingTop(3).Text("Name")
                                            .FontSize(8)
                                            .FontColor(Colors.Grey.Darken2);
                                    });
                                    c.Item().PaddingTop(6).LineHorizontal(1);
                                    c.Item().PaddingTop(3).Text("Date, Signature / Stamp")
                                        .FontSize(8)
                                        .FontColor(Colors.Grey.Darken2);
                                });
                            });

                            // Identifying summary line on the signature page, repeating part, part
                            // number, study date and cavity count from the first page.
                            freigabe.Item().PaddingTop(28).AlignCenter()
                                .Text($"Part: {vm.Bauteil}  |  Part Number: {vm.Teilenummer}  |  Study Date: {vm.Datum:yyyy-MM-dd}  |  Number of Cavities: {results.Count}")
                                .FontSize(8)
                                .FontColor(Colors.Grey.Darken2);
                        });
                });

                page.Footer().Row(row =>
                {
                    // Clock time at generation, independent of the study date vm.Datum.
                    row.RelativeItem().Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    // Current and total page numbers are QuestPDF placeholders resolved after
                    // layout, when the total page count is known.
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

    /// <summary>
    /// Draws one cavity in two blocks. The head holds the name, normality banner and histogram. The
    /// section holds the Q-Q plot with distribution box, the control chart with stability box, and
    /// a one-row statistics table. lsl, usl and nominal are the shared values unwrapped in Build.
    /// </summary>
    private static void CavityBlock(IContainer container, CavityResult r, double lsl, double usl, double nominal)
    {
        // Stability supplies centre line, control limits, IsStable and violations for the second
        // block.
        var controlChart = r.Capability.Stability;
        container.Column(c =>
        {
            // EnsureSpace(260) stops the name and normality banner from being left at a page foot
            // without the histogram.
            c.Item().EnsureSpace(260)
                .PaddingBottom(20)
                .Column(head =>
                {
                    head.Item().Text(r.Name).Bold().FontSize(16);
                    // Here the colours are grey for not computable, green for normal and red for
                    // rejected, unlike the orange used in the comparison table. AD and p-value are
                    // shown only when the test was computable, with 0.05 passed to the p-value
                    // formatter.
                    head.Item().PaddingTop(4).Background(
                            !r.Capability.Normality.IsComputable ? Colors.Grey.Lighten3
                            : r.Capability.Normality.IsNormal ? Colors.Green.Lighten4
                            : Colors.Red.Lighten4)
                        .Padding(6)
                        .Text(r.Capability.Normality.IsComputable
                            ? $"Normality assumption: {r.NormalityShortText}  (AD={r.Capability.Normality.AdValue:0.000}, p={CapabilityLabels.NormalityPValueText(r.Capability.Normality, 0.05)})"
                            : $"Normality assumption: {r.NormalityShortText}  (too few measurement values or no spread)")
                        .Bold()
                        .FontSize(10);

                    head.Item().PaddingTop(10).Text("Histogram with Normal Distribution").Bold().FontSize(12);
                    // Histogram built as a 900 by 300 SVG from raw values, limits, nominal, mean
                    // and overall standard deviation, then scaled into 620 by 205 points.
                    head.Item().PaddingTop(4).AlignCenter().Width(620).Height(205).Svg(CapabilityCharts.BuildHistogramSvg(
                        r.Values,
                        lsl,
                        usl,
                        nominal,
                        r.Capability.Mean,
                        r.Capability.StdDevOverall,
                        900,
                        300)).FitArea();
                });

            // EnsureSpace(340) keeps plots, boxes and table together. The repeated small grey name
            // identifies the cavity if this block begins on a new page.
            c.Item().EnsureSpace(340)
                .Column(section =>
            {
                section.Item().Text(r.Name)
                    .FontSize(9)
                    .Bold()
                    .FontColor(Colors.Grey.Darken1);

                // The 2:1 relative items with a fixed 16-point gap give the chart about two thirds
                // of the row width and the text box the rest.
                section.Item().PaddingTop(6).Row(row =>
                {
                    row.RelativeItem(2).Column(cc =>
                    {
                        cc.Item().Text("Anderson-Darling Normality Test (Q-Q Plot)").Bold().FontSize(12);
                        // Q-Q plot uses the same mean and overall standard deviation as the
                        // histogram, on a 900 by 460 SVG scaled into 372 by 165 points.
                        cc.Item().PaddingTop(4).Width(372).Height(165).Svg(CapabilityCharts.BuildProbabilityPlotSvg(
                            r.Values,
                            r.Capability.Mean,
                            r.Capability.StdDevOverall,
                            900,
                            460)).FitArea();
                    });

                    row.ConstantItem(16);

                    row.RelativeItem(1).Column(cc =>
                    {
                        cc.Item().Text("Distribution").Bold();
                        cc.Item().Text(r.Capability.Normality.IsComputable
                            ? $"Anderson-Darling (AD): {r.Capability.Normality.AdValue:0.000}"
                            : "Anderson-Darling (AD): -");
                        cc.Item().Text("p-value: " + CapabilityLabels.NormalityPValueText(r.Capability.Normality, 0.05));
                        cc.Item().PaddingTop(6).Background(!r.Capability.Normality.IsComputable ? Colors.Grey.Lighten3
                                : r.Capability.Normality.IsNormal ? Colors.Green.Lighten4
                                : Colors.Red.Lighten4)
                            .Padding(8)
                            .Text(CapabilityLabels.NormalityStatusText(r.Capability.Normality.Status))
                            .Bold();
                    });
                });

                section.Item().PaddingTop(8).Row(row =>
                {
                    row.RelativeItem(2).Column(cc =>
                    {
                        cc.Item().Text("Control Chart: Trend of Measurement Values").Bold().FontSize(12);
                        // Control chart plots the raw values in stored order against centre line
                        // and limits from Stability, on a 1200 by 230 SVG scaled to 110 points
                        // high.
                        cc.Item().PaddingTop(4).Height(110).Svg(CapabilityCharts.BuildControlChartSvg(
                            r.Values,
                            controlChart.CenterLine,
                            controlChart.UpperControlLimit,
                            controlChart.LowerControlLimit,
                            1200,
                            230)).FitArea();
                    });

                    row.ConstantItem(16);

                    row.RelativeItem(1).Column(cc =>
                    {
                        cc.Item().Text("Stability").Bold();
                        cc.Item().Text($"UCL: {controlChart.UpperControlLimit:0.0000}");
                        cc.Item().Text($"LCL: {controlChart.LowerControlLimit:0.0000}");
                        cc.Item().PaddingTop(6).Background(controlChart.IsStable
                                ? Colors.Green.Lighten4
                                : Colors.Red.Lighten4)
                            .Padding(8)
                            .Text(CapabilityLabels.ControlChartStatusText(controlChart.IsStable))
                            .Bold();

                        // At most the first three violations are listed, in small type, below the
                        // status.
                        foreach (var violation in controlChart.Violations.Take(3))
                        {
                            cc.Item().PaddingTop(2).Text(CapabilityLabels.FormatViolation(violation)).FontSize(7);
                        }

                        // The explanatory note appears only for an unstable control chart.
                        if (!controlChart.IsStable)
                        {
                            cc.Item()
                                .PaddingTop(4)
                                .Text("Note: instability does not automatically affect the Cp/Cpk calculation or release - however, the capability statement is only preliminary for an unstable process (AIAG order: MSA -> Stability -> Capability).")
                                .FontSize(7)
                                .Italic()
                                .FontColor(Colors.Grey.Darken1);
                        }
                    });
                });

                // Twelve equal columns, twelve headers and then twelve cells give one header row
                // and exactly one value row. Unlike the comparison table, the index headers use
                // this cavity's own labels, not those of the first cavity.
                section.Item().PaddingTop(8).ShowEntire().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        for (var i = 0; i < 12; i++)
                        {
                            columns.RelativeColumn();
                        }
                    });

                    static void Header(string text, TableDescriptor table)
                    {
                        table.Cell().BorderBottom(0.75f).PaddingVertical(2)
                            .Text(text).FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                    }

                    static void Cell(string text, TableDescriptor table)
                    {
                        table.Cell().PaddingVertical(2).Text(text).FontSize(9);
                    }

                    Header("Mean", table);
                    Header("Max", table);
                    Header("Min", table);
                    Header("Range", table);
                    Header("Sigma (With.)", table);
                    Header(r.Capability.ShortTermIndexLabel, table);
                    Header(r.Capability.ShortTermIndexKLabel, table);
                    Header("Pp", table);
                    Header("Ppk", table);
                    Header("PPM Exp. (Short)", table);
                    Header("PPM Exp. (Long)", table);
                    Header("PPM Obs.", table);
                    Cell($"{r.Capability.Mean:0.0000}", table);
                    Cell($"{r.Max:0.0000}", table);
                    Cell($"{r.Min:0.0000}", table);
                    Cell($"{r.Range:0.0000}", table);
                    Cell(r.SigmaWithinText, table);
                    Cell(r.CpText, table);
                    Cell(r.CpkText, table);
                    Cell($"{r.Capability.Pp:0.000}", table);
                    Cell($"{r.Capability.Ppk:0.000}", table);
                    Cell(r.PpmWithinText, table);
                    Cell($"{r.Capability.PpmExpectedOverall:0.0}", table);
                    Cell($"{r.Capability.PpmObserved:0.0}", table);
                });
            });
        });
    }
}
