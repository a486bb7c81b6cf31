/*
 * Lays out a landscape A4 PDF report for a Gage R&R study from a view model and an already
 * computed GageRRResult. No statistics are computed here: the code only formats values, multiplies
 * standard deviations by 6, and passes measurements to the chart builders. The raw measurements
 * are converted once into GageRRMeasurement values for the range and X-bar charts. The result
 * supplies the variance components, percentages, ndc, the interaction decision, the rating
 * categories and the ANOVA rows. Content runs from study info through the result table,
 * assessment, charts, ANOVA and raw values, then a forced page break before the repeated
 * assessment and the release signatures.
 */
using MsaTool.App.En.ViewModels;
using MsaTool.Core.GageRR;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Generates a QuestPDF report document for an MSA2 study.
/// Includes study variation, ranges per appraiser, and ANOVA-based results.
/// </summary>
public static class Msa2ReportDocument
{
    /// <summary>
    /// Every entry in vm.Measurements must have a non-null Value, otherwise the mapping below
    /// throws before any layout exists. reportNumber only labels the header, and branding is passed
    /// unchanged to ReportBrandingHeader.
    /// </summary>
    public static IDocument Build(
        Msa2ViewModel vm,
        GageRRResult result,
        int reportNumber,
        MsaTool.App.Administration.CompanyBranding branding)
    {
        // The mapping is materialized into an array because both the range chart and the X-bar
        // chart read it. Teil, Pruefer and Wiederholung map to part, operator and repetition
        // numbers. The `!` only silences the compiler and does not guard against null.
        var measurements = vm.Measurements
            .Select(m => new GageRRMeasurement
            {
                PartNumber = m.Teil,
                OperatorNumber = m.Pruefer,
                Repetition = m.Wiederholung,
                Value = m.Value!.Value
            })
            .ToArray();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape orientation with 1.2 cm margins gives enough width for the two charts
                // placed side by side and for the eight-column value table.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // Header content repeats on every page, so the branding and report number appear
                // on each sheet.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        ReportBrandingHeader.AddTo(row, branding);
                        // The D6 format pads to at least six digits, so 42 prints as EN-000042,
                        // while 1234567 prints in full as EN-1234567.
                        row.RelativeItem().AlignRight().Text($"Q-Report: EN-{reportNumber:D6}")
                            .FontSize(9).FontColor(Colors.Grey.Darken2);
                    });

                    col.Item().PaddingTop(18).Text("Measurement System Analysis (Gage R&R) - MSA2 Report")
                        .FontSize(18).Bold();
                    col.Item().PaddingTop(6)
                        .Text($"Gage: {vm.Pruefmittel}  |  No. {vm.PruefmittelNummer}")
                        .FontSize(13).Bold()
                        .FontColor(Colors.Blue.Darken3);
                    col.Item().PaddingTop(1).Text($"measured on part: {vm.Bauteil} - {vm.Merkmal} ({vm.Teilenummer})")
                        .FontSize(9).Italic().FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(4).LineHorizontal(1);
                });

                // Everything in this column flows across pages. EnsureSpace, ShowEntire and
                // PageBreak below control where the breaks fall.
                page.Content().PaddingTop(4).PaddingBottom(8).Column(col =>
                {
                    // Header table: study info
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Gage").Bold().FontColor(Colors.Blue.Darken3);
                            c.Item().Text($"Gage: {vm.Pruefmittel}");
                            c.Item().Text($"Gage No.: {vm.PruefmittelNummer}");
                            c.Item().Text($"Resolution: {vm.Aufloesung:0.0000}");
                            c.Item().Text($"Calibration Certificate: {vm.Kalibrierzertifikat}");
                            // A missing calibration expiry prints a dash instead of an empty date.
                            c.Item().Text(vm.KalibrierGueltigBis.HasValue
                                ? $"Valid Until: {vm.KalibrierGueltigBis:yyyy-MM-dd}"
                                : "Valid Until: -");
                        });

                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Part / Study").Bold();
                            c.Item().Text($"Part: {vm.Bauteil}");
                            c.Item().Text($"Characteristic: {vm.Merkmal}");
                            c.Item().Text($"Part Number: {vm.Teilenummer}");
                            c.Item().Text($"Parts (p) / Appraisers (o) / Reps (r): {vm.PartCount} / {vm.OperatorCount} / {vm.RepetitionCount}");
                            // Only a strictly positive Toleranz counts as specified, so zero or a
                            // negative value selects the %StudyVar wording. The %Tolerance cells
                            // further down depend on the result's nullable values, not on this
                            // check.
                            c.Item().Text(vm.Toleranz > 0
                                ? $"Tolerance: {vm.Toleranz:0.000} mm (USL {vm.Usl:0.000} / LSL {vm.Lsl:0.000})"
                                : "Tolerance: not specified (assessment based on %StudyVar)");
                        });

                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Study").Bold();
                            c.Item().Text($"Date: {vm.Datum:yyyy-MM-dd}");
                            c.Item().Text($"Created By: {vm.Ersteller}");
                            c.Item().Text($"Department: {vm.Abteilung}");
                            c.Item().Text(string.IsNullOrWhiteSpace(vm.EmpbNummer)
                                ? "EMPB No.: -"
                                : $"EMPB No.: {vm.EmpbNummer}");
                        });
                    });

                    // Result
                    col.Item().PaddingTop(20).Text("Result").Bold().FontSize(14);
                    // The four relative widths add up to 6.2, so the component column takes about
                    // 40% of the width (2.5 / 6.2) and the three number columns share the rest.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2.5f);
                            columns.RelativeColumn(1.3f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.2f);
                        });

                        // This local helper is static, so it cannot capture anything and the table
                        // is passed in explicitly. Cells fill left to right and wrap every four
                        // calls, so the four Head calls form the header row and each group of four
                        // Cell calls forms one data row.
                        static void Head(string text, ref TableDescriptor table)
                        {
                            table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).Padding(6).Text(text).Bold();
                        }

                        static void Cell(string text, ref TableDescriptor table)
                        {
                            table.Cell().Border(0.75f).Padding(6).Text(text);
                        }

                        Head("Component", ref table);
                        Head("Variation (6*SD)", ref table);
                        Head("% Study Var", ref table);
                        // The header still reads n/a when there is no tolerance, so the column
                        // stays in place and keeps the grid at four cells per row.
                        Head(vm.Toleranz > 0 ? "% Tolerance" : "% Tolerance (n/a)", ref table);

                        Cell("Repeatability (EV)", ref table);
                        // A standard deviation times 6 gives the spread covering six sigma; for
                        // example, SD 0.002 prints as 0.01200 mm. The "0.0%" format multiplies by
                        // 100, so a stored fraction of 0.1234 prints as 12.3%.
                        Cell($"{result.StdDevEquipment * 6:0.00000} mm", ref table);
                        Cell($"{result.PercentStudyVarEquipment:0.0%}", ref table);
                        // A null tolerance percentage prints a dash, so the row keeps its four
                        // cells.
                        Cell(result.PercentToleranceEquipment.HasValue ? $"{result.PercentToleranceEquipment:0.0%}" : "-", ref table);

                        Cell("Reproducibility (AV)", ref table);
                        Cell($"{result.StdDevAppraiser * 6:0.00000} mm", ref table);
                        Cell($"{result.PercentStudyVarAppraiser:0.0%}", ref table);
                        Cell(result.PercentToleranceAppraiser.HasValue ? $"{result.PercentToleranceAppraiser:0.0%}" : "-", ref table);

                        // The GRR row uses the combined StdDevGrr from the result; it is not
                        // recomputed here from EV and AV.
                        Cell("Total Gage R&R (GRR)", ref table);
                        Cell($"{result.StdDevGrr * 6:0.00000} mm", ref table);
                        Cell($"{result.PercentStudyVarGrr:0.0%}", ref table);
                        Cell(result.PercentToleranceGrr.HasValue ? $"{result.PercentToleranceGrr:0.0%}" : "-", ref table);

                        // PV appears after GRR, and its percentages come directly from the result
                        // like the other rows.
                        Cell("Part-to-Part Variation (PV)", ref table);
                        Cell($"{result.StdDevPart * 6:0.00000} mm", ref table);
                        Cell($"{result.PercentStudyVarPart:0.0%}", ref table);
                        Cell(result.PercentTolerancePart.HasValue ? $"{result.PercentTolerancePart:0.0%}" : "-", ref table);
                    });

                    col.Item().PaddingTop(10).Row(row =>
                    {
                        row.RelativeItem().Text($"Number of Distinct Categories (ndc): {result.NumberOfDistinctCategories}").Bold().FontSize(10);
                        // The wording depends only on InteractionPooled. The p-value prints to
                        // four decimals in both cases, so a reader can check the pooling decision.
                        row.RelativeItem().AlignRight().Text($"Part x Appraiser Interaction: {(result.InteractionPooled ? "not significant - pooled into EV" : "significant - included in GRR")} (p={result.PValueInteraction:0.0000})")
                            .FontSize(9).FontColor(Colors.Grey.Darken2);
                    });

                    // The three labels are looked up once and reused in both assessment banners,
                    // so the first and last pages always match.
                    var ratingText = MsaTool.App.En.Common.Msa2Labels.RatingText(result.RatingCategory);
                    var ratingBasis = MsaTool.App.En.Common.Msa2Labels.RatingBasisText(result.RatingBasis);
                    var studyVarRating = MsaTool.App.En.Common.Msa2Labels.StudyVarRatingText(result.StudyVarRatingCategory);
                    // A conditional release only adds a prefix; the rating text, its basis and the
                    // %StudyVar rating still appear after it.
                    var assessmentText = vm.IsConditionalRelease
                        ? $"CONDITIONALLY RELEASED - {ratingText} {ratingBasis}  |  Also based on %StudyVar: {studyVarRating}"
                        : $"{ratingText} {ratingBasis}  |  Also based on %StudyVar: {studyVarRating}";
                    // The conditional release flag takes precedence over the rating and always
                    // gives orange. Otherwise Capable gives green, ConditionallyCapable gives
                    // orange, and any other category gives red.
                    var assessmentColor = vm.IsConditionalRelease
                        ? Colors.Orange.Lighten4
                        : result.RatingCategory == GageRRRatingCategory.Capable
                            ? Colors.Green.Lighten4
                            : result.RatingCategory == GageRRRatingCategory.ConditionallyCapable
                                ? Colors.Orange.Lighten4
                                : Colors.Red.Lighten4;
                    col.Item().PaddingTop(14).Background(assessmentColor)
                        .Padding(12).Text($"ASSESSMENT: {assessmentText}")
                        .FontSize(13).Bold();

                    // EnsureSpace(240) moves this block to the next page when less than 240 points
                    // remain, so the heading is never split from its charts.
                    col.Item().PaddingTop(20).EnsureSpace(240).Column(body =>
                    {
                        body.Item().Text("Variation by Source / Ranges per Appraiser").Bold().FontSize(12);
                        body.Item().PaddingTop(4).Row(row =>
                        {
                            // The SVG is drawn for a 700×260 canvas, and FitArea scales it to the
                            // 200-point-high slot without cropping.
                            row.RelativeItem().Height(200).Svg(Msa2Charts.BuildVarianceComponentsBarChartSvg(result, 700, 260)).FitArea();
                            // The range chart takes the flat measurement array together with the
                            // part, operator and repetition counts, which it uses to group the
                            // values.
                            row.RelativeItem().Height(200).Svg(Msa2Charts.BuildRangeChartSvg(measurements, vm.PartCount, vm.OperatorCount, vm.RepetitionCount, 700, 260)).FitArea();
                        });
                    });

                    col.Item().PaddingTop(16).EnsureSpace(240).Column(body =>
                    {
                        body.Item().Text("Reproducibility / Means per Appraiser (X-bar)").Bold().FontSize(12);
                        // A wider 1200×260 canvas is fitted into a fixed 760×185 box that is
                        // centred on the page, giving room for one series per appraiser.
                        body.Item().PaddingTop(4).AlignCenter().Width(760).Height(185).Svg(Msa2Charts.BuildXBarChartSvg(measurements, vm.PartCount, vm.OperatorCount, vm.RepetitionCount, 1200, 260)).FitArea();
                    });

                    // ShowEntire keeps the ANOVA heading and table together, moving the whole
                    // block to the next page instead of splitting it.
                    col.Item().PaddingTop(12).ShowEntire().Column(body =>
                    {
                        body.Item().Text("ANOVA Table (Detail)").Bold().FontSize(12);
                        body.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2.5f);
                                columns.RelativeColumn(1f);
                                columns.RelativeColumn(1.3f);
                                columns.RelativeColumn(1.3f);
                            });

                            // These helpers mirror the result-table ones but use less padding and
                            // a 9-point font. Because they live in a separate lambda scope, their
                            // names do not clash with the earlier Head and Cell.
                            static void Head(string text, ref TableDescriptor table)
                            {
                                table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).Padding(3).Text(text).FontSize(9).Bold();
                            }

                            static void Cell(string text, ref TableDescriptor table)
                            {
                                table.Cell().Border(0.75f).Padding(3).Text(text).FontSize(9);
                            }

                            Head("Source", ref table);
                            Head("DF", ref table);
                            Head("SS", ref table);
                            Head("MS", ref table);

                            // One row is written per AnovaTable entry, in the order the result
                            // provides. Source labels pass through CoreMessages.TranslateText
                            // before printing.
                            foreach (var row in result.AnovaTable)
                            {
                                Cell(MsaTool.App.En.Common.CoreMessages.TranslateText(row.Source), ref table);
                                Cell($"{row.DegreesOfFreedom}", ref table);
                                Cell($"{row.SumOfSquares:0.000000}", ref table);
                                // A row without a mean square prints a dash, so every ANOVA row
                                // keeps exactly four cells.
                                Cell(row.MeanSquare.HasValue ? $"{row.MeanSquare:0.000000}" : "-", ref table);
                            }
                        });
                    });

                    // Unlike the ANOVA block, this table splits between rows onto the next pages.
                    // EnsureSpace(150) starts it on a new page when less than 150 points remain, so
                    // the heading stays with its first rows.
                    col.Item().PaddingTop(20).EnsureSpace(150).Column(body =>
                    {
                        body.Item().Text("Measurement Values").Bold().FontSize(12);
                        body.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Eight equal columns hold two side-by-side sets of the four
                                // fields Part, Appraiser, Rep and Value.
                                for (var i = 0; i < 8; i++)
                                {
                                    columns.RelativeColumn();
                                }
                            });

                            static void HeadCell(string header, ref TableDescriptor table)
                            {
                                table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).PaddingVertical(3).PaddingHorizontal(5).Text(header).FontSize(8).Bold();
                            }

                            // The four headers are emitted twice, once above each half of the
                            // split list.
                            for (var i = 0; i < 2; i++)
                            {
                                HeadCell("Part", ref table);
                                HeadCell("Appraiser", ref table);
                                HeadCell("Rep", ref table);
                                HeadCell("Value", ref table);
                            }

                            static void Cell(string text, ref TableDescriptor table)
                            {
                                table.Cell().Border(0.5f).PaddingVertical(2).PaddingHorizontal(5).Text(text).FontSize(8);
                            }

                            // The list is split in reading order down two halves: halfSize is the
                            // count divided by two, rounded up. With 45 rows, halfSize is 23, so
                            // rows 0–22 go on the left and rows 23–44 on the right. An empty list
                            // produces only the header row.
                            var rows = vm.Measurements.ToList();
                            var halfSize = (rows.Count + 1) / 2;
                            for (var i = 0; i < halfSize; i++)
                            {
                                var left = rows[i];
                                Cell($"{left.Teil}", ref table);
                                Cell($"{left.Pruefer}", ref table);
                                Cell($"{left.Wiederholung}", ref table);
                                Cell($"{left.Value:0.0000}", ref table);

                                // On an odd count the last left row has no partner; for example,
                                // with 45 rows and i = 22, the index 45 is out of range and the
                                // else branch runs.
                                if (i + halfSize < rows.Count)
                                {
                                    var right = rows[i + halfSize];
                                    Cell($"{right.Teil}", ref table);
                                    Cell($"{right.Pruefer}", ref table);
                                    Cell($"{right.Wiederholung}", ref table);
                                    Cell($"{right.Value:0.0000}", ref table);
                                }
                                else
                                {
                                    // Four empty cells keep the row at eight cells, so the
                                    // following content does not shift into the wrong columns.
                                    Cell("", ref table);
                                    Cell("", ref table);
                                    Cell("", ref table);
                                    Cell("", ref table);
                                }
                            }
                        });
                    });

                    // The forced break makes the assessment, any deviation box and the release
                    // block always start on a new page, whatever the table above left behind.
                    col.Item().PageBreak();

                    // This repeats the banner from the first page with the same text and color, so
                    // the release page can be read on its own.
                    col.Item().Background(assessmentColor)
                        .Padding(12).Text($"ASSESSMENT: {assessmentText}")
                        .FontSize(13).Bold();

                    // Anything other than Capable, including ConditionallyCapable, counts as not
                    // acceptable and shows the box below. It also reduces the gap above the
                    // release block from 90 to 40 points to make room for the box.
                    var notAcceptable = result.RatingCategory != GageRRRatingCategory.Capable;

                    // Deviation / corrective action when the study is not acceptable
                    if (notAcceptable)
                    {
                        // Orange marks a conditional release and red marks a plain failure,
                        // matching the banner colors above.
                        var boxBackground = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                        var boxBorder = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;
                        col.Item().PaddingTop(16).Background(boxBackground).Border(0.75f).BorderColor(boxBorder).Padding(10).Column(body =>
                        {
                            body.Item().Text(vm.IsConditionalRelease ? "Justification for Conditional Release" : "Deviation / Corrective Action")
                                .FontSize(10).Bold();
                            // A blank AbweichungMassnahme prints a placeholder prompt, so a report
                            // with nothing recorded is visibly incomplete instead of silently
                            // empty.
                            body.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                ? "Not yet recorded - please add a deviation/action reference (e.g. 8D no.) in Setup."
                                : vm.AbweichungMassnahme);
                        });
                    }

                    // Release with signature fields
                    col.Item().PaddingTop(notAcceptable ? 40 : 90).AlignCenter().Width(680).Column(freigabe =>
                    {
                        // The release section is fixed at 680 points wide and centred, so both
                        // signature columns keep the same width on any page.
                        freigabe.Item().AlignCenter().Text("Document Release").FontSize(16).Bold();
                        freigabe.Item().PaddingTop(6).LineHorizontal(1);

                        freigabe.Item().PaddingTop(28).Row(row =>
                        {
                            row.RelativeItem().Text("Release").Bold().FontSize(13);
                            // A 60-point constant gutter separates the two columns; the signature
                            // row below uses the same gutter so the columns line up.
                            row.ConstantItem(60);
                            row.RelativeItem().Text("Release (Quality Manager)").Bold().FontSize(13);
                        });

                        // The blank signature column reserves 58 points for the name line. This
                        // matches the 58-point block in the left column, so both lower signature
                        // lines sit at the same height.
                        static void SignCol(ColumnDescriptor c)
                        {
                            c.Item().Height(58).Column(inner =>
                            {
                                inner.Item().PaddingTop(30).LineHorizontal(1);
                                inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            c.Item().PaddingTop(6).LineHorizontal(1);
                            c.Item().PaddingTop(3).Text("Date, Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                        }

                        freigabe.Item().PaddingTop(18).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                // The left column is filled in with Ersteller and the study Datum,
                                // while the right column is left blank for a handwritten entry.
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
                            row.RelativeItem().Column(SignCol);
                        });

                        // This summary line repeats the gage, part and study date beneath the
                        // signatures, so a separated release page can still be traced to its
                        // study.
                        freigabe.Item().PaddingTop(28).AlignCenter()
                            .Text($"Gage: {vm.Pruefmittel} ({vm.PruefmittelNummer})  |  Part: {vm.Bauteil} - {vm.Merkmal}  |  Study Date: {vm.Datum:yyyy-MM-dd}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                // The footer repeats on every page; the page numbers are placeholders that
                // QuestPDF fills in during layout, giving "Page n of N".
                page.Footer().Row(row =>
                {
                    // DateTime.Now is the local clock when the layout is composed, so it can
                    // differ from the study date printed elsewhere.
                    row.RelativeItem().Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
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
