/*
 * Builds a QuestPDF document (A4 landscape) that reports a gage capability study from the view
 * model's inputs and a computed GaugeCapabilityResult. The header holds branding, the report
 * number and the gage and part identity. The content starts with three info columns, a result
 * table, a coloured assessment banner, a stability chart and a grid of the raw measurements. A
 * page break then starts a release section: the same assessment banner, a deviation box only when
 * the result is not capable, and a signature block. The assessment text and colour are computed
 * once and reused on both pages.
 */
using MsaTool.Core.GaugeCapability;
using MsaTool.App.En.ViewModels;
using MsaTool.App.En.Administration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Engineering-protocol-style MSA1 report (gage capability).
/// </summary>
public static class Msa1ReportDocument
{
    public static IDocument Build(Msa1ViewModel vm, GaugeCapabilityResult result, int reportNumber, CompanyBranding branding)
    {
        // Copies the readings into an array that both the chart and the value grid use. Every
        // measurement must have a value, because reading .Value on an empty nullable throws
        // InvalidOperationException before any layout is built.
        var measurements = vm.Measurements.Select(m => m.Value!.Value).ToArray();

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
                        // The D6 format pads the number with zeros to six digits, so report number
                        // 42 prints as EN-000042.
                        row.RelativeItem().AlignRight()
                            .Text($"Q-Report: EN-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    col.Item().PaddingTop(18).Text("Gage Capability (Cg/Cgk) - MSA1 Report").FontSize(18).Bold();
                    col.Item().PaddingTop(6).Text($"Gage: {vm.Pruefmittel}  |  No. {vm.PruefmittelNummer}").FontSize(13).Bold().FontColor(Colors.Blue.Darken3);
                    col.Item().PaddingTop(1).Text($"measured on part: {vm.Bauteil} - {vm.Merkmal} ({vm.Teilenummer})").FontSize(9).Italic().FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(4).LineHorizontal(1);
                });

