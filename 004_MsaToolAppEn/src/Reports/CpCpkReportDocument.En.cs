/*
 * Builds a landscape A4 capability report with QuestPDF from the user's inputs in the view model
 * and an already computed CapabilityResult. Build copies the measurement values into an array
 * once. It then composes a header, a content column and a footer through nested layout lambdas.
 * The content shows the process, tolerance and study data, the MSA status notes, the index table,
 * a coloured assessment banner, a normality hint, a histogram, a Q-Q plot and a control chart, and
 * then breaks to a new page for a release section that repeats the assessment.
 * BuildNormalityHintText supplies the hint text and ranks its cases the same way the assessment
 * does.
 */
using MsaTool.App.En.Common;
using MsaTool.App.En.ViewModels;
using MsaTool.Core.ProcessCapability;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.En.Reports;

// ============================================================
// CP/CPK Report (QuestPDF) - builds the QuestPDF document on the fly from
// user input and the computed capability results.
// ============================================================

public static class CpCpkReportDocument
{
    /// <summary>
    /// Requires every entry in vm.Measurements and vm.Lsl, vm.Usl and vm.Nominal to hold a value,
    /// because each is unwrapped with .Value, which throws on a null Nullable. The report number is
    /// shown zero-padded, and the branding is handed to ReportBrandingHeader for the left side of
    /// the header.
    /// </summary>
    public static IDocument Build(CpCpkViewModel vm, CapabilityResult result, int reportNumber, MsaTool.App.Administration.CompanyBranding branding)
    {
        // One ordered array feeds the histogram, the numbered value table, the Q-Q plot and the
        // control chart, so all of them show the values in entry order.
        var measurements = vm.Measurements.Select(m => m.Value!.Value).ToArray();
        // Short alias for the stability data. It supplies the control-chart lines, the Stability
        // panel and the instability note on the release page.
        var controlChart = result.Stability;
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
                        ReportBrandingHeader.AddTo(row, branding);
                        // D6 pads the number to six digits, so report number 42 prints as
                        // "EN-000042".
                        row.RelativeItem().AlignRight().Text($"Q-Report: EN-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    // The title comes from the method label, so one layout serves each
                    // CapabilityMethod.
                    col.Item().PaddingTop(18).Text($"{CapabilityLabels.MethodLabel(result.Method)} - Report").FontSize(18).Bold();
                    col.Item().PaddingTop(2).LineHorizontal(1);
                });

