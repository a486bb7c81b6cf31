/*
 * Turns a study's metadata view model and its computed attribute-MSA result into a QuestPDF
 * document. Build defines one landscape page template; QuestPDF repeats its header and footer and
 * lets the content column flow over as many pages as it needs. The content stacks study metadata,
 * a key-figure table, a colour-coded verdict, an optional deviation box, SVG gauges and a
 * per-appraiser chart, and a per-part detail table. After a forced page break it repeats the
 * verdict and adds the narrative and a signature block. The view model's appraiser display-name
 * lookup is used in every place that shows an appraiser, and KappaText formats the nullable kappa
 * values.
 */
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.App.ViewModels;
using MsaTool.Core.AttributeMsa;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.Reports
{
    /// <summary>
    /// Attribute-MSA report (AIAG Type 3): landscape A4 with branding header and Q-report number,
    /// gauge / object / study data, key figure table with per-appraiser values, overall assessment,
    /// deviation/measure reference when critical, gauges, per-appraiser chart, detail per part and
    /// appraiser, suitability narrative and signature block.
    /// </summary>
    public static class AttributeMsaReportDocument
    {
        /// <summary>
        /// Labels for every boolean in the detail table: true renders as InOrder and false as
        /// NotInOrder, for both the reference value and each trial.
        /// </summary>
        private const string InOrder = "i.O.";
        private const string NotInOrder = "n.i.O.";

        /// <summary>
        /// Composes the whole report from vm (metadata and name lookup), result (all figures and
        /// flags), reportNumber (shown zero-padded in the header) and branding (passed straight to
        /// the header helper); nothing is written here, the caller generates the returned document.
        /// </summary>
        public static IDocument Build(
            AttributeMsaViewModel vm,
            AttributeMsaResult result,
            int reportNumber,
            CompanyBranding branding)
        {
            // Joined once in AppraiserResults order for the study box; for example, two appraisers
            // produce one comma-separated line such as "name1, name2".
            string appraiserNames = string.Join(", ",
                result.AppraiserResults.Select(a => vm.GetAppraiserDisplayName(a.OperatorNumber)));

            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape A4 is about 842 pt wide, and 1.2 cm margins take about 34 pt per
                    // side, leaving roughly 774 pt; the later fixed widths of 700 and 680 are
                    // sized to fit inside that.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.2f, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    // Header content repeats on every page, so the branding, report number and
                    // gauge line appear on each one.
                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            ReportBrandingHeader.AddTo(row, branding);
                            // D6 zero-pads to six digits, so 42 prints as MSA3-000042; a number
                            // with more than six digits prints in full rather than being cut.
                            row.RelativeItem().AlignRight().Text($"Q-Report: MSA3-{reportNumber:D6}")
                                .FontSize(9).FontColor(Colors.Grey.Darken2);
                        });
                        col.Item().PaddingTop(18).Text("Attributive Messsystemanalyse (Type 3) - MSA3-Report")
                            .FontSize(18).Bold();
                        col.Item().PaddingTop(6)
                            .Text("Prüfmittel: " + vm.Pruefmittel + "  |  Nr. " + vm.PruefmittelNummer)
                            .FontSize(13).Bold().FontColor(Colors.Blue.Darken3);
                        col.Item().PaddingTop(1)
                            .Text($"gemessen an Prüfobjekt: {vm.Bauteil} - {vm.Merkmal} ({vm.Teilenummer})")
                            .FontSize(9).Italic().FontColor(Colors.Grey.Darken2);
                        col.Item().PaddingTop(4).LineHorizontal(1);
                    });

                    page.Content().PaddingTop(4).Column(col =>
                    {
                        // Three RelativeItems with no weights share the width equally, giving
                        // gauge, object and study columns of the same width.
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Prüfmittel").Bold().FontColor(Colors.Blue.Darken3);
                                c.Item().Text("Prüfmittel: " + vm.Pruefmittel);
                                c.Item().Text("Prüfmittel-Nr.: " + vm.PruefmittelNummer);
                                // Resolution is always shown with four decimals, for example 0.01
                                // becomes 0.0100; the decimal separator follows the current
                                // culture.
                                c.Item().Text($"Auflösung: {vm.Aufloesung:0.0000}");
                                c.Item().Text("Kalibrierschein: " + vm.Kalibrierzertifikat);
                            });
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Prüfobjekt / Studie").Bold();
                                c.Item().Text("Bauteil: " + vm.Bauteil);
                                c.Item().Text("Merkmal: " + vm.Merkmal);
                                c.Item().Text("Teile-/Ident-Nr.: " + vm.Teilenummer);
                                c.Item().Text($"Teile (p) / Prüfer (o) / Wdh (r): {vm.PartCount} / {vm.OperatorCount} / {vm.RepetitionCount}");
                            });
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Untersuchung").Bold();
                                // In this custom format the dots are literal, so the date reads
                                // day.month.year whatever the culture.
                                c.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}");
                                c.Item().Text("Ersteller: " + vm.Ersteller);
                                c.Item().Text("Abteilung: " + vm.Abteilung);
                                c.Item().Text("Prüfer: " + appraiserNames);
                            });
                        });

                        col.Item().PaddingTop(20).Row(row =>
                        {
                            row.AutoItem().Text("Ergebnis").FontSize(14).Bold();
                            // The colour check order matters: IsFullyGood is tested first, so a
                            // result with both flags set shows green, and one with neither shows
                            // orange.
                            row.RelativeItem().AlignRight().AlignMiddle()
                                .Text(AttributeMsaLabels.SuitabilityText(result.Suitability))
                                .FontSize(12).Bold()
                                .FontColor(result.IsFullyGood ? Colors.Green.Darken2 :
                                    result.IsCritical ? Colors.Red.Darken2 : Colors.Orange.Darken3);
                        });

                        // Column weights 2.4 : 1.1 : 1.5 give the label column about 47 % of the
                        // table width (2.4 of 5.0).
                        col.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2.4f);
                                columns.RelativeColumn(1.1f);
                                columns.RelativeColumn(1.5f);
                            });

                            // QuestPDF fills table cells left to right and wraps after three, so
                            // each group of three helper calls forms one row; an extra or missing
                            // call would shift every later row by one column.
                            HeaderCell("Kennzahl");
                            HeaderCell("Wert");
                            HeaderCell("Bewertung");

                            DataCell("Gesamtübereinstimmung (Score vs Attribute)");
                            // The percent format multiplies by 100, so the result value must be a
                            // fraction: 0.925 renders as 92.5 % with the culture's separator and
                            // percent symbol.
                            ValueCell($"{result.OverallAgreementPercent:0.0%}");
                            DataCell(AttributeMsaLabels.AgreementText(result.AgreementCategory));

                            DataCell("Gesamtwiederholbarkeit");
                            ValueCell($"{result.OverallRepeatabilityPercent:0.0%}");
                            DataCell(AttributeMsaLabels.RepeatabilityText(result.RepeatabilityCategory));

                            DataCell("Kappa gesamt (gegen Referenz, chance-korrigiert)");
                            ValueCell(KappaText(result.OverallKappaVsReference));
                            DataCell(AttributeMsaLabels.KappaText(result.KappaCategory));

                            // Each appraiser adds three rows with an empty assessment cell, so two
                            // appraisers make 3 + 3 × 2 = 9 data rows under the header.
                            foreach (AttributeMsaAppraiserResult appraiser in result.AppraiserResults)
                            {
                                string name = vm.GetAppraiserDisplayName(appraiser.OperatorNumber);

                                DataCell("  davon " + name + " - Übereinstimmung");
                                ValueCell($"{appraiser.AgreementPercent:0.0%}");
                                DataCell("");

                                DataCell("  davon " + name + " - Wiederholbarkeit");
                                ValueCell($"{appraiser.RepeatabilityPercent:0.0%}");
                                DataCell("");

                                DataCell("  davon " + name + " - Kappa");
                                ValueCell(KappaText(appraiser.KappaVsReference));
                                DataCell("");
                            }

                            // These local functions capture table and are callable above their
                            // declaration; they differ only in background and bold weight, with
                            // values on light blue.
                            void HeaderCell(string text)
                            {
                                table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).Padding(6).Text(text)
                                    .Bold();
                            }

                            void DataCell(string text)
                            {
                                table.Cell().Border(0.75f).Padding(6).Text(text);
                            }

                            void ValueCell(string text)
                            {
                                table.Cell().Background(Colors.Blue.Lighten5).Border(0.75f).Padding(6).Text(text)
                                    .Bold();
                            }
                        });

                        // EnsureSpace(60) starts the verdict box on a new page when less than 60
                        // pt remain, so the box is not left as a heading on its own; the
                        // background uses the same green/red/orange order as the result heading.
                        col.Item().PaddingTop(14).EnsureSpace(60).Background(
                            result.IsFullyGood ? Colors.Green.Lighten4 :
                            result.IsCritical ? Colors.Red.Lighten4 : Colors.Orange.Lighten4)
                            .Padding(12).Column(c =>
                            {
                                c.Item().Text("GESAMTBEWERTUNG: " + AttributeMsaLabels.OverallStatusText(result)).FontSize(13).Bold();
                                c.Item().PaddingTop(4).Text(
                                   $"Übereinstimmung: {AttributeMsaLabels.AgreementText(result.AgreementCategory)}  |  Wiederholbarkeit: {AttributeMsaLabels.RepeatabilityText(result.RepeatabilityCategory)}  |  Kappa: {KappaText(result.OverallKappaVsReference)} ({AttributeMsaLabels.KappaText(result.KappaCategory)})")
                                    .FontSize(11);
                            });

                        // The deviation box appears only for critical results, and a blank or
                        // whitespace-only entry is replaced by a prompt to add the reference in
                        // the setup.
                        if (result.IsCritical)
                        {
                            col.Item().PaddingTop(10).Background(Colors.Red.Lighten5)
                                .Border(0.75f).BorderColor(Colors.Red.Darken1).Padding(10)
                                .Column(c =>
                                {
                                    c.Item().Text("Abweichung / Maßnahme").Bold().FontSize(10);
                                    c.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                        ? "Noch nicht erfasst - bitte Abweichungs-/Maßnahmenverweis (z.B. 8D-Nr.) im Setup ergänzen."
                                        : vm.AbweichungMassnahme);
                                });
                        }

                        // EnsureSpace(220) asks for room for the title, two 90 pt gauges and their
                        // padding together, so the gauges are not split from their heading.
                        col.Item().PaddingTop(20).EnsureSpace(220).Column(scol =>
                        {
                            scol.Item().Text("Bewertung gemäß AIAG MSA").FontSize(14).Bold();
                            // The box is exactly the 700 × 90 size passed to the SVG builder, so
                            // FitArea has no aspect change to absorb.
                            scol.Item().PaddingTop(10).AlignCenter().Width(700).Height(90)
                                .Svg(AttributeMsaCharts.BuildGaugeSvg(result.OverallAgreementPercent,
                                    "Gesamtübereinstimmung", 700, 90)).FitArea();
                            scol.Item().PaddingTop(12).AlignCenter().Width(700).Height(90)
                                .Svg(AttributeMsaCharts.BuildGaugeSvg(result.OverallRepeatabilityPercent,
                                    "Gesamtwiederholbarkeit", 700, 90)).FitArea();
                        });

                        col.Item().PaddingTop(24).EnsureSpace(330).Column(scol =>
                        {
                            scol.Item().Text("Übereinstimmung / Wiederholbarkeit je Prüfer")
                                .FontSize(14).Bold();
                            // The name lookup is passed as a method group, so bar labels come from
                            // the same display names used in the table.
                            scol.Item().PaddingTop(10).AlignCenter().Width(700).Height(300)
                                .Svg(AttributeMsaCharts.BuildAppraiserBarChartSvg(result,
                                    vm.GetAppraiserDisplayName, 700, 300)).FitArea();
                        });

                        // EnsureSpace(200) only asks for room to start the section; after that the
                        // table may continue across pages.
                        col.Item().PaddingTop(20).EnsureSpace(200).Column(scol =>
                        {
                            scol.Item().Text("Detail je Teil und Prüfer").FontSize(12).Bold();
                            scol.Item().PaddingTop(4).Table(table =>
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

                                HeaderCell("Teil");
                                HeaderCell("Referenz");
                                HeaderCell("Prüfer");
                                HeaderCell("Wiederholungen");
                                HeaderCell("Selbstkonsistent");
                                HeaderCell("Trifft Referenz");

                                // Rows are sorted by part, then appraiser, so each part's
                                // appraisers appear together, for example part 1 with appraiser 1
                                // and 2, then part 2.
                                foreach (AttributeMsaPartRow row in result.PartRows
                                             .OrderBy(r => r.PartNumber)
                                             .ThenBy(r => r.OperatorNumber))
                                {
                                    DataCell($"{row.PartNumber}", false);
                                    DataCell(row.Reference ? InOrder : NotInOrder, false);
                                    DataCell(vm.GetAppraiserDisplayName(row.OperatorNumber), false);
                                    // The trials are joined in stored order, for example true,
                                    // false, true renders as "i.O. / n.i.O. / i.O.".
                                    DataCell(string.Join(" / ", row.Trials.Select(t => t ? InOrder : NotInOrder)), false);
                                    // The warn flag turns the cell red only for "nein", which
                                    // highlights inconsistent or reference-missing rows.
                                    DataCell(row.IsSelfConsistent ? "ja" : "nein", !row.IsSelfConsistent);
                                    DataCell(row.MatchesReference ? "ja" : "nein", !row.MatchesReference);
                                }

                                // These helpers are separate from the key-figure ones of the same
                                // name because each is local to its own table lambda; here they
                                // use an 8 pt font and tighter padding to fit six columns.
                                void HeaderCell(string text)
                                {
                                    table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f)
                                        .PaddingVertical(3).PaddingHorizontal(5).Text(text).Bold().FontSize(8);
                                }

                                void DataCell(string text, bool warn = false)
                                {
                                    table.Cell().Border(0.5f).PaddingVertical(2).PaddingHorizontal(5).Text(text)
                                        .FontSize(8).FontColor(warn ? Colors.Red.Darken2 : Colors.Black);
                                }
                            });
                        });

                        // The forced break puts the repeated verdict, narrative and signature
                        // block together on a new page.
                        col.Item().PageBreak();

                        // This repeats the earlier verdict box with the same colour logic and
                        // texts, so the closing page can be read on its own.
                        col.Item().EnsureSpace(60).Background(
                            result.IsFullyGood ? Colors.Green.Lighten4 :
                            result.IsCritical ? Colors.Red.Lighten4 : Colors.Orange.Lighten4)
                            .Padding(12).Column(c =>
                            {
                                c.Item().Text("GESAMTBEWERTUNG: " + AttributeMsaLabels.OverallStatusText(result)).FontSize(13).Bold();
                                c.Item().PaddingTop(4).Text(
                                    $"Übereinstimmung: {AttributeMsaLabels.AgreementText(result.AgreementCategory)}  |  Wiederholbarkeit: {AttributeMsaLabels.RepeatabilityText(result.RepeatabilityCategory)}  |  Kappa: {KappaText(result.OverallKappaVsReference)} ({AttributeMsaLabels.KappaText(result.KappaCategory)})").FontSize(11);
                            });

                        // The narrative text receives the same name lookup, so the appraiser names
                        // it uses match the tables.
                        col.Item().PaddingTop(10)
                            .Text(AttributeMsaNarrative.SuitabilityNarrative(result, vm.GetAppraiserDisplayName))
                            .FontSize(11);

                        // At 680 pt wide and centred, the signature block is slightly narrower
                        // than the 700 pt charts.
                        col.Item().PaddingTop(40).AlignCenter().Width(680).Column(freigabe =>
                        {
                            freigabe.Item().AlignCenter().Text("Dokumentfreigabe").FontSize(16).Bold();
                            freigabe.Item().PaddingTop(6).LineHorizontal(1);
                            freigabe.Item().PaddingTop(28).Row(row =>
                            {
                                row.RelativeItem().Text("Freigabe").FontSize(13).Bold();
                                // The empty 60 pt constant item only acts as a gutter, and the
                                // same gutter is repeated in the row below so both columns line
                                // up.
                                row.ConstantItem(60);
                                row.RelativeItem().Text("Freigabe (QM-Verantwortlicher)").FontSize(13).Bold();
                            });
                            freigabe.Item().PaddingTop(18).Row(row =>
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    // Both signature columns use a fixed 58 pt height, so their
                                    // underlines below sit at the same level whatever the creator
                                    // text length.
                                    c.Item().Height(58).Column(inner =>
                                    {
                                        inner.Item().Text("Erstellt / Geprüft durch").Bold().FontSize(9);
                                        inner.Item().PaddingTop(6).Text(vm.Ersteller).FontSize(11);
                                        inner.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}").FontSize(10);
                                    });
                                    c.Item().PaddingTop(6).LineHorizontal(1);
                                    c.Item().PaddingTop(3).Text("Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                row.ConstantItem(60);
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Height(58).Column(inner =>
                                    {
                                        // The right side has no data, only a blank line to be
                                        // filled in by hand for the name.
                                        inner.Item().PaddingTop(30).LineHorizontal(1);
                                        inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                    });
                                    c.Item().PaddingTop(6).LineHorizontal(1);
                                    c.Item().PaddingTop(3).Text("Datum, Unterschrift / Stempel")
                                        .FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                            });
                            freigabe.Item().PaddingTop(28).AlignCenter().Text(
                                $"Prüfmittel: {vm.Pruefmittel} ({vm.PruefmittelNummer})  |  Prüfobjekt: {vm.Bauteil} - {vm.Merkmal}  |  Untersuchung vom {vm.Datum:dd.MM.yyyy}")
                                .FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                    });

                    page.Footer().Row(row =>
                    {
                        // DateTime.Now is read when the footer is composed, in local time, so it
                        // records the generation time rather than the study date.
                        row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
                        row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                        row.RelativeItem().AlignRight().Text(t =>
                        {
                            t.Span("Seite ").FontSize(8);
                            // QuestPDF fills in the current page and total page count during
                            // layout, which gives "Seite x von y" on every page.
                            t.CurrentPageNumber().FontSize(8);
                            t.Span(" von ").FontSize(8);
                            t.TotalPages().FontSize(8);
                        });
                    });
                });
            });
        }

        /// <summary>
        /// A null kappa, for example when no value could be computed, renders as "n/a"; otherwise
        /// three decimals are shown, for example 0.8234 becomes 0.823 with the culture's decimal
        /// separator.
        /// </summary>
        internal static string KappaText(double? kappa)
        {
            return kappa is null ? "n/a" : kappa.Value.ToString("0.000");
        }
    }
}
