/*
 * Builds the PDF layout of a gauge capability (Cg/Cgk) report with QuestPDF from the view model's
 * inputs and an already computed GaugeCapabilityResult; no statistics are calculated here. Build
 * declares one A4 landscape page template, and QuestPDF flows its content over as many pages as
 * needed, repeating the header and footer on each. The content runs in this order: the detail
 * columns, the index table, a coloured verdict, the stability chart and the raw value grid. After
 * a forced page break come the verdict again, an optional deviation panel and the sign-off block.
 */
using MsaTool.App.ViewModels;
using MsaTool.Core.GaugeCapability;
using MsaTool.App.Administration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.Reports;

public static class Msa1ReportDocument
{
    /// <summary>
    /// The returned IDocument only describes the layout, and the lambdas run when the caller
    /// generates output from it. reportNumber is shown zero-padded to six digits, so 42 prints as
    /// MSA1-000042.
    /// </summary>
    public static IDocument Build(Msa1ViewModel vm, GaugeCapabilityResult result, int reportNumber, CompanyBranding branding)
    {
        // The measurement values are put into an array once here, so the stability chart and the
        // value grid both read the same snapshot.
        var measurements = vm.Measurements.Select(m => m.Value.Value).ToArray();
        return Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4.Landscape());
            page.Margin(1.2f, Unit.Centimetre);
            page.DefaultTextStyle(x => x.FontSize(10));

            page.Header().Column(col =>
            {
                col.Item().Row(row =>
                {
                    // The branding helper adds its own items to the row first, and the report
                    // number then takes the remaining relative space, right-aligned.
                    ReportBrandingHeader.AddTo(row, branding);
                    row.RelativeItem().AlignRight()
                        .Text($"Q-Report: MSA1-{reportNumber:D6}")
                        .FontSize(9).FontColor(Colors.Grey.Darken2);
                });
                col.Item().PaddingTop(18).Text("Prüfmittelfähigkeit (Cg/Cgk) - MSA1-Report")
                    .FontSize(18).Bold();
                col.Item().PaddingTop(6).Text($"Messmittel: {vm.Pruefmittel}  |  Nr. {vm.PruefmittelNummer}")
                    .FontSize(13).Bold().FontColor(Colors.Blue.Darken3);
                col.Item().PaddingTop(1).Text($"gemessen an Prüfobjekt: {vm.Bauteil} - {vm.Merkmal} ({vm.Teilenummer})")
                    .FontSize(9).Italic().FontColor(Colors.Grey.Darken2);
                col.Item().PaddingTop(4).LineHorizontal(1);
            });

