/*
 * Lays out a landscape A4 PDF report on attribute process capability from a view model and an
 * AttributeCapabilityResult, using the QuestPDF fluent API. Build fixes the method label first,
 * then hands QuestPDF one page handler that defines a header, a content column and a footer. The
 * content runs from process data through MSA status boxes, the result table, zero-defect or
 * all-defective notes, the verdict, the control chart, the subgroup table, and then a forced page
 * break into the release and signature page. The verdict text and its background colour are worked
 * out once in the content and then reused on the release page, so both pages always show the same
 * verdict.
 */
using System;
using System.Linq;
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.App.ViewModels;
using MsaTool.Core.AttributeCapability;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Colors = QuestPDF.Helpers.Colors;
using PageSizes = QuestPDF.Helpers.PageSizes;

namespace MsaTool.App.Reports
{
    /// <summary>
    /// Baut den QuestPDF-Report "Attributive Prozess-/Maschinenfähigkeit" (Binomial/Poisson) mit dem
    /// marken-individuellen Kopf via <see cref="ReportBrandingHeader.AddTo"/>, MSA-Hinweisbox,
    /// Ergebnistabelle, Regelkarte, Subgruppen-Übersicht und Freigabeseite.
    ///
    /// Statistik: die Kennzahlen stammen aus dem <see cref="AttributeCapabilityResult"/>. Der Sigma-Level
    /// wird als "Z-Bench" ausgewiesen. Ein Abschnitt "Subgruppen" zeigt die Tage/Schichten als
    /// Teilstichproben - reine Anzeige.
    /// </summary>
    public static class AttributeCapabilityReportDocument
    {
        /// <summary>
        /// Returns the document without rendering it; a caller still has to generate the PDF from
        /// it. The page handler is stored by QuestPDF and runs when the document is composed, so
        /// view-model and result values are read at that time, apart from methodLabel, which is
        /// fixed here. reportNumber only feeds the header label, and branding is passed unchanged
        /// to ReportBrandingHeader.AddTo.
        /// </summary>
        public static QuestPDF.Infrastructure.IDocument Build(AttributeCapabilityViewModel vm, AttributeCapabilityResult result, int reportNumber, CompanyBranding branding)
        {
            // Any method other than Binomial gets the Poisson label. The same string appears in
            // the process-data block and in the last row of the result table.
            string methodLabel = result.Method == AttributeCapabilityMethod.Binomial
                ? "Binomial (jedes Teil wird genau einmal bewertet)"
                : "Poisson (ein Teil kann mehrere Fehler besitzen)";

            // A single page definition holds everything; QuestPDF breaks the content column onto
            // as many physical pages as needed, with the same header and footer on each.
            return QuestPDF.Fluent.Document.Create(c => c.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, QuestPDF.Infrastructure.Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // As a page header this block repeats on every page, so the machine name and
                // report number stay visible after the forced page break.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        ReportBrandingHeader.AddTo(row, branding);
                        // The D6 format zero-pads the number to six digits, so report 42 prints as
                        // ATTRCAP-000042.
                        row.RelativeItem().AlignRight().Text($"Q-Report: ATTRCAP-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    col.Item().PaddingTop(18).Text("Attributive Prozess-/Maschinenfähigkeit - Report").FontSize(18).Bold();
                    col.Item().PaddingTop(1).Text("Maschine/Anlage: " + vm.Maschine).FontSize(9).Italic().FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(2).LineHorizontal(1);
                });

                page.Content().PaddingTop(10).PaddingBottom(8).Column(col =>
                {
                    // Three equal-width columns side by side: process data, study data, and method
                    // details including the subgroup count and the required index.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Prozessdaten").Bold();
                            c.Item().Text("Maschine/Anlage: " + vm.Maschine);
                            c.Item().Text("Bauteil: " + vm.Bauteil);
                            c.Item().Text("Merkmal: " + vm.Merkmal);
                            c.Item().Text("Teilenummer: " + vm.Teilenummer);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Untersuchung").Bold();
                            c.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}");
                            c.Item().Text("Ersteller: " + vm.Ersteller);
                            c.Item().Text("Abteilung: " + vm.Abteilung);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Verfahren").Bold();
                            c.Item().Text(methodLabel).FontSize(9);
                            c.Item().Text($"Subgruppen: {result.Subgroups.Count}");
                            c.Item().Text($"Anforderung: {result.RequiredIndex:0.00}");
                        });
                    });

                    // The three MSA boxes are checked independently of each other, so which ones
                    // appear, and whether several do, depends only on the view-model flags and on
                    // MsaDoneAtEntry.
                    if (vm.ShowMsaPendingWarning)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10)
                            .Text("Hinweis: Laut Prozess-Assistent wurde die Messsystemanalyse (MSA) für dieses Merkmal noch nicht durchgeführt/freigegeben - dieser Report ist daher nur vorläufig (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).").FontSize(9).Bold();
                    }
                    if (vm.ShowMsaDoneConfirmation)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Green.Lighten4).Border(0.75f).BorderColor(Colors.Green.Darken2).Padding(10)
                            .Text("MSA laut Prozess-Assistent bereits durchgeführt und freigegeben.").FontSize(9).Bold();
                    }
                    // A null MsaDoneAtEntry gets its own grey notice, apart from the pending and
                    // confirmed flags above.
                    if (vm.MsaDoneAtEntry == null)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10)
                            .Text("MSA-Status nicht angegeben - dieser Report ist daher vorläufig.").FontSize(9).Bold();
                    }

                    // --- Ergebnis ---
                    col.Item().PaddingTop(20).Text("Ergebnis").FontSize(14).Bold();
                    // Label columns are twice as wide as value columns, so each row reads label,
                    // value, label, value.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                        });

                        // Cells fill the four-column table row by row, so each Cell/ValueCell call pair
                        // is one label and its value, with two pairs per row. The eight pairs
                        // below give four rows, and an odd number of pairs would leave the last
                        // row half filled.
                        void Cell(string text) => table.Cell().Border(0.75f).Padding(6).Text(text);
                        // This helper formats the value cells, shown bold on a blue background.
                        void ValueCell(string text) => table.Cell().Background(Colors.Blue.Lighten5).Border(0.75f).Padding(6).Text(text).Bold();

                        Cell("Geprüft gesamt");
                        ValueCell($"{result.TotalInspected}");
                        Cell("Fehler gesamt");
                        ValueCell($"{result.TotalDefects}");
                        Cell("Fehlerrate");
                        // The percent format multiplies by 100, so a rate of 0.00125 prints as
                        // 0.1250%.
                        ValueCell($"{result.DefectRate:0.0000%}");
                        Cell("PPM");
                        ValueCell($"{result.Ppm:0}");
                        Cell("Sigma-Level (Z-Bench)");
                        ValueCell($"{result.ZBench:0.000}");
                        Cell("Cpk-Aequivalent");
                        ValueCell($"{result.CpkEquivalent:0.000}");
                        Cell("Anforderung");
                        ValueCell($"{result.RequiredIndex:0.00}");
                        Cell("Verfahren");
                        // The method value uses the plain Cell style instead of ValueCell, so the
                        // last cell is neither bold nor shaded blue.
                        Cell(methodLabel);
                    });

                    // The zero-defect and all-defective notes exclude each other through the
                    // else-if, so when both flags are set only the zero-defect text appears.
                    if (result.IsZeroDefectEstimate)
                    {
                        col.Item().PaddingTop(8).Background(Colors.Blue.Lighten5).Padding(8)
                            .Text("Hinweis: 0 Fehler beobachtet - der Sigma-Level basiert auf der 95%-Konfidenz-Obergrenze der Fehlerrate, nicht auf dem rechnerisch undefinierten Punktschätzer (Phi^-1(1) wäre unendlich). Das ist eine konservative, keine \"unendlich gute\" Kennzahl.").FontSize(8).Italic();
                        // The concrete upper bound line is shown only when the nullable value is
                        // present.
                        if (result.ZeroDefectUpperBoundPpm is double upperBoundPpm)
                        {
                            col.Item().PaddingTop(4).Background(Colors.Blue.Lighten5).Padding(8)
                                .Text($"Konkret: einseitige 95%-Konfidenzobergrenze der Fehlerrate = {upperBoundPpm:0.00} PPM.").FontSize(8).Italic();
                        }

                        // The sample-size note needs both a failed capability result and a
                        // computed sample size; with a capable result it is left out even at zero
                        // defects.
                        if (!result.IsCapable && result.RequiredSampleSizeForZeroDefectClaim is int requiredSampleSize)
                        {
                            col.Item().PaddingTop(4).Background(Colors.Blue.Lighten5).Padding(8)
                                .Text($"Hinweis: Für eine Anforderung von {vm.RequiredIndex:0.00} wären selbst bei 0 Fehlern mindestens {requiredSampleSize:N0} geprüfte Teile nötig (95%-Konfidenz) - bei {result.TotalInspected:N0} geprüften Teilen ist NICHT FAEHIG trotz 0 Fehlern daher statistisch korrekt, keine zu geringe Qualität.").FontSize(8).Italic();
                        }
                    }
                    else if (result.IsAllDefectiveEstimate)
                    {
                        // Reached only when IsZeroDefectEstimate is false.
                        col.Item().PaddingTop(8).Background(Colors.Orange.Lighten4).Padding(8)
                            .Text("Hinweis: 100% Fehleranteil beobachtet - der Sigma-Level basiert auf der 95%-Konfidenz-Untergrenze der Fehlerrate.").FontSize(8).Italic();
                    }

                    // This note does not depend on the zero-defect and all-defective branches
                    // above, so it can appear together with either of them.
                    if (result.IsSmallSampleWarning)
                    {
                        col.Item().PaddingTop(8).Background(Colors.Grey.Lighten3).Padding(8)
                            .Text("Hinweis: Die Aussagekraft ist aufgrund der kleinen Stichprobe eingeschränkt.").FontSize(8).Italic();
                    }

                    // --- Stabilität: Regelkarte ---
                    var controlChart = vm.LastControlChart;
                    // With no control chart the process counts as stable for the verdict, so the
                    // verdict then reflects capability alone, while the grey box further down
                    // marks the missing stability check.
                    bool isStable = controlChart == null || controlChart.IsStable;
                    // True when capability fails or the chart shows instability. It controls the
                    // conditional-release prefix, the deviation box and the spacing of the release
                    // block.
                    bool showNotCapable = !result.IsCapable || !isStable;
                    string verdictTextBase = isStable
                        ? (result.IsCapable ? $"FAEHIG (Anforderung {result.RequiredIndex:0.00} erreicht)" : $"NICHT FAEHIG (Anforderung {result.RequiredIndex:0.00} nicht erreicht)")
                        : $"NICHT STABIL - FAEHIGKEIT NICHT BELASTBAR (Cpk-Aequivalent={result.CpkEquivalent:0.000}, Anforderung {result.RequiredIndex:0.00})";
                    // The conditional-release prefix is added only when showNotCapable is true.
                    // For example, no chart, IsCapable false and IsConditionalRelease true give
                    // "BEWERTUNG: BEDINGT FREIGEGEBEN - NICHT FAEHIG (Anforderung …)". A capable,
                    // stable result never gets the prefix, even if IsConditionalRelease is set.
                    string verdictText = showNotCapable && vm.IsConditionalRelease
                        ? $"BEWERTUNG: BEDINGT FREIGEGEBEN - {verdictTextBase}"
                        : $"BEWERTUNG: {verdictTextBase}";
                    // Instability wins over everything and gives orange. Next, a capable result
                    // gives green. A not-capable result is orange under conditional release and
                    // red otherwise.
                    var verdictBackground = !isStable ? Colors.Orange.Lighten4 : result.IsCapable ? Colors.Green.Lighten4 : vm.IsConditionalRelease ? Colors.Orange.Lighten4 : Colors.Red.Lighten4;
                    col.Item().PaddingTop(14).Background(verdictBackground).Padding(12).Text(verdictText).FontSize(14).Bold();
                    // The chart block and the grey "not performed" box exclude each other; which
                    // one appears depends only on whether LastControlChart is null.
                    if (controlChart != null)
                    {
                        // The chart type follows the chart's own Method rather than result.Method.
                        string chartLabel = controlChart.Method == AttributeCapabilityMethod.Binomial ? "p-Chart" : "u-Chart";
                        // EnsureSpace moves the whole chart row to the next page when less than
                        // 180 points remain, so the chart and its assessment column stay together.
                        col.Item().PaddingTop(16).EnsureSpace(180).Row(row =>
                        {
                            row.RelativeItem(2).Column(c =>
                            {
                                c.Item().Text("Stabilität: Regelkarte (" + chartLabel + ")").FontSize(14).Bold();
                                // The SVG is drawn at 1200 by 230 and FitArea scales it into the
                                // 130-point-high slot, so the drawing size sets the aspect ratio,
                                // not the printed size.
                                var svg = AttributeCapabilityCharts.BuildAttributeControlChartSvg(controlChart, 1200, 230);
                                c.Item().PaddingTop(4).Height(130).Svg(svg).FitArea();
                            });
                            row.ConstantItem(16);
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Bewertung").Bold();
                                c.Item().Text($"Mittellinie: {controlChart.CenterLine:0.0000}");
                                c.Item().Text($"Subgruppen: {controlChart.Points.Count}");
                                // Status colour: red when the chart is unstable, grey when the
                                // chart reports degenerate control limits, and green otherwise.
                                c.Item().PaddingTop(6).Background(!controlChart.IsStable ? Colors.Red.Lighten4 : controlChart.HasDegenerateControlLimits ? Colors.Grey.Lighten3 : Colors.Green.Lighten4).Padding(8)
                                    .Text(AttributeControlChartLabels.StatusText(controlChart.StatusCategory)).Bold();
                                // Take(3) limits the list to the first three violations in the
                                // chart's order; any further ones are not printed.
                                foreach (var violation in controlChart.Violations.Take(3))
                                {
                                    c.Item().PaddingTop(2).Text(AttributeControlChartLabels.FormatViolation(violation)).FontSize(7);
                                }
                            });
                        });
                        // This repeats the instability as a note under the chart. The verdict
                        // above already reports it as not reliable.
                        if (!controlChart.IsStable)
                        {
                            col.Item().PaddingTop(6).Background(Colors.Orange.Lighten4).Padding(8)
                                .Text("Hinweis: Der Prozess ist NICHT stabil - die Kennzahl bleibt oben sichtbar, gilt gemäß Bewertung aber nicht als belastbare Fähigkeitsaussage (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).").FontSize(8).Italic();
                        }
                    }
                    else
                    {
                        // The subgroup count in the text comes from the result and not from a
                        // chart, since no chart exists in this branch.
                        col.Item().PaddingTop(10).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10)
                            .Text($"Stabilitätsprüfung (Regelkarte) nicht durchgeführt - benötigt mindestens 2 Subgruppen (vorhanden: {result.Subgroups.Count}). " +
                                  "Die Fähigkeitskennzahl oben ist ohne Stabilitätsnachweis nur vorläufig (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).").FontSize(9).Italic();
                    }

                    // --- Subgruppen ---
                    col.Item().PaddingTop(20).EnsureSpace(150).Column(c =>
                    {
                        // EnsureSpace on the enclosing column keeps the heading and the start of
                        // the table from being split across pages when less than 150 points
                        // remain.
                        c.Item().Text("Subgruppen (Tage/Schichten)").FontSize(12).Bold();
                        c.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1.5f);
                            });

                            // Table header cells repeat at the top of each page if the subgroup
                            // list runs past a page break.
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCell).Text("Label").Bold().FontSize(8);
                                header.Cell().Element(HeaderCell).Text("Geprüft").Bold().FontSize(8);
                                header.Cell().Element(HeaderCell).Text("Fehler").Bold().FontSize(8);
                                header.Cell().Element(HeaderCell).Text("Fehlerrate").Bold().FontSize(8);
                            });

                            // Rows follow the order of result.Subgroups, and each subgroup adds
                            // four cells, which fill exactly one row of the four-column table.
                            foreach (var subgroup in result.Subgroups)
                            {
                                // The rate is computed locally; a subgroup with zero inspected
                                // parts shows 0.00% instead of dividing by zero. For example, 3
                                // defects out of 200 give 0.015, printed as 1.50%.
                                double rate = subgroup.InspectedCount > 0 ? (double)subgroup.DefectCount / subgroup.InspectedCount : 0d;
                                Cell(subgroup.Label);
                                Cell($"{subgroup.InspectedCount}");
                                Cell($"{subgroup.DefectCount}");
                                Cell($"{rate:0.00%}");
                            }

                            // Static because it only styles the container passed in, and it is
                            // applied through Element to each header cell.
                            static IContainer HeaderCell(IContainer container) =>
                                container.Background(Colors.Grey.Lighten3).Border(0.75f).PaddingVertical(2).PaddingHorizontal(5);

                            // A different Cell from the one in the result table: thinner borders,
                            // tighter padding and 8-point text to fit many subgroup rows.
                            void Cell(string text) => table.Cell().Border(0.5f).PaddingVertical(1).PaddingHorizontal(5).Text(text).FontSize(8);
                        });
                    });

                    // Forces the release section onto a new page, whatever room is left after the
                    // subgroup table.
                    col.Item().PageBreak();

                    // Only the pending-MSA warning is repeated on the release page; the confirmed
                    // and missing-status boxes appear only on the first page.
                    if (vm.ShowMsaPendingWarning)
                    {
                        col.Item().PaddingBottom(14).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10)
                            .Text("Hinweis: Laut Prozess-Assistent wurde die Messsystemanalyse (MSA) für dieses Merkmal noch nicht durchgeführt/freigegeben - dieser Report ist daher nur vorläufig (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).").FontSize(9).Bold();
                    }
                    // Reuses verdictText and verdictBackground from above, so the signed page and
                    // the results page cannot show different verdicts.
                    col.Item().Background(verdictBackground).Padding(12).Text(verdictText).FontSize(14).Bold();
                    // The heading and colours switch on IsConditionalRelease: orange for a
                    // justification of conditional release, red for a deviation or action entry.
                    if (showNotCapable)
                    {
                        col.Item().PaddingTop(16).Background(vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5)
                            .Border(0.75f).BorderColor(vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1).Padding(10)
                            .Column(nc =>
                            {
                                nc.Item().Text(vm.IsConditionalRelease ? "Begründung der Bedingten Freigabe" : "Abweichung / Maßnahme").Bold().FontSize(10);
                                // Null, empty or whitespace-only text is replaced by a request to
                                // enter a deviation or action reference, so the box is never
                                // blank.
                                nc.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                    ? "Noch nicht erfasst - bitte Abweichungs-/Maßnahmenverweis (z.B. 8D-Nr.) im Setup ergänzen."
                                    : vm.AbweichungMassnahme);
                            });
                    }

                    // --- Freigabe ---
                    col.Item().PaddingTop(showNotCapable ? 40 : 90).AlignCenter().Width(680).Column(freigabe =>
                    {
                        // The release block gets less top padding when the deviation box sits
                        // above it, and more when that box is missing.
                        freigabe.Item().AlignCenter().Text("Dokumentfreigabe").FontSize(16).Bold();
                        freigabe.Item().PaddingTop(6).LineHorizontal(1);
                        freigabe.Item().PaddingTop(28).Row(row =>
                        {
                            row.RelativeItem().Text("Freigabe").FontSize(13).Bold();
                            row.ConstantItem(60);
                            row.RelativeItem().Text("Freigabe (QM-Verantwortlicher)").FontSize(13).Bold();
                        });
                        freigabe.Item().PaddingTop(18).Row(row =>
                        {
                            // The left signature block is prefilled with the author and study
                            // date; only the signature line stays empty.
                            row.RelativeItem().Column(sign =>
                            {
                                sign.Item().Height(58).Column(inner =>
                                {
                                    inner.Item().Text("Erstellt / Geprüft durch").Bold().FontSize(9);
                                    inner.Item().PaddingTop(6).Text(vm.Ersteller).FontSize(11);
                                    inner.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}").FontSize(10);
                                });
                                sign.Item().PaddingTop(6).LineHorizontal(1);
                                sign.Item().PaddingTop(3).Text("Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            row.ConstantItem(60);
                            // The right signature block has no prefilled data: a blank line for
                            // the name, then a line for date and signature.
                            row.RelativeItem().Column(sign =>
                            {
                                sign.Item().Height(58).Column(inner =>
                                {
                                    inner.Item().PaddingTop(30).LineHorizontal(1);
                                    inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                sign.Item().PaddingTop(6).LineHorizontal(1);
                                sign.Item().PaddingTop(3).Text("Datum, Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });
                        // A summary line under the signatures repeats machine, part,
                        // characteristic and study date, so the release page can be identified by
                        // itself.
                        freigabe.Item().PaddingTop(28).AlignCenter().Text($"Maschine: {vm.Maschine}  |  Bauteil: {vm.Bauteil} - {vm.Merkmal}  |  Untersuchung vom {vm.Datum:dd.MM.yyyy}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                page.Footer().Row(row =>
                {
                    // DateTime.Now is read while the footer is composed, so the timestamp is local
                    // generation time and not the study date.
                    row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    row.RelativeItem().AlignRight().Text(t =>
                    {
                        t.Span("Seite ").FontSize(8);
                        // CurrentPageNumber and TotalPages are filled in by QuestPDF during
                        // layout, so the page count includes pages added by the forced break and
                        // by overflowing tables.
                        t.CurrentPageNumber().FontSize(8);
                        t.Span(" von ").FontSize(8);
                        t.TotalPages().FontSize(8);
                    });
                });
            }));
        }
    }
}
