/*
 * Composes a landscape A4 Gage R&R report as a QuestPDF document from the study view model and an
 * already computed GageRRResult, without rendering it. Build first copies the view-model readings
 * into GageRRMeasurement records for the charts. It then lays out a branded header, a content
 * column and a footer with page numbers. The content runs from study data through the variance
 * table, the ndc and interaction line, a coloured rating banner, three SVG charts, the ANOVA table
 * and the readings table. A forced page break then starts a final page that repeats the banner,
 * may show a deviation box and ends with the sign-off block.
 */
using MsaTool.App.Common;
using MsaTool.App.Administration;
using MsaTool.App.ViewModels;
using MsaTool.Core.GageRR;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.Reports
{
    /// <summary>
    /// Stateless holder for the report layout: every input comes in through Build's parameters, so
    /// one call yields one self-contained document description.
    /// </summary>
    public static class Msa2ReportDocument
    {
        /// <summary>
        /// Baut das PDF als QuestPDF-IDocument (ohne zu rendern).
        /// </summary>
        public static IDocument Build(Msa2ViewModel vm, GageRRResult result, int reportNumber, CompanyBranding branding)
        {
            // Converts the view-model rows once and shares the array between the range chart and
            // the X-bar chart. m.Value!.Value throws InvalidOperationException for any row whose
            // nullable value is empty, so every reading must be filled in before Build is called.
            var measurements = vm.Measurements.Select(m => new GageRRMeasurement
            {
                PartNumber = m.Teil,
                OperatorNumber = m.Pruefer,
                Repetition = m.Wiederholung,
                Value = m.Value!.Value
            }).ToArray();

            // Document.Create only records the layout callbacks; the page content is composed
            // later, when the returned IDocument is generated.
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape A4 gives the wide rows the room they need: the three-column info
                    // block, the charts placed side by side and the eight-column readings table.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.2f, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            ReportBrandingHeader.AddTo(row, branding);
                            // D6 zero-pads the number to six digits, e.g. reportNumber 42 prints
                            // "MSA2-000042". Numbers above 999999 simply print with more digits.
                            row.RelativeItem().AlignRight().Text($"Q-Report: MSA2-{reportNumber:D6}")
                                .FontSize(9).FontColor(Colors.Grey.Darken2);
                        });
                        col.Item().PaddingTop(18).Text("Messsystemanalyse (Gage R&R) - MSA2-Report")
                            .FontSize(18).Bold();
                        // Plain string concatenation turns null property values into empty text,
                        // so a missing gauge name or number leaves a blank rather than throwing.
                        col.Item().PaddingTop(6).Text("Messmittel: " + vm.Pruefmittel + "  |  Nr. " + vm.PruefmittelNummer)
                            .FontSize(13).Bold().FontColor(Colors.Blue.Darken3);
                        col.Item().PaddingTop(1).Text($"gemessen an Prüfobjekt: {vm.Bauteil} - {vm.Merkmal} ({vm.Teilenummer})")
                            .FontSize(9).Italic().FontColor(Colors.Grey.Darken2);
                        col.Item().PaddingTop(4).LineHorizontal(1);
                    });

                    // The content area is a single column, so each col.Item() below is stacked in
                    // order and flows across pages as space runs out.
                    page.Content().PaddingTop(4).PaddingBottom(8).Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Messmittel").Bold().FontColor(Colors.Blue.Darken3);
                                c.Item().Text("Prüfmittel: " + vm.Pruefmittel);
                                c.Item().Text("Prüfmittel-Nr.: " + vm.PruefmittelNummer);
                                c.Item().Text($"Auflösung: {vm.Aufloesung:0.0000}");
                                c.Item().Text("Kalibrierschein: " + vm.Kalibrierzertifikat);
                                // A missing calibration expiry prints a dash instead of an empty
                                // date.
                                c.Item().Text(vm.KalibrierGueltigBis.HasValue
                                    ? $"Gültig bis: {vm.KalibrierGueltigBis:dd.MM.yyyy}" : "Gültig bis: -");
                            });
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Prüfobjekt / Studie").Bold();
                                c.Item().Text("Bauteil: " + vm.Bauteil);
                                c.Item().Text("Merkmal: " + vm.Merkmal);
                                c.Item().Text("Teile-/Ident-Nr.: " + vm.Teilenummer);
                                c.Item().Text($"Teile (p) / Prüfer (o) / Wdh (r): {vm.PartCount} / {vm.OperatorCount} / {vm.RepetitionCount}");
                                // The tolerance line, the fourth table header and the pass basis
                                // all hinge on Toleranz > 0. With no positive tolerance, the
                                // report states that the rating is based on %StudyVar, and the
                                // specification limits are not printed.
                                c.Item().Text(vm.Toleranz > 0
                                    ? $"Toleranz: {vm.Toleranz:0.000} mm (OSG {vm.Usl:0.000} / USG {vm.Lsl:0.000})"
                                    : "Toleranz: nicht angegeben (Bewertung nach %StudyVar)");
                            });
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Untersuchung").Bold();
                                c.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}");
                                c.Item().Text("Ersteller: " + vm.Ersteller);
                                c.Item().Text("Abteilung: " + vm.Abteilung);
                                // Blank or whitespace-only EMPB numbers are shown as a dash so the
                                // label never stands alone.
                                c.Item().Text(string.IsNullOrWhiteSpace(vm.EmpbNummer) ? "EMPB-Nr.: -" : "EMPB-Nr.: " + vm.EmpbNummer);
                            });
                        });

                        col.Item().PaddingTop(20).Text("Ergebnis").Bold().FontSize(14);
                        // The four result rows below fill this table cell by cell, left to right.
                        // Each component therefore needs exactly four cells, or every later row
                        // shifts.
                        col.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                // Relative widths 2.5 : 1.3 : 1.2 : 1.2 give the component name
                                // about 40% of the table width (2.5 of 6.2).
                                c.RelativeColumn(2.5f);
                                c.RelativeColumn(1.3f);
                                c.RelativeColumn(1.2f);
                                c.RelativeColumn(1.2f);
                            });
                            HeaderCell("Komponente");
                            HeaderCell("Streuung (6*SD)");
                            HeaderCell("% Study Var");
                            // The header only changes its label. Whether a cell shows a percentage
                            // is decided separately per row by the HasValue checks below.
                            HeaderCell(vm.Toleranz > 0 ? "% Toleranz" : "% Toleranz (n/a)");
                            BodyCell("Wiederholpräzision (EV)");
                            // The spread column is six standard deviations, e.g. StdDevEquipment
                            // 0.002 prints "0.01200 mm".
                            BodyCell($"{result.StdDevEquipment * 6:0.00000} mm");
                            // The "%" custom format multiplies by 100, so the result fractions
                            // print as percentages, e.g. 0.123 becomes "12.3%".
                            BodyCell($"{result.PercentStudyVarEquipment:0.0%}");
                            // A null tolerance percentage prints "-". This keeps the row at four
                            // cells when no tolerance is set.
                            BodyCell(result.PercentToleranceEquipment.HasValue ? $"{result.PercentToleranceEquipment:0.0%}" : "-");
                            BodyCell("Reproduzierbarkeit (AV)");
                            BodyCell($"{result.StdDevAppraiser * 6:0.00000} mm");
                            BodyCell($"{result.PercentStudyVarAppraiser:0.0%}");
                            BodyCell(result.PercentToleranceAppraiser.HasValue ? $"{result.PercentToleranceAppraiser:0.0%}" : "-");
                            BodyCell("Gesamte Messsystemstreuung (GRR)");
                            BodyCell($"{result.StdDevGrr * 6:0.00000} mm");
                            BodyCell($"{result.PercentStudyVarGrr:0.0%}");
                            BodyCell(result.PercentToleranceGrr.HasValue ? $"{result.PercentToleranceGrr:0.0%}" : "-");
                            BodyCell("Teil-zu-Teil-Streuung (PV)");
                            BodyCell($"{result.StdDevPart * 6:0.00000} mm");
                            BodyCell($"{result.PercentStudyVarPart:0.0%}");
                            BodyCell(result.PercentTolerancePart.HasValue ? $"{result.PercentTolerancePart:0.0%}" : "-");

                            // These local functions are declared after their calls, which C#
                            // allows. They capture this table, so each table in this method needs
                            // its own pair.
                            void HeaderCell(string t) => table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).Padding(6).Text(t).Bold();
                            void BodyCell(string t) => table.Cell().Border(0.75f).Padding(6).Text(t);
                        });

                        // Anzahl unterscheidbarer Kategorien (ndc) und Interaktions-p-Wert.
                        col.Item().PaddingTop(10).Row(row =>
                        {
                            row.RelativeItem().Text($"Anzahl unterscheidbarer Kategorien (ndc): {result.NumberOfDistinctCategories}")
                                .FontSize(10).Bold();
                            // InteractionPooled chooses the wording, while the p-value is always
                            // printed to four decimals, so a reader can check the choice against
                            // it.
                            row.RelativeItem().AlignRight().Text(
                                $"Interaktion Teil x Prüfer: {(result.InteractionPooled ? "nicht signifikant - in EV gepoolt" : "signifikant - in GRR enthalten")} (p={result.PValueInteraction:0.0000})")
                                .FontSize(9).FontColor(Colors.Grey.Darken2);
                        });

                        // Both branches share the same rating, basis and %StudyVar text.
                        // Conditional release only adds the prefix, so the wording has to be
                        // edited in two places to stay in step.
                        var ratingText = vm.IsConditionalRelease
                            ? $"BEDINGT FREIGEGEBEN - {Msa2Labels.RatingText(result.RatingCategory)} {Msa2Labels.RatingBasisText(result.RatingBasis)}  |  Zusätzlich nach %StudyVar: {Msa2Labels.StudyVarRatingText(result.StudyVarRatingCategory)}"
                            : $"{Msa2Labels.RatingText(result.RatingCategory)} {Msa2Labels.RatingBasisText(result.RatingBasis)}  |  Zusätzlich nach %StudyVar: {Msa2Labels.StudyVarRatingText(result.StudyVarRatingCategory)}";
                        // Conditional release forces orange whatever the category. Otherwise
                        // Capable is green, ConditionallyCapable orange, and any other category
                        // red. The colour is computed once so both rating banners match.
                        var ratingColor = vm.IsConditionalRelease
                            ? Colors.Orange.Lighten4
                            : (result.RatingCategory == GageRRRatingCategory.Capable
                                ? Colors.Green.Lighten4
                                : (result.RatingCategory == GageRRRatingCategory.ConditionallyCapable ? Colors.Orange.Lighten4
                                    : Colors.Red.Lighten4));

                        // This is the first of two identical banners. The second repeats
                        // ratingText and ratingColor on the final page.
                        col.Item().PaddingTop(14)
                            .Background(ratingColor)
                            .Padding(12)
                            .Text("BEWERTUNG: " + ratingText)
                            .FontSize(13).Bold();

                        // Streudiagramme zur visuellen Beurteilung.
                        col.Item().PaddingTop(20).EnsureSpace(240).Column(c =>
                        {
                            c.Item().Text("Streuung nach Quelle / Spannweiten je Prüfer").Bold().FontSize(12);
                            c.Item().PaddingTop(4).Row(row =>
                            {
                                // The SVGs are drawn at 700×260 and scaled into a 200-high slot by
                                // FitArea, which keeps the aspect ratio. Their size changes only
                                // the drawing's proportions and does not set their space on the
                                // page.
                                row.RelativeItem().Height(200).Svg(Msa2Charts.BuildVarianceComponentsBarChartSvg(result, 700, 260)).FitArea();
                                // The range chart gets the part, operator and repetition counts
                                // alongside the flattened readings, so it can group the readings
                                // per operator.
                                row.RelativeItem().Height(200).Svg(Msa2Charts.BuildRangeChartSvg(
                                    measurements, vm.PartCount, vm.OperatorCount, vm.RepetitionCount, 700, 260)).FitArea();
                            });
                        });

                        // EnsureSpace(240) moves the X-bar section to a new page when less than
                        // 240 points remain, so its heading stays with its chart.
                        col.Item().PaddingTop(16).EnsureSpace(240).Column(c =>
                        {
                            c.Item().Text("Reproduzierbarkeit / Mittelwerte je Prüfer (X-quer)").Bold().FontSize(12);
                            // The wider 1200×260 drawing is fitted into a fixed 760×185 box and
                            // centred.
                            c.Item().PaddingTop(4).AlignCenter().Width(760).Height(185).Svg(Msa2Charts.BuildXBarChartSvg(
                                measurements, vm.PartCount, vm.OperatorCount, vm.RepetitionCount, 1200, 260)).FitArea();
                        });

                        // The ANOVA table is kept in one piece on one page.
                        col.Item().PaddingTop(12).ShowEntire().Column(c =>
                        {
                            c.Item().Text("ANOVA-Tabelle (Detail)").Bold().FontSize(12);
                            c.Item().PaddingTop(4).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(2.5f);
                                    columns.RelativeColumn(1f);
                                    columns.RelativeColumn(1.3f);
                                    columns.RelativeColumn(1.3f);
                                });
                                HeaderCell2("Quelle");
                                HeaderCell2("FG");
                                HeaderCell2("SS");
                                HeaderCell2("MS");
                                // Rows print in the order AnovaTable yields them. A null
                                // MeanSquare, as on a total line, prints "-" so each row keeps
                                // four cells.
                                foreach (var row in result.AnovaTable)
                                {
                                    BodyCell2(row.Source);
                                    BodyCell2($"{row.DegreesOfFreedom}");
                                    BodyCell2($"{row.SumOfSquares:0.000000}");
                                    BodyCell2(row.MeanSquare.HasValue ? $"{row.MeanSquare:0.000000}" : "-");
                                }

                                void HeaderCell2(string t) => table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).Padding(3).Text(t).FontSize(9).Bold();
                                void BodyCell2(string t) => table.Cell().Border(0.75f).Padding(3).Text(t).FontSize(9);
                            });
                        });

                        // The readings table splits between rows onto the next pages. `EnsureSpace`
                        // starts it on a new page when less than 150 pt remain, so the heading stays
                        // with its first rows.
                        col.Item().PaddingTop(20).EnsureSpace(150).Column(c =>
                        {
                            c.Item().Text("Messwerte").Bold().FontSize(12);
                            c.Item().PaddingTop(4).Table(table =>
                            {
                                // Messdaten sind in 2 Spaltenpaare aufgeteilt (kompakt, weniger Scrollen)
                                table.ColumnsDefinition(columns =>
                                {
                                    // Eight equal columns hold two side-by-side groups of Teil,
                                    // Prüfer, Wdh and Messwert.
                                    for (int i = 0; i < 8; i++) columns.RelativeColumn(1f);
                                });
                                for (int pair = 0; pair < 2; pair++)
                                {
                                    HeaderCell3("Teil");
                                    HeaderCell3("Prüfer");
                                    HeaderCell3("Wdh");
                                    HeaderCell3("Messwert");
                                }
                                // This table reads vm.Measurements directly rather than the
                                // converted array, so readings print in view-model order. The
                                // :0.0000 format prints nothing for a null value.
                                var rows = vm.Measurements.ToList();
                                // The rows are split into a left and a right half, with the extra
                                // row going left. For example, 5 readings give half = 3: the left
                                // side shows rows 0–2, the right side rows 3–4, and the third line
                                // gets four blank cells. Zero readings give half = 0, which leaves
                                // only the headers.
                                int half = (rows.Count + 1) / 2;
                                for (int i = 0; i < half; i++)
                                {
                                    var left = rows[i];
                                    BodyCell3($"{left.Teil}"); BodyCell3($"{left.Pruefer}"); BodyCell3($"{left.Wiederholung}"); BodyCell3($"{left.Value:0.0000}");
                                    if (i + half < rows.Count)
                                    {
                                        var right = rows[i + half];
                                        BodyCell3($"{right.Teil}"); BodyCell3($"{right.Pruefer}"); BodyCell3($"{right.Wiederholung}"); BodyCell3($"{right.Value:0.0000}");
                                    }
                                    else
                                    {
                                        // Blank filler cells complete the eight-cell line. Without
                                        // them, the next left reading would wrap into the
                                        // right-hand columns.
                                        BodyCell3("");
                                        BodyCell3("");
                                        BodyCell3("");
                                        BodyCell3("");
                                    }
                                }

                                void HeaderCell3(string t) => table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).PaddingVertical(3).PaddingHorizontal(5).Text(t).FontSize(8).Bold();
                                void BodyCell3(string t) => table.Cell().Border(0.5f).PaddingVertical(2).PaddingHorizontal(5).Text(t).FontSize(8);
                            });
                        });

                        // A forced break puts the repeated rating banner, the deviation box and
                        // the sign-off on a page of their own.
                        col.Item().PageBreak();
                        col.Item()
                            .Background(ratingColor)
                            .Padding(12)
                            .Text("BEWERTUNG: " + ratingText)
                            .FontSize(13).Bold();

                        // Abweichung/Maßnahme nur bei nicht grüner Bewertung - bei bedingter
                        // Freigabe in Orange, sonst in Rot hervorgehoben.
                        bool hasDeviation = result.RatingCategory != GageRRRatingCategory.Capable;
                        // The box appears for any category other than Capable, including
                        // ConditionallyCapable. This holds even if the release is not marked
                        // conditional, in which case it is titled "Abweichung / Maßnahme" and
                        // drawn in red.
                        if (hasDeviation)
                        {
                            var deviationBackground = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                            var deviationBorder = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;
                            col.Item().PaddingTop(16).Background(deviationBackground).Border(0.75f).BorderColor(deviationBorder).Padding(10).Column(c =>
                            {
                                c.Item().Text(vm.IsConditionalRelease
                                    ? "Begründung der Bedingten Freigabe" : "Abweichung / Maßnahme")
                                    .Bold().FontSize(10);
                                // An empty or whitespace-only entry prints a placeholder asking
                                // for the deviation reference, so the box is never blank.
                                c.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                    ? "Noch nicht erfasst - bitte Abweichungs-/Maßnahmenverweis (z.B. 8D-Nr.) im Setup ergänzen."
                                    : vm.AbweichungMassnahme);
                            });
                        }

                        // Dokumentfreigabe mit Ersteller/Datum und zwei Unterschriftsfeldern.
                        col.Item().PaddingTop(hasDeviation ? 40 : 90).AlignCenter().Width(680).Column(freigabe =>
                        {
                            freigabe.Item().AlignCenter().Text("Dokumentfreigabe").Bold().FontSize(16);
                            freigabe.Item().PaddingTop(6).LineHorizontal(1);
                            freigabe.Item().PaddingTop(28).Row(row =>
                            {
                                row.RelativeItem().Text("Freigabe").FontSize(13).Bold();
                                // The fixed 60-point spacer matches the one in the signature row
                                // below, so both headings line up over their signature columns.
                                row.ConstantItem(60);
                                row.RelativeItem().Text("Freigabe (QM-Verantwortlicher)").FontSize(13).Bold();
                            });
                            freigabe.Item().PaddingTop(18).Row(row =>
                            {
                                row.RelativeItem().Column(signature =>
                                {
                                    // Both signature blocks use a 58-point top area so their
                                    // signature lines sit at the same height. The left one holds
                                    // the author and date, the right one a blank name line.
                                    signature.Item().Height(58).Column(inner =>
                                    {
                                        inner.Item().Text("Erstellt / Geprüft durch").Bold().FontSize(9);
                                        inner.Item().PaddingTop(6).Text(vm.Ersteller).FontSize(11);
                                        inner.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}").FontSize(10);
                                    });
                                    signature.Item().PaddingTop(6).LineHorizontal(1);
                                    signature.Item().PaddingTop(3).Text("Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                row.ConstantItem(60);
                                row.RelativeItem().Column(signature =>
                                {
                                    signature.Item().Height(58).Column(inner =>
                                    {
                                        // The top padding pushes the empty name line down inside
                                        // the fixed height, in line with the printed author text
                                        // beside it.
                                        inner.Item().PaddingTop(30).LineHorizontal(1);
                                        inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                    });
                                    signature.Item().PaddingTop(6).LineHorizontal(1);
                                    signature.Item().PaddingTop(3).Text("Datum, Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                            });
                            freigabe.Item().PaddingTop(28).AlignCenter().Text(
                                $"Messmittel: {vm.Pruefmittel} ({vm.PruefmittelNummer})  |  Prüfobjekt: {vm.Bauteil} - {vm.Merkmal}  |  Untersuchung vom {vm.Datum:dd.MM.yyyy}")
                                .FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                    });

                    page.Footer().Row(row =>
                    {
                        // DateTime.Now is read when the footer is composed, so the timestamp
                        // records the time of generation, not the study date printed elsewhere.
                        row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}")
                            .FontSize(8);
                        row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0")
                            .FontSize(8);
                        // CurrentPageNumber and TotalPages are filled in by QuestPDF during
                        // layout, giving "Seite n von m" on every page.
                        row.RelativeItem().AlignRight().Text(t =>
                        {
                            t.Span("Seite ").FontSize(8);
                            t.CurrentPageNumber().FontSize(8);
                            t.Span(" von ").FontSize(8);
                            t.TotalPages().FontSize(8);
                        });
                    });
                });
            });
        }

    }
}