            page.Content().PaddingTop(4).Column(col =>
            {
                // Details
                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text("Messmittel").Bold().FontColor(Colors.Blue.Darken3);
                        c.Item().Text($"Prüfmittel: {vm.Pruefmittel}");
                        c.Item().Text($"Prüfmittel-Nr.: {vm.PruefmittelNummer}");
                        c.Item().Text($"Auflösung: {vm.Aufloesung:0.0000}");
                        c.Item().Text($"Kalibrierschein: {vm.Kalibrierzertifikat}");
                        // An unset calibration expiry prints a dash, so the line is never left
                        // blank.
                        c.Item().Text(
                            vm.KalibrierGueltigBis.HasValue
                                ? $"Gültig bis: {vm.KalibrierGueltigBis:dd.MM.yyyy}"
                                : "Gültig bis: -");
                    });
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text("Prüfobjekt / Toleranz").Bold();
                        c.Item().Text($"Bauteil: {vm.Bauteil}");
                        c.Item().Text($"Merkmal: {vm.Merkmal}");
                        c.Item().Text($"Teile-/Ident-Nr.: {vm.Teilenummer}");
                        c.Item().Text($"OSG (Größtmaß): {vm.Usl:0.000} mm");
                        c.Item().Text($"USG (Mindestmaß): {vm.Lsl:0.000} mm");
                        c.Item().Text($"Sollwert (Referenzteil): {vm.ReferenceValue:0.000} mm");
                        // The total tolerance is derived here rather than taken from the view
                        // model, e.g. Usl 10.050 and Lsl 9.950 print 0.100 mm.
                        c.Item().Text($"Toleranz (Gesamt): {vm.Usl - vm.Lsl:0.000} mm");
                    });
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text("Untersuchung").Bold();
                        c.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}");
                        c.Item().Text($"Prüfer: {vm.Pruefer}");
                        c.Item().Text($"Abteilung: {vm.Abteilung}");
                        // This count comes from the result, while the value grid further down
                        // lists the view model's measurements.
                        c.Item().Text($"Messwerte: {result.SampleSize}");
                    });
                });

                // Result
                col.Item().PaddingTop(20).Text("Ergebnis").Bold().FontSize(14);
                // The table has four columns and Cell fills them left to right, so the twelve
                // calls form three rows of label/value pairs: Mean with Cg, StdDev with Cgk, and
                // SampleSize with the required index.
                col.Item().PaddingTop(4).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(1);
                    });

                    void Cell(string text) => table.Cell().Border(0.75f).Padding(6).Text(text);

                    Cell("Mittelwert");
                    Cell($"{result.Mean:0.0000}");
                    Cell("Cg");
                    Cell($"{result.Cg:0.000}");
                    Cell("Standardabweichung");
                    Cell($"{result.StdDev:0.00000}");
                    Cell("Cgk");
                    Cell($"{result.Cgk:0.000}");
                    Cell("Stichprobengröße");
                    Cell($"{result.SampleSize}");
                    Cell("Cgk-Anforderung");
                    Cell($"{result.RequiredIndex:0.00}");
                });

                // IsCapable is checked first, so a capable result reads FAEHIG even when
                // IsConditionalRelease is set. The conditional-release wording only applies to a
                // result that is not capable.
                var verdict = result.IsCapable
                    ? $"FAEHIG (Cg={result.Cg:0.000}, Cgk={result.Cgk:0.000}, Anforderung {result.RequiredIndex:0.00} erreicht)"
                    : vm.IsConditionalRelease
                        ? $"BEDINGT FREIGEGEBEN - NICHT FAEHIG (Cg={result.Cg:0.000}, Cgk={result.Cgk:0.000}, Anforderung {result.RequiredIndex:0.00} nicht erreicht)"
                        : $"NICHT FAEHIG (Cg={result.Cg:0.000}, Cgk={result.Cgk:0.000}, Anforderung {result.RequiredIndex:0.00} nicht erreicht)";

                // The background uses the same three-way decision as the verdict text (green,
                // orange or red), and bg is reused for the repeated verdict on the last page.
                var bg = result.IsCapable ? Colors.Green.Lighten4
                    : (vm.IsConditionalRelease ? Colors.Orange.Lighten4 : Colors.Red.Lighten4);
                col.Item().PaddingTop(24).Background(bg).Padding(12).Text($"BEWERTUNG: {verdict}")
                    .FontSize(14).Bold();

                // EnsureSpace(320) moves the chart block to the next page when less than 320
                // points remain, which keeps the heading together with its chart.
                col.Item().PaddingTop(24).EnsureSpace(320).Column(chart =>
                {
                    chart.Item().Text("Stabilitätsverlauf").Bold().FontSize(14);
                    // The SVG is generated at 1200x260 and FitArea scales it into the 720x230 box
                    // reserved on the page.
                    chart.Item().PaddingTop(4).AlignCenter().Width(720).Height(230)
                        .Svg(Msa1Charts.BuildStabilityChartSvg(
                            measurements, vm.ReferenceValue.Value, vm.Lsl.Value, vm.Usl.Value, 1200, 260))
                        .FitArea();
                });

                col.Item().PaddingTop(20).EnsureSpace(200).Column(values =>
                {
                    values.Item().Text("Messwerte").Bold().FontSize(12);
                    values.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Each of the six passes adds a narrow fixed column for the number and
                            // a flexible column for the value, giving twelve columns in total.
                            for (int i = 0; i < 6; i++)
                            {
                                columns.ConstantColumn(22);
                                columns.RelativeColumn(1);
                            }
                        });

                        // This writes one header row with a Nr./Wert heading over each of the six
                        // pairs.
                        for (int index = 0; index < 6; index++)
                        {
                            table.Cell().BorderBottom(0.75f).PaddingVertical(2)
                                .Text("Nr.").FontSize(7).Bold().FontColor(Colors.Grey.Darken2);
                            table.Cell().BorderBottom(0.75f).PaddingVertical(2)
                                .Text("Wert").FontSize(7).Bold().FontColor(Colors.Grey.Darken2);
                        }

                        // Cells fill row by row, so measurement i lands in pair i % 6 of data row
                        // i / 6. With 25 values, this gives five rows, and the 25th value sits
                        // alone in the first pair of the last row.
                        for (int index = 0; index < measurements.Length; index++)
                        {
                            table.Cell().PaddingVertical(2).Text($"{index + 1}.")
                                .FontSize(8).FontColor(Colors.Grey.Darken2);
                            table.Cell().PaddingVertical(2).Text($"{measurements[index]:0.0000}")
                                .FontSize(8);
                        }
                    });
                });

                // The sign-off part always starts on a fresh page and repeats the verdict at its
                // top, so the final page still shows the outcome without the pages before it.
                col.Item().PageBreak();
                col.Item().Background(bg).Padding(12).Text($"BEWERTUNG: {verdict}")
                    .FontSize(14).Bold();

                // The deviation panel is drawn only for a result that is not capable. Its colours
                // and heading follow the conditional-release flag in the same way as the verdict.
                if (!result.IsCapable)
                {
                    var panelBg = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                    var panelBorder = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;
                    col.Item().PaddingTop(16).Background(panelBg).Border(0.75f).BorderColor(panelBorder)
                        .Padding(10).Column(deviation =>
                    {
                        deviation.Item().Text(vm.IsConditionalRelease
                                ? "Begründung der Bedingten Freigabe"
                                : "Abweichung / Maßnahme").Bold().FontSize(10);
                        // A blank or whitespace-only deviation text is replaced by a prompt to
                        // enter it, so the panel is never printed empty.
                        deviation.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                ? "Noch nicht erfasst - bitte Abweichungs-/Maßnahmenverweis (z.B. 8D-Nr.) im Setup ergänzen."
                                : vm.AbweichungMassnahme);
                    });
                }

                // The top gap is smaller when the deviation panel above already uses some of the
                // page height.
                col.Item().PaddingTop(result.IsCapable ? 90 : 40).AlignCenter().Width(680).Column(freigabe =>
                {
                    freigabe.Item().AlignCenter().Text("Dokumentfreigabe").FontSize(16).Bold();
                    freigabe.Item().PaddingTop(6).LineHorizontal(1);
                    // Both rows use a 60-point ConstantItem between two equal relative items, so
                    // the titles line up with the signature columns below them.
                    freigabe.Item().PaddingTop(28).Row(row =>
                    {
                        row.RelativeItem().Text("Freigabe").FontSize(13).Bold();
                        row.ConstantItem(60);
                        row.RelativeItem().Text("Freigabe (QM-Verantwortlicher)").FontSize(13).Bold();
                    });
                    freigabe.Item().PaddingTop(18).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            // The fixed height of 58 makes both signature columns equally tall, so
                            // the lines drawn after them sit at the same level.
                            c.Item().Height(58).Column(inner =>
                            {
                                inner.Item().Text("Erstellt / Geprüft durch").Bold().FontSize(9);
                                // The left column is pre-filled with the examiner and examination
                                // date, while the right column is left with blank lines for the QM
                                // approver to fill in by hand.
                                inner.Item().PaddingTop(6).Text(vm.Pruefer).FontSize(11);
                                inner.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}").FontSize(10);
                            });
                            c.Item().PaddingTop(6).LineHorizontal(1);
                            c.Item().PaddingTop(3).Text("Unterschrift / Stempel")
                                .FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                        row.ConstantItem(60);
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Height(58).Column(inner =>
                            {
                                inner.Item().PaddingTop(30).LineHorizontal(1);
                                inner.Item().PaddingTop(3).Text("Name")
                                    .FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            c.Item().PaddingTop(6).LineHorizontal(1);
                            c.Item().PaddingTop(3).Text("Datum, Unterschrift / Stempel")
                                .FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                    });
                    // This summary line repeats the gauge, test object and examination date under
                    // the sign-off block.
                    freigabe.Item().PaddingTop(28).AlignCenter()
                        .Text($"Messmittel: {vm.Pruefmittel} ({vm.PruefmittelNummer})  |  Prüfobjekt: {vm.Bauteil} - {vm.Merkmal}  |  Untersuchung vom {vm.Datum:dd.MM.yyyy}")
                        .FontSize(8).FontColor(Colors.Grey.Darken2);
                });
            });

            page.Footer()
                .Row(row =>
                {
                    // DateTime.Now is read while the footer is composed, so this shows the local
                    // time of generation, not the examination date.
                    row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}")
                        .FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0")
                        .FontSize(8);
                    // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in
                    // during rendering, after the number of pages is known.
                    row.RelativeItem().AlignRight().Text(text =>
                    {
                        text.Span("Seite ").FontSize(8);
                        text.CurrentPageNumber().FontSize(8);
                        text.Span(" von ").FontSize(8);
                        text.TotalPages().FontSize(8);
                    });
                });

        }));
    }
}