                // Items in this column stack vertically and flow onto further pages. Only the
                // explicit PageBreak and the EnsureSpace calls below control where a page starts.
                page.Content().PaddingTop(10).PaddingBottom(8).Column(col =>
                {
                    // Three RelativeItems with the default weight share the width equally, one for
                    // each data block.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Process Data").Bold();
                            c.Item().Text($"Part: {vm.Bauteil}");
                            c.Item().Text($"Characteristic: {vm.Merkmal}");
                            c.Item().Text($"Part Number: {vm.Teilenummer}");
                            // Drawing revision of the assembly drawing.
                            c.Item().Text($"Drawing: {(string.IsNullOrWhiteSpace(vm.Zeichnungsrevision) ? "-" : vm.Zeichnungsrevision)}");
                            c.Item().Text($"Machine: {vm.Maschine}");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Tolerance").Bold();
                            c.Item().Text($"USL: {vm.Usl:0.000} mm");
                            c.Item().Text($"LSL: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Nominal: {vm.Nominal:0.000} mm");
                            // Derived from the limits rather than stored. USL 10.050 and LSL 9.950
                            // print "0.100". If either limit is null, the lifted subtraction gives
                            // null and nothing is printed after the label.
                            c.Item().Text($"Tolerance: {vm.Usl - vm.Lsl:0.000} mm");
                            c.Item().Text($"Resolution: {vm.Aufloesung:0.0000}");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Study").Bold();
                            c.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}");
                            c.Item().Text($"Appraiser: {vm.Pruefer}");
                            c.Item().Text($"Department: {vm.Abteilung}");
                            c.Item().Text($"Gage: {vm.Pruefmittel} ({vm.PruefmittelNummer})");
                            c.Item().Text($"Calibration Certificate: {vm.Kalibrierzertifikat}");
                            // The HasValue test prints "-" for a missing validity date instead of
                            // an empty format.
                            c.Item().Text(vm.KalibrierGueltigBis.HasValue ? $"Valid Until: {vm.KalibrierGueltigBis:yyyy-MM-dd}" : "Valid Until: -");
                            // The count comes from the result, not from the length of the
                            // measurements array.
                            c.Item().Text($"Measurements: {result.SampleSize}");
                        });
                    });

                    // MSA status hints ahead of the results.
                    if (vm.ShowMsaPendingWarning)
                    {
                        // Each of these MSA notes is tested on its own flag, so the code does not
                        // stop more than one box from appearing.
                        col.Item().PaddingTop(8).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(6)
                            .Text("Note: according to the Process Wizard, the Measurement System Analysis (MSA) for this characteristic has not yet been performed/approved - this report is therefore only preliminary (AIAG order: MSA -> Stability -> Capability).")
                            .FontSize(9).Bold();
                    }
                    if (vm.ShowMsaDoneConfirmation)
                    {
                        col.Item().PaddingTop(8).Background(Colors.Green.Lighten4).Border(0.75f).BorderColor(Colors.Green.Darken2).Padding(6)
                            .Text("MSA already performed and approved according to the Process Wizard.")
                            .FontSize(9).Bold();
                    }
                    // Checked directly on MsaDoneAtEntry, independently of the two display flags
                    // above.
                    if (vm.MsaDoneAtEntry is null)
                    {
                        col.Item().PaddingTop(8).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(6)
                            .Text("MSA status not specified - this report is therefore preliminary.")
                            .FontSize(9).Bold();
                    }

                    col.Item().PaddingTop(10).Text("Result").FontSize(14).Bold();
                    // Four columns weighted 2:1:2:1 hold two label/value pairs per row. Cells fill
                    // from left to right, so the Cell calls below must come in groups of four or
                    // every later row shifts.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                        });

                        // Local helper that captures this table and gives each cell the same
                        // border and padding.
                        void Cell(string text)
                        {
                            table.Cell().Border(0.75f).Padding(3).Text(text);
                        }

                        // Without short-term data, the short-term standard deviation, Cp, Cpk and
                        // the short-term PPM show "n/a". Pp, Ppk and the long-term values are
                        // always printed.
                        string stdDevText = result.IsShortTermAvailable ? $"{result.StdDevShortTerm:0.00000}" : "n/a";
                        string cpValue = result.IsShortTermAvailable ? $"{result.Cp:0.000}" : "n/a";
                        string cpkValue = result.IsShortTermAvailable ? $"{result.Cpk:0.000}" : "n/a";
                        Cell("Mean");
                        Cell($"{result.Mean:0.0000}");
                        // The index labels come from the result, so the row names follow whatever
                        // labels the result carries.
                        Cell(result.ShortTermIndexLabel);
                        Cell(cpValue);

                        Cell("Standard Deviation");
                        Cell(stdDevText);
                        Cell(result.ShortTermIndexKLabel);
                        Cell(cpkValue);

                        Cell("Sample Size");
                        Cell($"{result.SampleSize}");
                        Cell("Pp");
                        Cell($"{result.Pp:0.000}");

                        Cell("Anderson-Darling (AD)");
                        Cell($"{result.Normality.AdValue:0.000}");
                        Cell("Ppk");
                        Cell($"{result.Ppk:0.000}");

                        Cell("p-Value / Normal Distribution");
                        // Uses the constant 0.05, the same value the Distribution panel and
                        // BuildNormalityHintText pass to NormalityPValueText.
                        Cell($"{CapabilityLabels.NormalityPValueText(result.Normality, 0.05)} ({CapabilityLabels.NormalityStatusText(result.Normality.Status)})");
                        Cell($"{result.ShortTermIndexKLabel} Requirement");
                        Cell($"{result.RequiredIndex:0.00}");

                        string ppmExpectedWithinCell = result.IsShortTermAvailable ? $"{result.PpmExpectedWithin:0.0}" : "n/a";
                        Cell("PPM Expected (Short-Term)");
                        Cell(ppmExpectedWithinCell);
                        Cell("PPM Expected (Long-Term)");
                        Cell($"{result.PpmExpectedOverall:0.0}");

                        Cell("PPM Observed");
                        Cell($"{result.PpmObserved:0.0}");
                        // Two empty cells complete this row to four cells, so the Method row that
                        // follows starts in the first column.
                        Cell("");
                        Cell("");

                        string methodLabel = CapabilityLabels.MethodLabel(result.Method);
                        // Sample group size only means something for the ProcessCapability method. A group
                        // size of 1 is labelled as individual parts using moving ranges; larger
                        // groups as Sbar/c4.
                        string sampleGroupSize = result.Method == CapabilityMethod.ProcessCapability
                            ? vm.SampleGroupSize == 1 ? "Individual Parts (Moving Range)" : $"{vm.SampleGroupSize} (Sbar/c4)"
                            : "-";
                        Cell("Method");
                        Cell(methodLabel);
                        Cell("Sample Group Size");
                        Cell(sampleGroupSize);
                    });
                    // Standard note: 0 PPM observed refers only to this sample.
                    if (result.PpmObserved == 0)
                    {
                        col.Item().PaddingTop(4).Text("Note: 0 PPM observed refers only to this sample - this is not a zero guarantee for the population (see PPM expected for a model-based estimate).")
                            .FontSize(8).Italic().FontColor(Colors.Grey.Darken1);
                    }

                    // A NaN relevant index is the only thing that marks the result as not
                    // assessable. It drives both the banner text and its colour.
                    bool assessable = !double.IsNaN(result.RelevantIndex);

                    // The cases are checked in a fixed order: not assessable, then zero variance,
                    // then unstable, then normality not confirmed, then capable or not. An
                    // unstable, non-normal and capable result therefore reads UNSTABLE, and
                    // CAPABLE is reached only when every earlier check passes.
                    string assessment =
                        !assessable
                            ? "NOT ASSESSABLE - Cp/Cpk not available, because the measurement values are not in chronological order"
                            : result.HasZeroVarianceWarning
                                ? $"RESULT NOT PLAUSIBLE (ZERO VARIANCE) - check measurement data ({result.ShortTermIndexKLabel}={result.RelevantIndex:0.000}, requirement {result.RequiredIndex:0.00})"
                                : !result.IsStable
                                    ? $"UNSTABLE - CAPABILITY ASSESSMENT NOT RELIABLE ({result.ShortTermIndexKLabel}={result.RelevantIndex:0.000}, requirement {result.RequiredIndex:0.00})"
                                    : !result.IsNormalityConfirmed
                                        ? $"LIMITED ASSESSABILITY - normality assumption rejected or not testable ({result.ShortTermIndexKLabel}={result.RelevantIndex:0.000}, requirement {result.RequiredIndex:0.00})"
                                        : result.IsCapable
                                            ? $"CAPABLE (requirement {result.RequiredIndex:0.00} met)"
                                            : $"NOT CAPABLE (requirement {result.RequiredIndex:0.00} not met)";
                    // The prefix needs both the result's permission and the user's choice, and it
                    // goes in front of whichever assessment text was chosen, even an UNSTABLE one.
                    string freigabeLabel = result.AllowsConditionalRelease && vm.IsConditionalRelease
                        ? "CONDITIONALLY RELEASED - " + assessment
                        : assessment;

                    // Follows the same order as the text. Grey means not assessable, orange means
                    // zero variance, unstable or not normal, and green means capable. A
                    // non-capable result is orange when the user chose conditional release and red
                    // otherwise; this check reads vm.IsConditionalRelease without
                    // AllowsConditionalRelease.
                    var assessmentColor = !assessable
                        ? Colors.Grey.Lighten3
                        : result.HasZeroVarianceWarning
                            ? Colors.Orange.Lighten4
                            : !result.IsStable || !result.IsNormalityConfirmed
                                ? Colors.Orange.Lighten4
                                : result.IsCapable ? Colors.Green.Lighten4 : (vm.IsConditionalRelease ? Colors.Orange.Lighten4 : Colors.Red.Lighten4);
                    // The same label and colour are reused for the banner on the release page, so
                    // both banners always match.
                    col.Item().PaddingTop(12).Background(assessmentColor).Padding(12).Text($"ASSESSMENT: {freigabeLabel}").FontSize(14).Bold();

                    // Explains how far the normality assumption holds for the indices shown above.
                    var normalityHint = BuildNormalityHintText(result);
                    // Three-way colour scheme: grey when normality cannot be computed, green when
                    // it is normal, orange when it is rejected. The text colour doubles as the
                    // border colour.
                    var hintColor = !result.Normality.IsComputable ? Colors.Grey.Lighten3
                        : result.Normality.IsNormal ? Colors.Green.Lighten5
                        : Colors.Orange.Lighten4;
                    var hintTextColor = !result.Normality.IsComputable ? Colors.Grey.Darken1
                        : result.Normality.IsNormal ? Colors.Green.Darken1
                        : Colors.Orange.Darken2;
                    col.Item().PaddingTop(10).Background(hintColor).Border(0.75f).BorderColor(hintTextColor).Padding(10)
                        .Text(normalityHint).FontSize(9).Bold();

                    // EnsureSpace moves the whole histogram and value-table block to the next page
                    // when less than 415 points remain, so the chart and its title stay together.
                    col.Item().PaddingTop(24).EnsureSpace(415).Column(c =>
                    {
                        c.Item().Text("Histogram with Normal Distribution").FontSize(14).Bold();
                        // The SVG is drawn at 900 by 300 units and scaled into a 620 by 205 point
                        // box. The normal curve uses the overall (long-term) standard deviation,
                        // and the limits are unwrapped here, so a null Lsl, Usl or Nominal throws.
                        c.Item().PaddingTop(4)
                            .AlignCenter()
                            .Width(620, Unit.Point).Height(205, Unit.Point)
                            .Svg(CapabilityCharts.BuildHistogramSvg(measurements, vm.Lsl!.Value, vm.Usl!.Value, vm.Nominal!.Value, result.Mean, result.StdDevOverall, 900, 300))
                            .FitArea();
                        c.Item().PaddingTop(14).Text("Measurement Values").FontSize(11).Bold();
                        c.Item().PaddingTop(2).Table(table =>
                        {
                            // Six pairs, each a 22 point number column plus a flexible value
                            // column, make twelve columns, so six measurements fit on a row.
                            table.ColumnsDefinition(columns =>
                            {
                                for (int i = 0; i < 6; i++)
                                {
                                    columns.ConstantColumn(22);
                                    columns.RelativeColumn();
                                }
                            });
                            // Writes one header row of six "No."/"Value" pairs to match the twelve
                            // columns.
                            for (int i = 0; i < 6; i++)
                            {
                                table.Cell().BorderBottom(0.75f).PaddingVertical(2).Text("No.").FontSize(7).Bold().FontColor(Colors.Grey.Darken2);
                                table.Cell().BorderBottom(0.75f).PaddingVertical(2).Text("Value").FontSize(7).Bold().FontColor(Colors.Grey.Darken2);
                            }
                            // Cells wrap every twelve, so with 14 values the numbers 1 to 6 form
                            // the first data row, 7 to 12 the second, and 13 and 14 start the
                            // third.
                            for (int i = 0; i < measurements.Length; i++)
                            {
                                table.Cell().PaddingVertical(2).Text($"{i + 1}.").FontSize(8).FontColor(Colors.Grey.Darken2);
                                table.Cell().PaddingVertical(2).Text($"{measurements[i]:0.0000}").FontSize(8);
                            }
                        });
                    });

                    // The Q-Q block asks for 220 points of free space before it starts, so the
                    // plot is not split across a page break.
                    col.Item().PaddingTop(24).EnsureSpace(220).Row(row =>
                    {
                        row.RelativeItem(2).Column(c =>
                        {
                            c.Item().Text("Anderson-Darling Normality Test (Q-Q Plot)").FontSize(14).Bold();
                            // The reference line comes from the same mean and overall standard
                            // deviation as the histogram curve.
                            c.Item().PaddingTop(4)
                                .Width(372, Unit.Point).Height(190, Unit.Point)
                                .Svg(CapabilityCharts.BuildProbabilityPlotSvg(measurements, result.Mean, result.StdDevOverall, 900, 460)).FitArea();
                        });
                        row.ConstantItem(16);
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Distribution").Bold();
                            // Unlike the result table, which prints AdValue unconditionally, this
                            // panel prints "-" when the normality test cannot be computed.
                            c.Item().Text(result.Normality.IsComputable ? $"Anderson-Darling (AD): {result.Normality.AdValue:0.000}" : "Anderson-Darling (AD): -");
                            c.Item().Text($"p-value: {CapabilityLabels.NormalityPValueText(result.Normality, 0.05)}");
                            // Grey when not computable, green when normal, red when rejected; the
                            // table and banner use orange for the same rejected case.
                            c.Item().PaddingTop(6)
                                .Background(!result.Normality.IsComputable ? Colors.Grey.Lighten3 : result.Normality.IsNormal ? Colors.Green.Lighten4 : Colors.Red.Lighten4)
                                .Padding(8).Text(CapabilityLabels.NormalityStatusText(result.Normality.Status)).Bold();
                        });
                    });

                    col.Item().PaddingTop(24).EnsureSpace(180).Row(row =>
                    {
                        row.RelativeItem(2).Column(c =>
                        {
                            c.Item().Text("Control Chart: Trend of Measurement Values").FontSize(14).Bold();
                            // Centre line and control limits come from the stability result; they
                            // are not recomputed from the array here.
                            c.Item().PaddingTop(4)
                                .Height(130, Unit.Point)
                                .Svg(CapabilityCharts.BuildControlChartSvg(measurements, controlChart.CenterLine, controlChart.UpperControlLimit, controlChart.LowerControlLimit, 1200, 230)).FitArea();
                        });
                        row.ConstantItem(16);
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Stability").Bold();
                            c.Item().Text($"UCL: {controlChart.UpperControlLimit:0.0000}");
                            c.Item().Text($"LCL: {controlChart.LowerControlLimit:0.0000}");
                            c.Item().PaddingTop(6).Background(controlChart.IsStable ? Colors.Green.Lighten4 : Colors.Red.Lighten4)
                                .Padding(8).Text(CapabilityLabels.ControlChartStatusText(controlChart.IsStable)).Bold();
                            // At most the first three violations are listed, so long lists do not
                            // overflow the narrow side panel.
                            foreach (var violation in controlChart.Violations.Take(3))
                            {
                                c.Item().PaddingTop(2).Text(CapabilityLabels.FormatViolation(violation)).FontSize(7);
                            }
                        });
                    });

                    // Everything after this starts on a new page, the release page.
                    col.Item().PageBreak();

                    // The MSA pending note is repeated on the assessment page.
                    if (vm.ShowMsaPendingWarning)
                    {
                        // Shown on the same condition as the first MSA pending note, so a reader
                        // of the release page alone still sees it.
                        col.Item().PaddingBottom(14).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10)
                            .Text("Note: according to the Process Wizard, the Measurement System Analysis (MSA) for this characteristic has not yet been performed/approved - this report is therefore only preliminary (AIAG order: MSA -> Stability -> Capability).")
                            .FontSize(9).Bold();
                    }
                    col.Item().Background(assessmentColor).Padding(12).Text($"ASSESSMENT: {freigabeLabel}").FontSize(14).Bold();
                    // Stability hint on the report.
                    if (!controlChart.IsStable)
                    {
                        // Text-only restatement; the banner above already ranks UNSTABLE ahead of
                        // the other assessment cases.
                        col.Item().PaddingTop(10).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10)
                            .Text("Note: the trend of the measurement values is not stable (special causes detected, see control chart on page 1) - the Cp/Cpk value remains visible above, but per the assessment does not qualify as a reliable capability statement (AIAG order: MSA -> Stability -> Capability).")
                            .FontSize(9).Bold();
                    }
                    // The block appears whenever the result allows conditional release, whether or
                    // not the user chose it. The heading and colours then switch between
                    // justification (orange) and deviation/corrective action (red).
                    bool showReleaseBlock = result.AllowsConditionalRelease;
                    if (showReleaseBlock)
                    {
                        var bgColor = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                        var borderColor = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;
                        col.Item().PaddingTop(16).Background(bgColor).Border(0.75f).BorderColor(borderColor).Padding(10)
                            .Column(c =>
                            {
                                c.Item().Text(vm.IsConditionalRelease ? "Justification for Conditional Release" : "Deviation / Corrective Action")
                                    .Bold().FontSize(10);
                                // Blank or whitespace-only text shows a placeholder that asks for
                                // a reference, so the box never prints empty.
                                c.Item().PaddingTop(2).Text(
                                    string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                        ? "Not yet recorded - please add a deviation/action reference (e.g. 8D no.) in Setup."
                                        : vm.AbweichungMassnahme);
                            });
                    }

                    // When the release block is present the signature section moves up (40 instead
                    // of 90 points of top padding), which helps keep it on the same page.
                    col.Item().PaddingTop(showReleaseBlock ? 40 : 90).AlignCenter().Width(680, Unit.Point).Column(freigabe =>
                    {
                        freigabe.Item().AlignCenter().Text("Document Release").FontSize(16).Bold();
                        freigabe.Item().PaddingTop(6).LineHorizontal(1);
                        // A fixed 60 point spacer keeps the two release columns apart and matches
                        // the spacer in the signature row below.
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
                                // Both sides use a fixed height of 58 so their signature lines sit
                                // at the same level whatever the left side's text needs.
                                c.Item().Height(58).Column(inner =>
                                {
                                    inner.Item().Text("Created / Reviewed By").Bold().FontSize(9);
                                    inner.Item().PaddingTop(6).Text(vm.Pruefer).FontSize(11);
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
                                    // The right side gets a blank line with a "Name" caption, to
                                    // be filled in by hand.
                                    inner.Item().PaddingTop(30).LineHorizontal(1);
                                    inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                c.Item().PaddingTop(6).LineHorizontal(1);
                                c.Item().PaddingTop(3).Text("Date, Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });
                        // Repeats the key identifiers at the bottom of the release page so it can
                        // be matched to the study if the pages are separated.
                        freigabe.Item().PaddingTop(28).AlignCenter().Text($"Part: {vm.Bauteil}  |  Characteristic: {vm.Merkmal}  |  Part Number: {vm.Teilenummer}  |  Study Date: {vm.Datum:yyyy-MM-dd}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                page.Footer().Row(row =>
                {
                    // DateTime.Now is the local time at generation, which can differ from
                    // vm.Datum, the study date printed elsewhere.
                    row.RelativeItem().Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    // QuestPDF fills in CurrentPageNumber and TotalPages during layout, so the
                    // count includes the pages that EnsureSpace adds.
                    row.RelativeItem().AlignRight().Text(text =>
                    {
                        text.Span("Page ").FontSize(8);
                        text.CurrentPageNumber().FontSize(8);
                        text.Span(" of ").FontSize(8);
                        text.TotalPages().FontSize(8);
                    });
                });
            });
        });
    }

    /// <summary>
    /// Returns one message, checked in this order: zero variance, then normality not computable
    /// (split by stability), then normal, then rejected (split by stability). For example, a
    /// non-computable test on an unstable process returns the text that points to UNSTABLE taking
    /// precedence. The normal case does not look at stability.
    /// </summary>
    public static string BuildNormalityHintText(CapabilityResult result)
    {
        // Joins the two labels from the result, so labels Cp and Cpk give "Cp/Cpk".
        var kLabel = result.ShortTermIndexLabel + "/" + result.ShortTermIndexKLabel;
        if (result.HasZeroVarianceWarning)
            return $"Note: normality test not determinable due to zero variance (all measurement values identical) - {kLabel} indices could not be tested for normal distribution. The result is not plausible (see assessment above: RESULT NOT PLAUSIBLE (ZERO VARIANCE)); check measurement data, data entry, or gage resolution.";
        if (!result.Normality.IsComputable)
        {
            // Mirrors the assessment order: UNSTABLE is named as the leading reason, and the
            // missing test is an extra one.
            if (!result.IsStable)
                return $"Note: normality test not determinable (too few measurement values) - {kLabel} indices could not be tested for normal distribution. The assessment above already shows UNSTABLE (takes precedence); the missing normality check is an additional, independent reason why the index is currently not a reliable capability statement.";
            return $"Note: normality test not determinable (too few measurement values) - {kLabel} indices could not be tested for normal distribution, assessment therefore LIMITED ASSESSABILITY (see above).";
        }
        // AD and the p-value text are printed only in the computable branches, where the values
        // exist.
        if (result.Normality.IsNormal) return $"Normality assumption not rejected (AD={result.Normality.AdValue:0.000}, p={CapabilityLabels.NormalityPValueText(result.Normality, 0.05)}) - {kLabel} indices fully significant.";
        if (!result.IsStable) return $"Note: normality assumption rejected (AD={result.Normality.AdValue:0.000}, p={CapabilityLabels.NormalityPValueText(result.Normality, 0.05)}) - {kLabel} indices only of limited significance. The assessment above already shows UNSTABLE (takes precedence); the rejected normality assumption is an additional, independent reason why the index is currently not a reliable capability statement.";
        return $"Note: normality assumption rejected (AD={result.Normality.AdValue:0.000}, p={CapabilityLabels.NormalityPValueText(result.Normality, 0.05)}) - {kLabel} indices only of limited significance, assessment therefore LIMITED ASSESSABILITY (see above, the calculation assumes a normal distribution).";
    }
}
