/*
 * Builds the series test reports as QuestPDF documents: Build lays out a single-series report, and
 * BuildMehrfachwerkzeug lays out a report for a multi-cavity tool. The multi-cavity report has an
 * overview page, one detail page per cavity and a final release page. Each page repeats the same
 * landscape A4 setup, branding header and page-numbered footer. Capability figures come from the
 * evaluation results. Control-chart data is rebuilt from the raw measurement points through
 * BuildHauptkartenDaten and BuildStreuungskartenDaten. The same data feeds the drawn charts and
 * the limit check in StabilitaetText, so a chart and its stability verdict always use the same
 * points.
 */
using MsaTool.App.Common;
using MsaTool.App.ViewModels;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.SeriesCapability;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.Reports;

/// <summary>
/// Serien-Prüfprotokoll als QuestPDF-Dokument (Cp/Cpk + Pp/Ppk). Die Regelkarten
/// werden als SVG über CapabilityCharts eingebettet.
/// </summary>
public static class SeriesReportDocument
{
    /// <summary>
    /// Returns the composed document for one series. Sections appear in this order: process data, a
    /// capability table, a coloured verdict banner, the control charts (or a run-in notice), and a
    /// page break to a signature page. The verdict string and colour are computed once and used
    /// both in the first banner and on the release page.
    /// </summary>
    public static IDocument Build(
        SeriesViewModel vm,
        SeriesEvaluationResult evaluation,
        SeriesControlChartResult regelkarte,
        IReadOnlyList<SeriesMeasurementPoint> messwerte,
        int reportNumber,
        MsaTool.App.Administration.CompanyBranding branding)
    {
        // The page lambda below holds one content column; QuestPDF flows it across as many
        // physical pages as it needs, and the footer numbers all of them.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 with 1.2 cm margins and a 10 pt default font; the multi-cavity
                // pages below use the same values, so the reports match in layout.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // The branding block takes the left part of the row, and the report number
                        // is right-aligned in the remaining relative item.
                        ReportBrandingHeader.AddTo(row, branding);
                        // D6 pads the number with leading zeros to six digits, so reportNumber 42
                        // prints as "Serie-000042"; numbers with more than six digits print in
                        // full.
                        row.RelativeItem().AlignRight().Text($"Q-Report: Serie-{reportNumber:D6}")
                            .FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    col.Item().PaddingTop(18).Text("Serien-Prüfung (Cp/Cpk + Pp/Ppk) - Report")
                        .FontSize(18).Bold();
                    col.Item().PaddingTop(2).LineHorizontal(1);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    // Three equal-width columns side by side: process data, specification limits
                    // and study details.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Prozessdaten").Bold();
                            c.Item().Text("Bauteil: " + vm.Bauteil);
                            c.Item().Text("Merkmal: " + vm.Merkmal);
                            c.Item().Text("Teilenummer: " + vm.Teilenummer);
                            // An empty or whitespace-only drawing revision prints as "-", so the
                            // line never ends in a bare colon.
                            c.Item().Text("Zeichnung: " + (string.IsNullOrWhiteSpace(vm.Zeichnungsrevision) ? "-" : vm.Zeichnungsrevision));
                            c.Item().Text("Maschine: " + vm.Maschine);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Toleranz (Spezifikation)").Bold();
                            c.Item().Text($"OSG: {vm.Usl:0.000} mm");
                            c.Item().Text($"USG: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Nennmaß: {vm.Nominal:0.000} mm");
                            // The tolerance width is derived as USL minus LSL; for USL 10.050 and
                            // LSL 9.950 it prints 0.100 mm.
                            c.Item().Text($"Toleranz: {vm.Usl - vm.Lsl:0.000} mm");
                            c.Item().Text($"Auflösung: {vm.Aufloesung:0.0000}");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Untersuchung").Bold();
                            // The study date is the moment the document is composed, not a value
                            // stored in the view model.
                            c.Item().Text($"Datum: {DateTime.Now:dd.MM.yyyy}");
                            c.Item().Text("Prüfer: " + vm.Pruefer);
                            c.Item().Text("Abteilung: " + vm.Abteilung);
                            c.Item().Text($"Prüfmittel: {vm.Pruefmittel} ({vm.PruefmittelNummer})");
                            c.Item().Text("Kalibrierschein: " + vm.Kalibrierzertifikat);
                            c.Item().Text($"Werte je Messrunde: {vm.SampleGroupSize}");
                            // The total count comes from the evaluation result, not from
                            // messwerte, so it matches the counts used in the capability rows
                            // below.
                            c.Item().Text($"Messwerte gesamt: {evaluation.TotalSampleCount}");
                        });
                    });

                    col.Item().PaddingTop(20).Text("Fähigkeit (Toleranzbezug)").FontSize(14).Bold();
                    // A four-column grid of label/value pairs; QuestPDF fills cells left to right,
                    // so every row below must add exactly four cells or the following pairs shift
                    // into the wrong columns.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2); // Label
                            columns.RelativeColumn(1); // Wert
                            columns.RelativeColumn(2); // Label
                            columns.RelativeColumn(1); // Wert
                        });

                        // The full table is shown only when the evaluation is available; otherwise
                        // one short row explains why.
                        if (evaluation.IsAvailable)
                        {
                            CapabilityResult shortTerm = evaluation.ShortTerm;
                            CapabilityResult longTerm = evaluation.LongTerm;
                            // Cp and Cpk are shown only when the short-term index exists;
                            // otherwise "n/v" is printed, while Pp and Ppk further down are
                            // printed whenever the evaluation itself is available.
                            string cpText = shortTerm.IsShortTermAvailable ? $"{shortTerm.Cp:0.000}" : "n/v";
                            string cpkText = shortTerm.IsShortTermAvailable ? $"{shortTerm.Cpk:0.000}" : "n/v";

                            // Local helper giving every table cell the same 0.75 border and 6
                            // padding; it is declared inside each branch because a local function
                            // is scoped to its block.
                            void Cell(string text)
                                => table.Cell().Border(0.75f).Padding(6).Text(text);

                            // The label carries the short-term sample count, e.g. "letzte 25" when
                            // the short-term window holds 25 values.
                            Cell($"Mittelwert (Kurzzeit, letzte {evaluation.ShortTermSampleCount})");
                            Cell($"{shortTerm.Mean:0.0000}");
                            // The index label comes from the result object rather than a fixed
                            // "Cp", so the wording follows whatever index the short-term result
                            // reports.
                            Cell(shortTerm.ShortTermIndexLabel);
                            Cell(cpText);

                            Cell($"Mittelwert (Langzeit, alle {evaluation.TotalSampleCount})");
                            Cell($"{longTerm.Mean:0.0000}");
                            Cell(shortTerm.ShortTermIndexKLabel);
                            Cell(cpkText);

                            Cell("Pp (Langzeit)");
                            Cell($"{longTerm.Pp:0.000}");
                            Cell("Ppk (Langzeit)");
                            Cell($"{longTerm.Ppk:0.000}");

                            // The requirement row has only one label/value pair, so two empty
                            // cells pad it to the four columns.
                            Cell("Cpk-Anforderung");
                            Cell($"{vm.RequiredIndex:0.00}");
                            Cell("");
                            Cell("");

                            // The Anderson-Darling value is printed only when the normality test
                            // could be computed; otherwise the cell reads "n/v".
                            string shortAd = shortTerm.Normality.IsComputable ? $"{shortTerm.Normality.AdValue:0.000}" : "n/v";
                            string longAd = longTerm.Normality.IsComputable ? $"{longTerm.Normality.AdValue:0.000}" : "n/v";
                            Cell("AD Kurzzeit (Normalverteilung)");
                            Cell(shortAd);
                            Cell("AD Langzeit (Normalverteilung)");
                            Cell(longAd);

                            // The p-value text comes from CapabilityLabels.NormalityPValueText
                            // with the 0.05 argument, followed by the normality status text in
                            // parentheses.
                            string shortPValue = shortTerm.Normality.IsComputable
                                ? $"{CapabilityLabels.NormalityPValueText(shortTerm.Normality, 0.05)} ({CapabilityLabels.NormalityStatusText(shortTerm.Normality.Status)})"
                                : "n/v";
                            string longPValue = longTerm.Normality.IsComputable
                                ? $"{CapabilityLabels.NormalityPValueText(longTerm.Normality, 0.05)} ({CapabilityLabels.NormalityStatusText(longTerm.Normality.Status)})"
                                : "n/v";
                            Cell("p-Wert Kurzzeit");
                            Cell(shortPValue);
                            Cell("p-Wert Langzeit");
                            Cell(longPValue);
                        }
                        else
                        {
                            // The unavailable branch adds exactly one four-cell row: a message
                            // that at least two values are needed, plus the Cpk requirement.
                            void Cell(string text)
                                => table.Cell().Border(0.75f).Padding(6).Text(text);

                            Cell("Fähigkeit");
                            Cell("n/v (mind. 2 Messwerte nötig)");
                            Cell("Cpk-Anforderung");
                            Cell($"{vm.RequiredIndex:0.00}");
                        }
                    });

                    // The verdict needs both an available evaluation and an available short-term
                    // index; missing either one makes the report "not assessable".
                    bool anyAvailable = evaluation.IsAvailable && evaluation.ShortTerm.IsShortTermAvailable;
                    // A zero-variance warning on either the short-term or the long-term result
                    // counts, and it is checked only when indices exist.
                    bool anyZeroVariance = anyAvailable &&
                        (evaluation.ShortTerm.HasZeroVarianceWarning || evaluation.LongTerm.HasZeroVarianceWarning);
                    // Passing uses the short-term Cpk against the required index, inclusive: Cpk
                    // 1.33 with requirement 1.33 passes, while 1.329 fails.
                    bool passes = anyAvailable && !anyZeroVariance && evaluation.ShortTerm.Cpk >= vm.RequiredIndex;
                    // The ternary order sets precedence: not assessable, then zero variance, then
                    // pass or fail. A zero-variance result with a high Cpk therefore never reads
                    // as fulfilled.
                    string verdict = !anyAvailable
                        ? "NICHT BEWERTBAR - Cpk-Schnappschuss noch nicht verfügbar"
                        : anyZeroVariance
                            ? $"ERGEBNIS NICHT PLAUSIBEL (STREUUNG = 0) - Messdaten prüfen (Cpk={evaluation.ShortTerm.Cpk:0.000}, Anforderung {vm.RequiredIndex:0.00})"
                            : passes
                                ? $"ANFORDERUNG ERFUELLT (Cpk={evaluation.ShortTerm.Cpk:0.000}, Anforderung {vm.RequiredIndex:0.00})"
                                : $"ANFORDERUNG NICHT ERFUELLT (Cpk={evaluation.ShortTerm.Cpk:0.000}, Anforderung {vm.RequiredIndex:0.00})";
                    // Colours follow the same precedence as the verdict text: grey, orange, green,
                    // red.
                    var verdictColor = !anyAvailable
                        ? Colors.Grey.Lighten3
                        : anyZeroVariance
                            ? Colors.Orange.Lighten4
                            : passes
                                ? Colors.Green.Lighten4
                                : Colors.Red.Lighten4;
                    // The banner shows the verdict on its coloured background; the same text and
                    // colour reappear on the release page.
                    col.Item().PaddingTop(16).Background(verdictColor).Padding(12).Text("BEWERTUNG: " + verdict).FontSize(14).Bold();

                    col.Item().PaddingTop(28).Text("Regelkarte (statistische Eingriffsgrenzen aus den Prozessdaten)").FontSize(14).Bold();
                    // Any chart type other than EinzelwertImr is labelled as X-bar/R. The headings and the
                    // data builders below use the same two-way split.
                    string chartDescription = regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr
                        ? "I-MR-Regelkarte (Einzelwert je Messzeitpunkt)"
                        : "X-quer/R-Regelkarte (Messgruppe)";
                    // Small grey italic subtitle naming the chart type chosen above.
                    col.Item().PaddingTop(2).Text(chartDescription).FontSize(9).Italic().FontColor(Colors.Grey.Darken2);

                    // In the run-in phase no limits exist, so no chart is drawn. The else branch
                    // dereferences the nullable limits with .Value, which throws
                    // InvalidOperationException if any limit is still null while the status is not
                    // Einlaufphase.
                    if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
                    {
                        // Instead of charts, the run-in notice shows how many rounds exist against
                        // how many the baseline needs, e.g. "(3 von 20 Runden erfasst)".
                        col.Item().PaddingTop(10).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10)
                            .Text($"Einlaufphase - Eingriffsgrenzen noch nicht verfügbar ({regelkarte.VorhandeneRundenAnzahl} von {regelkarte.BenoetigteBaselineAnzahl} Runden erfasst).")
                            .FontSize(10).Bold();
                    }
                    else
                    {
                        // The plotted series is rebuilt from the raw points with the chart type
                        // taken from the control-chart result, so the data matches the kind of
                        // limits computed there.
                        double[] hauptDaten = BuildHauptkartenDaten(regelkarte.ChartTyp, messwerte);
                        double[] streuungDaten = BuildStreuungskartenDaten(regelkarte.ChartTyp, messwerte);

                        // EnsureSpace(190) moves the heading and chart to the next page when less
                        // than 190 points remain, so a chart is never separated from its heading.
                        col.Item().PaddingTop(10).EnsureSpace(190).Row(row =>
                        {
                            row.RelativeItem(2).Column(c =>
                            {
                                // The I-MR chart plots individual values; the other chart type
                                // plots the mean of each group.
                                c.Item().Text(regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr ? "Individualwerte" : "Gruppenmittelwerte").FontSize(11).Bold();
                                // The chart gets centre line, upper limit and lower limit in that
                                // order. Its SVG goes into a 150-point-high box, and FitArea
                                // scales it to fit that box.
                                c.Item().PaddingTop(4).Height(150).Svg(CapabilityCharts.BuildControlChartSvg(
                                    hauptDaten, regelkarte.CenterLine!.Value, regelkarte.UpperControlLimit!.Value, regelkarte.LowerControlLimit!.Value, 1200, 230)).FitArea();
                            });
                            // A fixed 16-point gap between the chart and the limit text column.
                            row.ConstantItem(16);
                            row.RelativeItem(1).Column(c =>
                            {
                                c.Item().Text("Eingriffsgrenzen").Bold();
                                // The nullable limits are formatted directly; at this point they
                                // hold values, so four decimals print.
                                c.Item().Text($"Mittellinie: {regelkarte.CenterLine:0.0000}");
                                c.Item().Text($"OEG: {regelkarte.UpperControlLimit:0.0000}");
                                c.Item().Text($"UEG: {regelkarte.LowerControlLimit:0.0000}");
                                // The baseline round count is printed as the basis of the limits.
                                c.Item().PaddingTop(6).Text($"Basis: erste {regelkarte.BenoetigteBaselineAnzahl} Runden").FontSize(8).FontColor(Colors.Grey.Darken2);
                                c.Item().Text("eingefroren - Neuberechnung nur über 'Neue Serie beginnen'.").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });

                        // The dispersion chart follows the same layout as the main chart, and
                        // EnsureSpace keeps it together in the same way.
                        col.Item().PaddingTop(20).EnsureSpace(190).Row(row =>
                        {
                            row.RelativeItem(2).Column(c =>
                            {
                                // The heading names a moving range for I-MR and a group range for
                                // the grouped chart, matching what BuildStreuungskartenDaten
                                // returns.
                                c.Item().Text(regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr ? "Streuung (Moving Range)" : "Streuung (Spannweite R)")
                                    .FontSize(11).Bold();
                                // The dispersion chart uses the separate Streuung limits, not the
                                // main-chart limits.
                                c.Item().PaddingTop(4).Height(150).Svg(CapabilityCharts.BuildControlChartSvg(
                                    streuungDaten, regelkarte.StreuungCenterLine!.Value, regelkarte.StreuungUpperControlLimit!.Value, regelkarte.StreuungLowerControlLimit!.Value, 1200, 230)).FitArea();
                            });
                            row.ConstantItem(16);
                            row.RelativeItem(1).Column(c =>
                            {
                                c.Item().Text("Streuungsgrenzen").Bold();
                                // These are the dispersion limits, printed with four decimals like
                                // the main limits.
                                c.Item().Text($"Mittellinie: {regelkarte.StreuungCenterLine:0.0000}");
                                c.Item().Text($"OEG: {regelkarte.StreuungUpperControlLimit:0.0000}");
                                c.Item().Text($"UEG: {regelkarte.StreuungLowerControlLimit:0.0000}");
                            });
                        });
                    }

                    // Dokumentfreigabe-Seite.
                    col.Item().PageBreak();
                    // The verdict banner is repeated at the top of the page after the break, so
                    // the release page shows the verdict on its own.
                    col.Item().Background(verdictColor).Padding(12).Text("BEWERTUNG: " + verdict).FontSize(14).Bold();
                    // A 680-point-wide centred column holds the release block below a 90-point top
                    // gap.
                    col.Item().PaddingTop(90).AlignCenter().Width(680).Column(freigabe =>
                    {
                        freigabe.Item().AlignCenter().Text("Dokumentfreigabe").FontSize(16).Bold();
                        freigabe.Item().PaddingTop(6).LineHorizontal(1);
                        freigabe.Item().PaddingTop(28).Row(row =>
                        {
                            // Two headed columns side by side, split by a fixed 60-point gap that
                            // matches the gap in the signature row below.
                            row.RelativeItem().Text("Freigabe").FontSize(13).Bold();
                            row.ConstantItem(60);
                            row.RelativeItem().Text("Freigabe (QM-Verantwortlicher)").FontSize(13).Bold();
                        });
                        freigabe.Item().PaddingTop(18).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                // Both signature columns use a 58-point-high block, so the
                                // signature lines after them sit at the same height on both sides.
                                c.Item().Height(58).Column(inner =>
                                {
                                    inner.Item().Text("Erstellt / Geprüft durch").FontSize(9).Bold();
                                    // The left side is pre-filled with the tester from the view
                                    // model and the current date.
                                    inner.Item().PaddingTop(6).Text(vm.Pruefer).FontSize(11);
                                    inner.Item().Text($"Datum: {DateTime.Now:dd.MM.yyyy}").FontSize(10);
                                });
                                c.Item().PaddingTop(6).LineHorizontal(1);
                                c.Item().PaddingTop(3).Text("Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            row.ConstantItem(60);
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Height(58).Column(inner =>
                                {
                                    // The right side has only a blank name line, 30 points down,
                                    // left for the QM approver to fill in by hand.
                                    inner.Item().PaddingTop(30).LineHorizontal(1);
                                    inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                c.Item().PaddingTop(6).LineHorizontal(1);
                                c.Item().PaddingTop(3).Text("Datum, Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });
                        // A one-line identifier with part, feature, part number and date, so a
                        // loose release page can be matched to its report.
                        freigabe.Item().PaddingTop(28).AlignCenter().Text($"Bauteil: {vm.Bauteil}  |  Merkmal: {vm.Merkmal}  |  Teilenummer: {vm.Teilenummer}  |  Report vom {DateTime.Now:dd.MM.yyyy}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                // Every page of this document gets a footer with the creation timestamp and "Seite
                // X von Y"; TotalPages counts every page of the document.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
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
    /// <summary>
    /// Returns a multi-cavity report made of one comparison page, one detail page per entry of
    /// ergebnisse in list order, and a release page. With an empty list it still produces the
    /// comparison page with only its header row, plus the release page.
    /// </summary>
    public static IDocument BuildMehrfachwerkzeug(
        SeriesViewModel vm,
        IReadOnlyList<SeriesKavitaetErgebnis> ergebnisse,
        int reportNumber,
        MsaTool.App.Administration.CompanyBranding branding)
    {
        return Document.Create(container =>
        {
            // Seite A: Mehrfachwerkzeug-Uebersicht (Vergleich aller Kavitaeten).
            container.Page(page =>
            {
                // Same page setup as the single-series report.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // Same branding and report-number header as in Build, with a different
                        // title.
                        ReportBrandingHeader.AddTo(row, branding);
                        row.RelativeItem().AlignRight().Text($"Q-Report: Serie-{reportNumber:D6}")
                            .FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    col.Item().PaddingTop(18).Text("Serien-Prüfung (Cp/Cpk + Pp/Ppk) - Mehrfachwerkzeug-Report")
                        .FontSize(18).Bold();
                    col.Item().PaddingTop(2).LineHorizontal(1);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Prozessdaten").Bold();
                            c.Item().Text("Bauteil: " + vm.Bauteil);
                            c.Item().Text("Merkmal: " + vm.Merkmal);
                            c.Item().Text("Teilenummer: " + vm.Teilenummer);
                            // The cavity count printed here comes from the view model, not from
                            // the number of entries in ergebnisse.
                            c.Item().Text($"Kavitäten: {vm.Kavitaetenanzahl}");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Toleranz (Spezifikation)").Bold();
                            c.Item().Text($"OSG: {vm.Usl:0.000} mm");
                            c.Item().Text($"USG: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Nennmaß: {vm.Nominal:0.000} mm");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Untersuchung").Bold();
                            c.Item().Text($"Datum: {DateTime.Now:dd.MM.yyyy}");
                            c.Item().Text("Prüfer: " + vm.Pruefer);
                            // Here the group size is labelled as values per shot.
                            c.Item().Text($"Werte je Schuss: {vm.SampleGroupSize}");
                            c.Item().Text($"Cpk-Anforderung: {vm.RequiredIndex:0.00}");
                        });
                    });
                    col.Item().PaddingTop(20).Text("Vergleich je Kavität").FontSize(14).Bold();
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        // Seven columns; every row below must add exactly seven cells, the header
                        // row included, to keep the grid aligned.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1); // Kavität
                            columns.RelativeColumn(1); // Cp
                            columns.RelativeColumn(1); // Cpk
                            columns.RelativeColumn(1); // Pp
                            columns.RelativeColumn(1); // Ppk
                            columns.RelativeColumn(2); // Fähigkeit
                            columns.RelativeColumn(2); // Stabilität
                        });

                        void Cell(string text)
                            => table.Cell().Border(0.75f).Padding(6).Text(text);

                        // Header cells are shaded light grey and bold; otherwise they share the
                        // border and padding of Cell.
                        void Header(string text)
                            => table.Cell().Border(0.75f).Background(Colors.Grey.Lighten3).Padding(6).Text(text).Bold();

                        Header("Kavität");
                        Header("Cp");
                        Header("Cpk");
                        Header("Pp");
                        Header("Ppk");
                        Header("Fähigkeit");
                        Header("Stabilität");

                        // One row per cavity result, in list order.
                        foreach (SeriesKavitaetErgebnis e in ergebnisse)
                        {
                            Cell(e.Label);
                            // An unavailable evaluation still fills all seven cells: four index
                            // cells, a capability cell showing the current value count, and the
                            // stability cell. The loop then continues without reading indices.
                            if (!e.Evaluation.IsAvailable)
                            {
                                Cell("n/v");
                                Cell("n/v");
                                Cell("n/v");
                                Cell("n/v");
                                Cell($"n/v (aktuell {e.Evaluation.TotalSampleCount} Werte)");
                                Cell(StabilitaetText(e));
                                continue;
                            }

                            CapabilityResult shortTerm = e.Evaluation.ShortTerm;
                            CapabilityResult longTerm = e.Evaluation.LongTerm;
                            // Cp and Cpk depend on the short-term index being available; Pp and
                            // Ppk are printed from the long-term result whenever the evaluation is
                            // available.
                            Cell(shortTerm.IsShortTermAvailable ? $"{shortTerm.Cp:0.000}" : "n/v");
                            Cell(shortTerm.IsShortTermAvailable ? $"{shortTerm.Cpk:0.000}" : "n/v");
                            Cell($"{longTerm.Pp:0.000}");
                            Cell($"{longTerm.Ppk:0.000}");
                            // The zero-variance flag here is taken from both results, whether or
                            // not the short-term index is available.
                            bool zeroVar = shortTerm.HasZeroVarianceWarning || longTerm.HasZeroVarianceWarning;
                            // The pass rule matches the single-series report: short-term
                            // available, no zero variance, and Cpk at or above the requirement.
                            bool passes = shortTerm.IsShortTermAvailable && !zeroVar && shortTerm.Cpk >= vm.RequiredIndex;
                            // Precedence for the capability cell: zero variance, then unavailable
                            // short-term index, then ERFUELLT or NICHT ERFUELLT.
                            Cell(zeroVar ? "NICHT PLAUSIBEL (Streuung=0)" : (!shortTerm.IsShortTermAvailable ? "n/v" : passes ? "ERFUELLT" : "NICHT ERFUELLT"));
                            Cell(StabilitaetText(e));
                        }
                    });

                    // Collects the labels of cavities that have an available evaluation and
                    // short-term index and carry a zero-variance warning on either result.
                    var zeroVarianceKavitaeten = ergebnisse
                        .Where(e => e.Evaluation.IsAvailable &&
                                    e.Evaluation.ShortTerm.IsShortTermAvailable &&
                                    (e.Evaluation.ShortTerm.HasZeroVarianceWarning || e.Evaluation.LongTerm.HasZeroVarianceWarning))
                        .Select(e => e.Label)
                        .ToList();
                    // The orange note appears only when at least one label was collected; the
                    // labels are joined with ", " into one sentence.
                    if (zeroVarianceKavitaeten.Count > 0)
                    {
                        col.Item().PaddingTop(10).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10)
                            .Text("Hinweis: Ergebnis bei " + string.Join(", ", zeroVarianceKavitaeten) +
                                  " rechnerisch nicht plausibel (Streuung = 0 - alle Messwerte identisch, häufigste Ursache ein fehlerhaft erfasster Messwertesatz) - Messdaten bitte prüfen.")
                            .FontSize(9).Bold();
                    }
                });

                // Same footer as in Build; page numbers count across the overview, detail and
                // release pages.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    row.RelativeItem().AlignRight().Text(t =>
                    {
                        t.Span("Seite ").FontSize(8);
                        t.CurrentPageNumber().FontSize(8);
                        t.Span(" von ").FontSize(8);
                        t.TotalPages().FontSize(8);
                    });
                });
            });

            // Detailseiten je Kavitaet.
            foreach (SeriesKavitaetErgebnis ergebnis in ergebnisse)
            {
                // Each cavity gets its own page descriptor, configured by
                // BuildKavitaetDetailSeite; a long detail page can still flow onto further
                // physical pages.
                container.Page(page => BuildKavitaetDetailSeite(page, vm, ergebnis, reportNumber, branding));
            }

            // Abschlussseite: Dokumentfreigabe fuer den gesamten Mehrfachwerkzeug-Report.
            container.Page(page =>
            {
                // The release page repeats the common page setup but has a plain text header
                // without branding.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Text("Dokumentfreigabe - Mehrfachwerkzeug-Report").FontSize(14).Bold();

                // The release block matches the one in Build, but without the verdict banner and
                // the heading line, because the verdicts here are per cavity.
                page.Content().PaddingTop(90).AlignCenter().Width(680).Column(freigabe =>
                {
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
                            // The fixed 58-point block keeps the left and right signature lines
                            // level, as in Build.
                            c.Item().Height(58).Column(inner =>
                            {
                                inner.Item().Text("Erstellt / Geprüft durch").FontSize(9).Bold();
                                inner.Item().PaddingTop(6).Text(vm.Pruefer).FontSize(11);
                                inner.Item().Text($"Datum: {DateTime.Now:dd.MM.yyyy}").FontSize(10);
                            });
                            c.Item().PaddingTop(6).LineHorizontal(1);
                            c.Item().PaddingTop(3).Text("Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                        row.ConstantItem(60);
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Height(58).Column(inner =>
                            {
                                // The right side again leaves only a blank name line for the
                                // approver.
                                inner.Item().PaddingTop(30).LineHorizontal(1);
                                inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            c.Item().PaddingTop(6).LineHorizontal(1);
                            c.Item().PaddingTop(3).Text("Datum, Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                    });
                    // The identifier line has no cavity, because this page covers the whole
                    // report.
                    freigabe.Item().PaddingTop(28).AlignCenter().Text($"Bauteil: {vm.Bauteil}  |  Merkmal: {vm.Merkmal}  |  Teilenummer: {vm.Teilenummer}  |  Report vom {DateTime.Now:dd.MM.yyyy}")
                        .FontSize(8).FontColor(Colors.Grey.Darken2);
                });

                // The footer again counts pages across the whole multi-cavity document.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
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

    /// <summary>
    /// Fills one cavity's page: the header with the cavity label, a short capability table, and the
    /// control charts built from this cavity's own points and control-chart result.
    /// </summary>
    private static void BuildKavitaetDetailSeite(PageDescriptor page, SeriesViewModel vm, SeriesKavitaetErgebnis ergebnis, int reportNumber, MsaTool.App.Administration.CompanyBranding branding)
    {
        page.Size(PageSizes.A4.Landscape());
        page.Margin(1.2f, Unit.Centimetre);
        page.DefaultTextStyle(x => x.FontSize(10));

        page.Header().Column(col =>
        {
            col.Item().Row(row =>
            {
                ReportBrandingHeader.AddTo(row, branding);
                row.RelativeItem().AlignRight().Text($"Q-Report: Serie-{reportNumber:D6}")
                    .FontSize(9).FontColor(Colors.Grey.Darken2);
            });
            // The page title is "Detail: " followed by the cavity label, so each detail page names
            // its cavity.
            col.Item().PaddingTop(18).Text("Detail: " + ergebnis.Label).FontSize(18).Bold();
            col.Item().PaddingTop(2).LineHorizontal(1);
        });

        page.Content().PaddingTop(10).Column(col =>
        {
            SeriesControlChartResult regelkarte = ergebnis.Regelkarte;

            // An unassessable cavity gets a sentence with its current value count instead of the
            // table, but the control-chart section below is still laid out.
            if (!ergebnis.Evaluation.IsAvailable)
            {
                col.Item().Text($"Noch nicht auswertbar (aktuell {ergebnis.Evaluation.TotalSampleCount} Werte, mind. 2 nötig).");
            }
            else
            {
                CapabilityResult shortTerm = ergebnis.Evaluation.ShortTerm;
                CapabilityResult longTerm = ergebnis.Evaluation.LongTerm;
                // Cp and Cpk fall back to "n/v" when the short-term index is missing, as on the
                // overview page.
                string cpText = shortTerm.IsShortTermAvailable ? $"{shortTerm.Cp:0.000}" : "n/v";
                string cpkText = shortTerm.IsShortTermAvailable ? $"{shortTerm.Cpk:0.000}" : "n/v";

                // Three four-cell rows only; the requirement, Anderson-Darling and p-value rows of
                // the single-series table are left out here.
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(1);
                    });

                    void Cell(string text)
                        => table.Cell().Border(0.75f).Padding(6).Text(text);

                    // The short-term label again carries the size of the short-term window.
                    Cell($"Mittelwert (Kurzzeit, letzte {ergebnis.Evaluation.ShortTermSampleCount})");
                    Cell($"{shortTerm.Mean:0.0000}");
                    Cell(shortTerm.ShortTermIndexLabel);
                    Cell(cpText);

                    Cell($"Mittelwert (Langzeit, alle {ergebnis.Evaluation.TotalSampleCount})");
                    Cell($"{longTerm.Mean:0.0000}");
                    Cell(shortTerm.ShortTermIndexKLabel);
                    Cell(cpkText);

                    Cell("Pp (Langzeit)");
                    Cell($"{longTerm.Pp:0.000}");
                    Cell("Ppk (Langzeit)");
                    Cell($"{longTerm.Ppk:0.000}");
                });
            }

            // This heading is printed whether or not charts follow.
            col.Item().PaddingTop(20).Text("Regelkarte mit gepoolten Eingriffsgrenzen aus allen Kavitäten")
                .FontSize(14).Bold();

            // In the run-in phase only the round counter is shown, as in the single-series report.
            if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
            {
                col.Item().PaddingTop(10).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10)
                    .Text($"Einlaufphase - Eingriffsgrenzen noch nicht verfügbar ({regelkarte.VorhandeneRundenAnzahl} von {regelkarte.BenoetigteBaselineAnzahl} Runden erfasst).")
                    .FontSize(10).Bold();
            }
            else
            {
                // Each cavity's own points are plotted against the limits held in that cavity's
                // control-chart result.
                double[] hauptDaten = BuildHauptkartenDaten(regelkarte.ChartTyp, ergebnis.Messwerte);
                double[] streuungDaten = BuildStreuungskartenDaten(regelkarte.ChartTyp, ergebnis.Messwerte);

                // Same two-row chart layout as Build, but without the baseline and frozen-limit
                // notes.
                col.Item().PaddingTop(10).EnsureSpace(190).Row(row =>
                {
                    row.RelativeItem(2).Column(c =>
                    {
                        c.Item().Text(regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr ? "Individualwerte" : "Gruppenmittelwerte").FontSize(11).Bold();
                        c.Item().PaddingTop(4).Height(150).Svg(CapabilityCharts.BuildControlChartSvg(
                            hauptDaten, regelkarte.CenterLine!.Value, regelkarte.UpperControlLimit!.Value, regelkarte.LowerControlLimit!.Value, 1200, 230)).FitArea();
                    });
                    row.ConstantItem(16);
                    row.RelativeItem(1).Column(c =>
                    {
                        c.Item().Text("Eingriffsgrenzen").Bold();
                        c.Item().Text($"Mittellinie: {regelkarte.CenterLine:0.0000}");
                        c.Item().Text($"OEG: {regelkarte.UpperControlLimit:0.0000}");
                        c.Item().Text($"UEG: {regelkarte.LowerControlLimit:0.0000}");
                    });
                });

                col.Item().PaddingTop(20).EnsureSpace(190).Row(row =>
                {
                    row.RelativeItem(2).Column(c =>
                    {
                        // The dispersion heading follows the same two-way chart-type split.
                        c.Item().Text(regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr ? "Streuung (Moving Range)" : "Streuung (Spannweite R)")
                            .FontSize(11).Bold();
                        // The dispersion chart again uses the Streuung limits.
                        c.Item().PaddingTop(4).Height(150).Svg(CapabilityCharts.BuildControlChartSvg(
                            streuungDaten, regelkarte.StreuungCenterLine!.Value, regelkarte.StreuungUpperControlLimit!.Value, regelkarte.StreuungLowerControlLimit!.Value, 1200, 230)).FitArea();
                    });
                    row.ConstantItem(16);
                    row.RelativeItem(1).Column(c =>
                    {
                        c.Item().Text("Streuungsgrenzen").Bold();
                        c.Item().Text($"Mittellinie: {regelkarte.StreuungCenterLine:0.0000}");
                        c.Item().Text($"OEG: {regelkarte.StreuungUpperControlLimit:0.0000}");
                        c.Item().Text($"UEG: {regelkarte.StreuungLowerControlLimit:0.0000}");
                    });
                });
            }
        });

        // This footer is identical to the other pages, so numbering continues unbroken through the
        // detail pages.
        page.Footer().Row(row =>
        {
            row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
            row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
            row.RelativeItem().AlignRight().Text(t =>
            {
                t.Span("Seite ").FontSize(8);
                t.CurrentPageNumber().FontSize(8);
                t.Span(" von ").FontSize(8);
                t.TotalPages().FontSize(8);
            });
        });
    }

    /// <summary>
    /// Gives the stability text for the overview table. In the run-in phase it shows the round
    /// counter. Otherwise it rebuilds the same data as the detail charts and reports whether any
    /// point lies outside its limits.
    /// </summary>
    private static string StabilitaetText(SeriesKavitaetErgebnis ergebnis)
    {
        SeriesControlChartResult regelkarte = ergebnis.Regelkarte;
        if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
        {
            // For example, 3 of 20 rounds gives "n/v (Einlaufphase, 3/20 Runden)".
            return $"n/v (Einlaufphase, {regelkarte.VorhandeneRundenAnzahl}/{regelkarte.BenoetigteBaselineAnzahl} Runden)";
        }

        double[] hauptDaten = BuildHauptkartenDaten(regelkarte.ChartTyp, ergebnis.Messwerte);
        double[] streuungDaten = BuildStreuungskartenDaten(regelkarte.ChartTyp, ergebnis.Messwerte);
        // Comparisons are strict, so a point exactly on a limit does not count. With limits 9.8
        // and 10.2, a value of 10.25 is a violation, while 10.2 is not.
        bool hauptVerletzt = hauptDaten.Any(v => v > regelkarte.UpperControlLimit!.Value || v < regelkarte.LowerControlLimit!.Value);
        // The dispersion series is checked against its own limits; a violation in either series
        // marks the cavity as conspicuous.
        bool streuungVerletzt = streuungDaten.Any(v => v > regelkarte.StreuungUpperControlLimit!.Value || v < regelkarte.StreuungLowerControlLimit!.Value);
        // With empty data arrays, Any returns false and the result is "UNAUFFAELLIG".
        return hauptVerletzt || streuungVerletzt
            ? "AUFFAELLIG - Eingriffsgrenzen verletzt"
            : "UNAUFFAELLIG";
    }

    /// <summary>
    /// Returns the main-chart series: each point's value for I-MR, otherwise the mean of each round
    /// produced by SeriesRoundGrouper. For example, a round of 5.0, 5.2 and 5.1 gives 5.1.
    /// </summary>
    private static double[] BuildHauptkartenDaten(SeriesChartTyp chartTyp, IReadOnlyList<SeriesMeasurementPoint> messwerte)
    {
        return chartTyp == SeriesChartTyp.EinzelwertImr
            ? messwerte.Select(m => m.Wert).ToArray()
            : SeriesRoundGrouper.GruppiereRunden(messwerte).Select(r => r.Werte.Average()).ToArray();
    }

    /// <summary>
    /// Returns the dispersion series for the chart type. For I-MR it gives absolute differences of
    /// neighbouring values; otherwise it gives each round's max minus min.
    /// </summary>
    private static double[] BuildStreuungskartenDaten(SeriesChartTyp chartTyp, IReadOnlyList<SeriesMeasurementPoint> messwerte)
    {
        if (chartTyp == SeriesChartTyp.EinzelwertImr)
        {
            // Values are taken in list order, so the moving range depends on the order of the
            // points.
            double[] werte = messwerte.Select(m => m.Wert).ToArray();
            // Math.Max keeps the length at zero for an empty list, where Length - 1 would be -1. A
            // single value also gives an empty array.
            double[] movingRange = new double[Math.Max(0, werte.Length - 1)];
            for (int i = 1; i < werte.Length; i++)
            {
                // Entry i-1 holds the gap between values i-1 and i. For 5.0, 5.2 and 4.9 this
                // gives 0.2 and 0.3.
                movingRange[i - 1] = Math.Abs(werte[i] - werte[i - 1]);
            }
            return movingRange;
        }

        // The range uses the same round grouping as BuildHauptkartenDaten, so both charts have one
        // point per round. For a round of 5.0, 5.2 and 5.1 the range is 0.2.
        return SeriesRoundGrouper.GruppiereRunden(messwerte).Select(r => r.Werte.Max() - r.Werte.Min()).ToArray();
    }
}