                page.Content().PaddingTop(4).Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Gage").Bold().FontColor(Colors.Blue.Darken3);
                            c.Item().Text($"Gage: {vm.Pruefmittel}");
                            c.Item().Text($"Gage No.: {vm.PruefmittelNummer}");
                            c.Item().Text($"Resolution: {vm.Aufloesung:0.0000}");
                            c.Item().Text($"Calibration Certificate: {vm.Kalibrierzertifikat}");
                            // A missing calibration expiry date prints as a dash instead of an
                            // empty date.
                            c.Item().Text(vm.KalibrierGueltigBis.HasValue
                                ? $"Valid Until: {vm.KalibrierGueltigBis:yyyy-MM-dd}"
                                : "Valid Until: -");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Part / Tolerance").Bold();
                            c.Item().Text($"Part: {vm.Bauteil}");
                            c.Item().Text($"Characteristic: {vm.Merkmal}");
                            c.Item().Text($"Part Number: {vm.Teilenummer}");
                            c.Item().Text($"USL: {vm.Usl:0.000} mm");
                            c.Item().Text($"LSL: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Reference Value (Master Part): {vm.ReferenceValue:0.000} mm");
                            // The total tolerance is derived here rather than read from the
                            // result. With USL 10.050 and LSL 9.950 it prints 0.100 mm. If either
                            // limit is null, the lifted subtraction gives null and the value after
                            // the colon stays blank.
                            c.Item().Text($"Tolerance (Total): {(vm.Usl - vm.Lsl):0.000} mm");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Study").Bold();
                            c.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}");
                            c.Item().Text($"Appraiser: {vm.Pruefer}");
                            c.Item().Text($"Department: {vm.Abteilung}");
                            // The count comes from the result, not from the view model's list, so
                            // it shows what the calculation actually used.
                            c.Item().Text($"Measurements: {result.SampleSize}");
                        });
                    });

                    col.Item().PaddingTop(20).Text("Result").FontSize(14).Bold();

                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // There are four columns in a 2:1:2:1 pattern of label and value, so
                            // each row shows two metric pairs, e.g. Mean and its value next to Cg
                            // and its value.
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                        });

                        // Cells fill the table left to right and wrap after every fourth one. The
                        // order of the calls below therefore sets the layout: each run of four
                        // calls makes one row.
                        static void Cell(string text, ref TableDescriptor table) =>
                            table.Cell().Border(0.75f).Padding(6).Text(text);

                        Cell("Mean", ref table);
                        Cell($"{result.Mean:0.0000}", ref table);
                        Cell("Cg", ref table);
                        Cell($"{result.Cg:0.000}", ref table);
                        Cell("Standard Deviation", ref table);
                        Cell($"{result.StdDev:0.00000}", ref table);
                        Cell("Cgk", ref table);
                        Cell($"{result.Cgk:0.000}", ref table);
                        Cell("Sample Size", ref table);
                        Cell($"{result.SampleSize}", ref table);
                        Cell("Cgk Requirement", ref table);
                        Cell($"{result.RequiredIndex:0.00}", ref table);
                    });

                    // Capable wins outright, and the conditional-release flag is only looked at
                    // when the study failed. This gives three outcomes: green capable, orange
                    // conditionally released, or red not capable.
                    var assessment = result.IsCapable
                        ? $"CAPABLE (Cg={result.Cg:0.000}, Cgk={result.Cgk:0.000}, requirement {result.RequiredIndex:0.00} met)"
                        : vm.IsConditionalRelease
                            ? $"CONDITIONALLY RELEASED - NOT CAPABLE (Cg={result.Cg:0.000}, Cgk={result.Cgk:0.000}, requirement {result.RequiredIndex:0.00} not met)"
                            : $"NOT CAPABLE (Cg={result.Cg:0.000}, Cgk={result.Cgk:0.000}, requirement {result.RequiredIndex:0.00} not met)";
                    var assessmentColor = result.IsCapable ? Colors.Green.Lighten4 : vm.IsConditionalRelease ? Colors.Orange.Lighten4 : Colors.Red.Lighten4;
                    col.Item().PaddingTop(24).Background(assessmentColor).Padding(12).Text($"ASSESSMENT: {assessment}").FontSize(14).Bold();

                    // EnsureSpace moves the chart and its title to the next page when less than
                    // 320 points remain, so the heading is never split from the chart.
                    col.Item().PaddingTop(24).EnsureSpace(320).Column(chartCol =>
                    {
                        chartCol.Item().Text("Stability Trend").FontSize(14).Bold();
                        // The SVG is drawn at 1200 by 260 and FitArea scales it into the 720 by
                        // 230 box. The reference value and both limits must be non-null here, or
                        // the .Value reads throw.
                        chartCol.Item().PaddingTop(4).AlignCenter().Width(720).Height(230)
                            .Svg(Msa1Charts.BuildStabilityChartSvg(measurements, vm.ReferenceValue!.Value, vm.Lsl!.Value, vm.Usl!.Value, 1200, 260))
                            .FitArea();
                    });

                    col.Item().PaddingTop(20).EnsureSpace(200).Column(tableCol =>
                    {
                        tableCol.Item().Text("Measurement Values").FontSize(12).Bold();
                        tableCol.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Defines twelve columns as six pairs of a narrow fixed index
                                // column and a flexible value column.
                                for (var c = 0; c < 6; c++)
                                {
                                    columns.ConstantColumn(22);
                                    columns.RelativeColumn();
                                }
                            });

                            // The No./Value header is repeated once per pair so that every pair of
                            // columns has its own heading.
                            for (var c = 0; c < 6; c++)
                            {
                                table.Cell().BorderBottom(0.75f).PaddingVertical(2).Text("No.").Bold().FontSize(7).FontColor(Colors.Grey.Darken2);
                                table.Cell().BorderBottom(0.75f).PaddingVertical(2).Text("Value").Bold().FontSize(7).FontColor(Colors.Grey.Darken2);
                            }

                            // Values flow row by row across the six pairs. Readings 1 to 6 fill
                            // the first row; with 25 readings there are five rows, and the last
                            // holds only reading 25.
                            for (var i = 0; i < measurements.Length; i++)
                            {
                                table.Cell().PaddingVertical(2).Text($"{i + 1}.").FontSize(8).FontColor(Colors.Grey.Darken2);
                                table.Cell().PaddingVertical(2).Text($"{measurements[i]:0.0000}").FontSize(8);
                            }
                        });
                    });

                    // Forces the release section onto a fresh page, which is why the assessment
                    // banner is repeated just below.
                    col.Item().PageBreak();

                    col.Item().Background(assessmentColor).Padding(12).Text($"ASSESSMENT: {assessment}").FontSize(14).Bold();

                    var notCapable = !result.IsCapable;
                    if (notCapable)
                    {
                        // The box uses orange for a conditional release and red for a plain
                        // failure, matching the banner colour chosen above.
                        var detailBackground = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                        var detailBorder = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;
                        col.Item().PaddingTop(16).Background(detailBackground).Border(0.75f).BorderColor(detailBorder).Padding(10).Column(detailCol =>
                        {
                            detailCol.Item().Text(vm.IsConditionalRelease ? "Justification for Conditional Release" : "Deviation / Corrective Action").FontSize(10).Bold();
                            // A blank or whitespace-only entry is replaced by a prompt, so the box
                            // is never printed empty.
                            detailCol.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme) ? "Not yet recorded - please add a deviation/action reference (e.g. 8D no.) in Setup." : vm.AbweichungMassnahme);
                        });
                    }

                    // The top gap is smaller when the deviation box is present, since the box
                    // already takes up vertical space before the release block.
                    col.Item().PaddingTop(notCapable ? 40 : 90).AlignCenter().Width(680).Column(freigabe =>
                    {
                        freigabe.Item().AlignCenter().Text("Document Release").FontSize(16).Bold();

                        freigabe.Item().PaddingTop(6).LineHorizontal(1);

                        freigabe.Item().PaddingTop(28).Row(row =>
                        {
                            row.RelativeItem().Text("Release").FontSize(13).Bold();

                            // An empty fixed 60-point item separates the two release columns. The
                            // same spacer is used in the row below, so the headings line up over
                            // their signature areas.
                            row.ConstantItem(60);

                            row.RelativeItem().Text("Release (Quality Manager)").FontSize(13).Bold();
                        });

                        freigabe.Item().PaddingTop(18).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                // A fixed height of 58 keeps the left column's printed details and
                                // the right column's blank name line the same height, so both
                                // signature lines fall at one level.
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
                                    // Left blank on purpose: the quality manager's name is written
                                    // by hand on this line.
                                    inner.Item().PaddingTop(30).LineHorizontal(1);
                                    inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                c.Item().PaddingTop(6).LineHorizontal(1);
                                c.Item().PaddingTop(3).Text("Date, Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });

                        // Repeats the gage, part and study date in small print, so the release
                        // page can be identified if it is separated from the rest.
                        freigabe.Item().PaddingTop(28).AlignCenter()
                            .Text($"Gage: {vm.Pruefmittel} ({vm.PruefmittelNummer})  |  Part: {vm.Bauteil} - {vm.Merkmal}  |  Study Date: {vm.Datum:yyyy-MM-dd}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                page.Footer().Row(row =>
                {
                    // Uses local time at the moment the document is composed, not the study date.
                    row.RelativeItem().Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    // QuestPDF fills in the current page and the total page count when it lays out
                    // each page, giving text such as Page 2 of 3.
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
