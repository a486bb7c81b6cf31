/*
 * Builds the PDF layouts for production-monitoring capability reports with QuestPDF. Build lays
 * out a report for one characteristic: process, tolerance and study data, then a capability table,
 * a coloured assessment banner and two control charts. After a page break it repeats the
 * assessment and adds a release block for signatures. BuildMehrfachwerkzeug lays out a
 * multi-cavity report: a comparison page, one detail page per cavity through
 * BuildKavitaetDetailSeite, and a closing release page. Both reports turn measurement points into
 * chart series through the same private helpers, and StabilitaetText reuses those series to judge
 * each cavity against its control limits.
 */
using System.Linq;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.ViewModels;
using MsaTool.Core.SeriesCapability;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Holds no fields. The two public builders share only the private helpers, so a
/// single-characteristic report and a multi-cavity report plot and judge the same data in the same
/// way.
/// </summary>
public static class SeriesReportDocument
{
    /// <summary>
    /// Uses one page definition whose content flows over as many physical pages as it needs, with
    /// the header and footer repeated on each. The evaluation drives the table and the assessment,
    /// regelkarte drives the chart section, and messwerte supplies the plotted points. The report
    /// number is zero-padded to six digits by D6, so 42 prints as "Series-000042".
    /// </summary>
    public static IDocument Build(SeriesViewModel vm, SeriesEvaluationResult evaluation, SeriesControlChartResult regelkarte, IReadOnlyList<SeriesMeasurementPoint> messwerte, int reportNumber, CompanyBranding branding)
        => Document.Create(container =>
        {
            container.Page(page =>
            {
                // Every page definition in both reports sets the same size (A4 landscape, 1.2 cm
                // margins, 10 pt default text), so the single-cavity and multi-cavity pages line
                // up when printed together.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // The branding helper adds its own items to the row first. The relative
                        // item that follows takes the remaining width and right-aligns the report
                        // number.
                        ReportBrandingHeader.AddTo(row, branding);
                        row.RelativeItem(1).AlignRight().Text($"Q-Report: Series-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    col.Item().PaddingTop(18f).Text("Production Monitoring (Cp/Cpk + Pp/Ppk) - Report").FontSize(18).Bold();
                    col.Item().PaddingTop(2f).LineHorizontal(1f);
                });

                page.Content().PaddingTop(10f).Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Process Data").Bold();
                            c.Item().Text("Part: " + vm.Bauteil);
                            c.Item().Text("Characteristic: " + vm.Merkmal);
                            c.Item().Text("Part Number: " + vm.Teilenummer);
                            // A blank or whitespace-only revision prints as "-". The other process
                            // fields are concatenated exactly as they are.
                            c.Item().Text("Drawing: " + (string.IsNullOrWhiteSpace(vm.Zeichnungsrevision) ? "-" : vm.Zeichnungsrevision));
                            c.Item().Text("Machine: " + vm.Maschine);
                        });
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Tolerance (Specification)").Bold();
                            c.Item().Text($"USL: {vm.Usl:0.000} mm");
                            c.Item().Text($"LSL: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Nominal: {vm.Nominal:0.000} mm");
                            // The tolerance width is computed only when both limits are present;
                            // for example, USL 10.050 and LSL 9.950 give "0.100". If either limit
                            // is missing, the expression is a null double?, which interpolation
                            // writes as an empty string, so the line reads "Tolerance:  mm".
                            c.Item().Text($"Tolerance: {(vm.Usl is not null && vm.Lsl is not null ? vm.Usl.Value - vm.Lsl.Value : (double?)null):0.000} mm");
                            c.Item().Text($"Resolution: {vm.Aufloesung:0.0000}");
                        });
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Study").Bold();
                            // Each date on the page comes from its own DateTime.Now call, in
                            // yyyy-MM-dd form.
                            c.Item().Text($"Date: {DateTime.Now:yyyy-MM-dd}");
                            c.Item().Text("Appraiser: " + vm.Pruefer);
                            c.Item().Text("Department: " + vm.Abteilung);
                            c.Item().Text($"Gage: {vm.Pruefmittel} ({vm.PruefmittelNummer})");
                            c.Item().Text("Calibration Certificate: " + vm.Kalibrierzertifikat);
                            c.Item().Text($"Values per round: {vm.SampleGroupSize}");
                            c.Item().Text($"Total measurement values: {evaluation.TotalSampleCount}");
                        });
                    });

                    col.Item().PaddingTop(20f).Text("Capability (relative to tolerance)").FontSize(14).Bold();
                    // Four columns with widths 2:1:2:1 hold two label/value pairs side by side in
                    // each row.
                    col.Item().PaddingTop(4f).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                        });

                        // Each call appends the next cell in row-major order, so every four
                        // consecutive calls form one row. Adding or removing a single call shifts
                        // every later cell into the wrong column.
                        void Cell(string text) => table.Cell().Border(0.75f).Padding(6).Text(text);

                        // The available branch emits 24 cells, which make six rows: means with Cp,
                        // means with Cpk, Pp/Ppk, the requirement, the Anderson-Darling values and
                        // the p-values.
                        if (evaluation.IsAvailable)
                        {
                            var kurzzeit = evaluation.ShortTerm;
                            var langzeit = evaluation.LongTerm;
                            // Cp and Cpk fall back to "n/a" when the short-term part is not
                            // available. The means, Pp and Ppk are still printed from the
                            // evaluation either way.
                            string cpText = kurzzeit.IsShortTermAvailable ? $"{kurzzeit.Cp:0.000}" : "n/a";
                            string cpkText = kurzzeit.IsShortTermAvailable ? $"{kurzzeit.Cpk:0.000}" : "n/a";
                            Cell($"Mean (short-term, last {evaluation.ShortTermSampleCount})");
                            Cell($"{kurzzeit.Mean:0.0000}");
                            // The index labels come from the short-term result rather than fixed
                            // text, so these rows can show names other than Cp/Cpk.
                            Cell(kurzzeit.ShortTermIndexLabel);
                            Cell(cpText);
                            Cell($"Mean (long-term, all {evaluation.TotalSampleCount})");
                            Cell($"{langzeit.Mean:0.0000}");
                            Cell(kurzzeit.ShortTermIndexKLabel);
                            Cell(cpkText);
                            Cell("Pp (long-term)");
                            Cell($"{langzeit.Pp:0.000}");
                            Cell("Ppk (long-term)");
                            Cell($"{langzeit.Ppk:0.000}");
                            Cell("Cpk Requirement");
                            Cell($"{vm.RequiredIndex:0.00}");
                            // The two empty cells complete the four-cell row that begins with the
                            // Cpk requirement.
                            Cell("");
                            Cell("");
                            // The Anderson-Darling statistic is printed only when the normality
                            // result reports IsComputable; otherwise it shows "n/a".
                            string kurzzeitAd = kurzzeit.Normality.IsComputable ? $"{kurzzeit.Normality.AdValue:0.000}" : "n/a";
                            string langzeitAd = langzeit.Normality.IsComputable ? $"{langzeit.Normality.AdValue:0.000}" : "n/a";
                            Cell("AD Short-Term (Normal Distribution)");
                            Cell(kurzzeitAd);
                            Cell("AD Long-Term (Normal Distribution)");
                            Cell(langzeitAd);
                            // The p-value text comes from CapabilityLabels, with 0.05 passed
                            // through, and is followed by the status text in parentheses, for
                            // example "<p-value text> (<status text>)".
                            string kurzzeitP = kurzzeit.Normality.IsComputable
                                ? CapabilityLabels.NormalityPValueText(kurzzeit.Normality, 0.05) + " (" + CapabilityLabels.NormalityStatusText(kurzzeit.Normality.Status) + ")"
                                : "n/a";
                            string langzeitP = langzeit.Normality.IsComputable
                                ? CapabilityLabels.NormalityPValueText(langzeit.Normality, 0.05) + " (" + CapabilityLabels.NormalityStatusText(langzeit.Normality.Status) + ")"
                                : "n/a";
                            Cell("p-Value Short-Term");
                            Cell(kurzzeitP);
                            Cell("p-Value Long-Term");
                            Cell(langzeitP);
                        }
                        else
                        {
                            // The fallback is exactly four cells, which make one row. The minimum
                            // count in the message is not checked here; IsAvailable alone chooses
                            // this branch.
                            Cell("Capability");
                            Cell("n/a (at least 2 measurement values required)");
                            Cell("Cpk Requirement");
                            Cell($"{vm.RequiredIndex:0.00}");
                        }
                    });

                    // The assessment needs both overall and short-term availability. A
                    // zero-variance warning from either term overrides the Cpk comparison. For
                    // example, Cpk 1.450 with requirement 1.33 is met, and Cpk 1.200 is not met.
                    // If the warning is set, neither verdict is given, whatever the Cpk.
                    bool verfuegbar = evaluation.IsAvailable && evaluation.ShortTerm.IsShortTermAvailable;
                    bool zeroVariance = verfuegbar && (evaluation.ShortTerm.HasZeroVarianceWarning || evaluation.LongTerm.HasZeroVarianceWarning);
                    bool erreicht = verfuegbar && !zeroVariance && evaluation.ShortTerm.Cpk >= vm.RequiredIndex;
                    string befundText;
                    Color befundFarbe;
                    // The texts follow the same precedence as the colours below (not available,
                    // zero variance, met, not met). Both chains must be changed together or the
                    // banner text and its colour will disagree.
                    if (!verfuegbar) befundText = "NOT ASSESSABLE - Cpk snapshot not yet available";
                    else if (zeroVariance) befundText = $"RESULT NOT PLAUSIBLE (ZERO VARIANCE) - check measurement data (Cpk={evaluation.ShortTerm.Cpk:0.000}, requirement {vm.RequiredIndex:0.00})";
                    else if (erreicht) befundText = $"REQUIREMENT MET (Cpk={evaluation.ShortTerm.Cpk:0.000}, requirement {vm.RequiredIndex:0.00})";
                    else befundText = $"REQUIREMENT NOT MET (Cpk={evaluation.ShortTerm.Cpk:0.000}, requirement {vm.RequiredIndex:0.00})";
                    // Grey means not assessable, orange means zero variance, green means met and
                    // red means not met.
                    befundFarbe = !verfuegbar ? Colors.Grey.Lighten3 : zeroVariance ? Colors.Orange.Lighten4 : erreicht ? Colors.Green.Lighten4 : Colors.Red.Lighten4;

                    // befundText and befundFarbe are reused for the banner on the release page, so
                    // both banners always match.
                    col.Item().PaddingTop(16f).Background(befundFarbe).Padding(12f).Text("ASSESSMENT: " + befundText).FontSize(14).Bold();

                    col.Item().PaddingTop(28f).Text("Control Chart (statistical control limits from the process data)").FontSize(14).Bold();
                    // Any chart type other than EinzelwertImr is labelled as a subgroup chart.
                    string chartTypText = regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr
                        ? "I-MR Control Chart (one value per measurement)"
                        : "X-bar/R Control Chart (subgroup)";
                    // The subtitle is small grey italic text under the section heading.
                    col.Item().PaddingTop(2f).Text(chartTypText).FontSize(9).Italic().FontColor(Colors.Grey.Darken2);

                    // During the run-in phase, only a placeholder with the recorded and required
                    // round counts is shown, and no chart series are computed.
                    if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
                    {
                        col.Item().PaddingTop(10f).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10f)
                            .Text($"Run-in phase - control limits not yet available ({regelkarte.VorhandeneRundenAnzahl} of {regelkarte.BenoetigteBaselineAnzahl} rounds recorded).").FontSize(10).Bold();
                    }
                    else
                    {
                        // Both series come from the same messwerte. For I-MR, the variation series
                        // has one point fewer than the main series.
                        double[] hauptDaten = BuildHauptkartenDaten(regelkarte.ChartTyp, messwerte);
                        double[] streuungDaten = BuildStreuungskartenDaten(regelkarte.ChartTyp, messwerte);
                        string hauptschluessel = regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr ? "Individual Values" : "Subgroup Means";
                        // EnsureSpace(190) keeps the heading and the 150-point chart together: if
                        // less than 190 points remain on the page, the row moves to the next page.
                        col.Item().PaddingTop(10f).EnsureSpace(190f).Row(row =>
                        {
                            row.RelativeItem(2).Column(c =>
                            {
                                c.Item().Text(hauptschluessel).FontSize(11).Bold();
                                // The .Value calls on the three limits require the chart result to
                                // carry them whenever the status is not Einlaufphase; a null would
                                // throw while the page is composed. FitArea scales the SVG to fit
                                // the 150-point box.
                                c.Item().PaddingTop(4f).Height(150f).Svg(CapabilityCharts.BuildControlChartSvg(hauptDaten, regelkarte.CenterLine!.Value, regelkarte.UpperControlLimit!.Value, regelkarte.LowerControlLimit!.Value)).FitArea();
                            });
                            row.ConstantItem(16f);
                            row.RelativeItem(1).Column(c =>
                            {
                                c.Item().Text("Control Limits").Bold();
                                c.Item().Text($"Center line: {regelkarte.CenterLine:0.0000}");
                                c.Item().Text($"UCL: {regelkarte.UpperControlLimit:0.0000}");
                                c.Item().Text($"LCL: {regelkarte.LowerControlLimit:0.0000}");
                                // The basis and "frozen" lines are printed text only; nothing in
                                // this method recalculates the limits.
                                c.Item().PaddingTop(6f).Text($"Basis: first {regelkarte.BenoetigteBaselineAnzahl} rounds").FontSize(8).FontColor(Colors.Grey.Darken2);
                                c.Item().Text("frozen - recalculation only via 'Start New Series'.").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });

                        // The variation chart is labelled as moving range for I-MR and as range R
                        // for all other chart types, matching what BuildStreuungskartenDaten
                        // computes.
                        string streuungSchluessel = regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr ? "Variation (Moving Range)" : "Variation (Range R)";
                        col.Item().PaddingTop(20f).EnsureSpace(190f).Row(row =>
                        {
                            row.RelativeItem(2).Column(c =>
                            {
                                c.Item().Text(streuungSchluessel).FontSize(11).Bold();
                                // The variation chart uses the separate Streuung* limits, not the
                                // main-chart limits.
                                c.Item().PaddingTop(4f).Height(150f).Svg(CapabilityCharts.BuildControlChartSvg(streuungDaten, regelkarte.StreuungCenterLine!.Value, regelkarte.StreuungUpperControlLimit!.Value, regelkarte.StreuungLowerControlLimit!.Value)).FitArea();
                            });
                            row.ConstantItem(16f);
                            row.RelativeItem(1).Column(c =>
                            {
                                c.Item().Text("Variation Limits").Bold();
                                c.Item().Text($"Center line: {regelkarte.StreuungCenterLine:0.0000}");
                                c.Item().Text($"UCL: {regelkarte.StreuungUpperControlLimit:0.0000}");
                                c.Item().Text($"LCL: {regelkarte.StreuungLowerControlLimit:0.0000}");
                            });
                        });
                    }

                    // The page break puts the release section on a fresh page, and the repeated
                    // banner makes sure the signed page carries the verdict.
                    col.Item().PageBreak();
                    col.Item().Background(befundFarbe).Padding(12f).Text("ASSESSMENT: " + befundText).FontSize(14).Bold();
                    // The release block is a fixed 680-point column, centred on the page. The left
                    // side is prefilled with the appraiser and today's date; the right side has
                    // blank lines for a manual signature.
                    col.Item().AlignCenter().PaddingTop(90f).Width(680f).Column(freigabe =>
                    {
                        freigabe.Item().AlignCenter().Text("Document Release").FontSize(16).Bold();
                        freigabe.Item().PaddingTop(6f).LineHorizontal(1f);
                        freigabe.Item().PaddingTop(28f).Row(row =>
                        {
                            row.RelativeItem(1).Text("Release").FontSize(13).Bold();
                            row.ConstantItem(60f);
                            row.RelativeItem(1).Text("Release (Quality Manager)").FontSize(13).Bold();
                        });
                        freigabe.Item().PaddingTop(18f).Row(row =>
                        {
                            row.RelativeItem(1).Column(c =>
                            {
                                // Both inner columns use a fixed height of 58, so the signature
                                // lines under them line up across the two sides.
                                c.Item().Height(58f).Column(inner =>
                                {
                                    inner.Item().Text("Created / Reviewed By").FontSize(9).Bold();
                                    inner.Item().PaddingTop(6f).Text(vm.Pruefer).FontSize(11);
                                    inner.Item().Text($"Date: {DateTime.Now:yyyy-MM-dd}").FontSize(10);
                                });
                                c.Item().PaddingTop(6f).LineHorizontal(1f);
                                c.Item().PaddingTop(3f).Text("Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            row.ConstantItem(60f);
                            row.RelativeItem(1).Column(c =>
                            {
                                c.Item().Height(58f).Column(inner =>
                                {
                                    inner.Item().PaddingTop(30f).LineHorizontal(1f);
                                    inner.Item().PaddingTop(3f).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                c.Item().PaddingTop(6f).LineHorizontal(1f);
                                c.Item().PaddingTop(3f).Text("Date, Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });
                        // The footer line repeats part, characteristic and part number, so the
                        // release page can be identified on its own.
                        freigabe.Item().PaddingTop(28f).AlignCenter().Text($"Part: {vm.Bauteil}  |  Characteristic: {vm.Merkmal}  |  Part Number: {vm.Teilenummer}  |  Report dated {DateTime.Now:yyyy-MM-dd}").FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                // The footer shows the creation timestamp, the fixed product text and "Page X of
                // Y". CurrentPageNumber and TotalPages are filled in by QuestPDF per rendered page
                // and count across the whole document.
                page.Footer().Row(row =>
                {
                    row.RelativeItem(1).Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem(1).AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    row.RelativeItem(1).AlignRight().Text(t =>
                    {
                        t.Span("Page ").FontSize(8);
                        t.CurrentPageNumber().FontSize(8);
                        t.Span(" of ").FontSize(8);
                        t.TotalPages().FontSize(8);
                    });
                });
            });
        });

    /// <summary>
    /// Adds pages in this order: the comparison page, one detail page per entry in ergebnisse (in
    /// list order), then a release page. With an empty list, the table has only its header row and
    /// there are no detail pages. Each page definition sets its own size, margins and footer, and
    /// the page numbers run on across all of them.
    /// </summary>
    public static IDocument BuildMehrfachwerkzeug(SeriesViewModel vm, IReadOnlyList<SeriesKavitaetErgebnis> ergebnisse, int reportNumber, CompanyBranding branding)
        => Document.Create(container =>
        {
            // Seite 1: Mehrfachwerkzeug-Uebersicht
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
                        row.RelativeItem(1).AlignRight().Text($"Q-Report: Series-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    // The title differs from Build's only by the multi-cavity suffix.
                    col.Item().PaddingTop(18f).Text("Production Monitoring (Cp/Cpk + Pp/Ppk) - Multi-Cavity Report").FontSize(18).Bold();
                    col.Item().PaddingTop(2f).LineHorizontal(1f);
                });

                page.Content().PaddingTop(10f).Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Process Data").Bold();
                            c.Item().Text("Part: " + vm.Bauteil);
                            c.Item().Text("Characteristic: " + vm.Merkmal);
                            c.Item().Text("Part Number: " + vm.Teilenummer);
                            // The cavity count is read from the view model, while the table rows
                            // follow ergebnisse. The two are printed independently and are not
                            // checked against each other.
                            c.Item().Text($"Cavities: {vm.Kavitaetenanzahl}");
                        });
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Tolerance (Specification)").Bold();
                            c.Item().Text($"USL: {vm.Usl:0.000} mm");
                            c.Item().Text($"LSL: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Nominal: {vm.Nominal:0.000} mm");
                        });
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Study").Bold();
                            c.Item().Text($"Date: {DateTime.Now:yyyy-MM-dd}");
                            c.Item().Text("Appraiser: " + vm.Pruefer);
                            c.Item().Text($"Values per shot: {vm.SampleGroupSize}");
                            c.Item().Text($"Cpk Requirement: {vm.RequiredIndex:0.00}");
                        });
                    });

                    col.Item().PaddingTop(20f).Text("Comparison per Cavity").FontSize(14).Bold();
                    // Seven columns: five narrow ones for the label and the four indices, and two
                    // wider ones for the capability and stability verdicts.
                    col.Item().PaddingTop(4f).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                        });

                        // Header and Cell append to the same grid, so the seven header calls form
                        // the first row and each later group of seven calls forms one cavity row.
                        void Header(string text) => table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).Padding(6).Text(text).Bold();
                        void Cell(string text) => table.Cell().Border(0.75f).Padding(6).Text(text);

                        Header("Cavity");
                        Header("Cp");
                        Header("Cpk");
                        Header("Pp");
                        Header("Ppk");
                        Header("Capability");
                        Header("Stability");

                        // Each iteration must emit exactly seven cells. Both branches do: the
                        // label, four index cells, the capability cell and the stability cell.
                        foreach (var ergebnis in ergebnisse)
                        {
                            Cell(ergebnis.Label);
                            // An unavailable cavity still gets a stability cell, because
                            // StabilitaetText depends only on the control chart and the
                            // measurement points.
                            if (!ergebnis.Evaluation.IsAvailable)
                            {
                                Cell("n/a");
                                Cell("n/a");
                                Cell("n/a");
                                Cell("n/a");
                                Cell($"n/a (currently {ergebnis.Evaluation.TotalSampleCount} values)");
                                Cell(StabilitaetText(ergebnis));
                                continue;
                            }
                            var kurzzeit = ergebnis.Evaluation.ShortTerm;
                            var langzeit = ergebnis.Evaluation.LongTerm;
                            Cell(kurzzeit.IsShortTermAvailable ? $"{kurzzeit.Cp:0.000}" : "n/a");
                            Cell(kurzzeit.IsShortTermAvailable ? $"{kurzzeit.Cpk:0.000}" : "n/a");
                            Cell($"{langzeit.Pp:0.000}");
                            Cell($"{langzeit.Ppk:0.000}");
                            // The zero-variance check comes first, so it wins even when the
                            // short-term part is not available. After it comes "n/a", then MET or
                            // NOT MET; for example, Cpk 1.500 against requirement 1.33 gives MET.
                            bool zeroVariance = kurzzeit.HasZeroVarianceWarning || langzeit.HasZeroVarianceWarning;
                            bool erreicht = kurzzeit.IsShortTermAvailable && !zeroVariance && kurzzeit.Cpk >= vm.RequiredIndex;
                            Cell(zeroVariance ? "NOT PLAUSIBLE (zero variance)" : !kurzzeit.IsShortTermAvailable ? "n/a" : erreicht ? "MET" : "NOT MET");
                            // StabilitaetText rebuilds the chart series for this cavity on its
                            // own, separately from the detail page that plots them.
                            Cell(StabilitaetText(ergebnis));
                        }
                    });

                    // Hinweis-Block bei falsch erfasstem Datensatz (ZERO VARIANCE-Warnung)
                    var fehlerhafteKavitaeten = ergebnisse
                        .Where(e => e.Evaluation.IsAvailable && e.Evaluation.ShortTerm.IsShortTermAvailable
                            && (e.Evaluation.ShortTerm.HasZeroVarianceWarning || e.Evaluation.LongTerm.HasZeroVarianceWarning))
                        .Select(e => e.Label)
                        .ToList();

                    // The note appears only when at least one cavity qualifies. Unlike the table
                    // cell, its filter also requires IsAvailable and IsShortTermAvailable, and the
                    // cavity labels are joined with ", ".
                    if (fehlerhafteKavitaeten.Count > 0)
                    {
                        col.Item().PaddingTop(10f)
                            .Background(Colors.Orange.Lighten4)
                            .Border(0.75f).BorderColor(Colors.Orange.Darken2)
                            .Padding(10f)
                            .Text("Note: result for " + string.Join(", ", fehlerhafteKavitaeten) + " not plausible (zero variance - all measurement values identical, most common cause an incorrectly entered data set) - please check the measurement data.")
                            .FontSize(9).Bold();
                    }
                });

                // This footer is the same as on every other page, so the page count includes the
                // detail and release pages.
                page.Footer().Row(row =>
                {
                    row.RelativeItem(1).Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem(1).AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    row.RelativeItem(1).AlignRight().Text(t =>
                    {
                        t.Span("Page ").FontSize(8);
                        t.CurrentPageNumber().FontSize(8);
                        t.Span(" of ").FontSize(8);
                        t.TotalPages().FontSize(8);
                    });
                });
            });

            // Je Kavitaet eine eigene Detailseite (Body + Control-Chart-Block)
            foreach (var ergebnis in ergebnisse)
            {
                // foreach gives each iteration its own ergebnis variable, so every deferred page
                // lambda builds the page for its own cavity.
                container.Page(page => BuildKavitaetDetailSeite(page, vm, ergebnis, reportNumber, branding));
            }

            // Freigabe-/Unterschriftenblock
            container.Page(page =>
            {
                // The release page repeats the standard page settings because each container.Page
                // call starts with no settings.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));
                // This header is plain text, without the branding or the report number shown on
                // the other pages.
                page.Header().Text("Document Release - Multi-Cavity Report").FontSize(14).Bold();
                // The signature layout matches Build's release block, but it has no verdict
                // banner, since the verdicts are spread across the cavities.
                page.Content().AlignCenter().PaddingTop(90f).Width(680f).Column(freigabe =>
                {
                    freigabe.Item().PaddingTop(28f).Row(row =>
                    {
                        row.RelativeItem(1).Text("Release").FontSize(13).Bold();
                        row.ConstantItem(60f);
                        row.RelativeItem(1).Text("Release (Quality Manager)").FontSize(13).Bold();
                    });
                    freigabe.Item().PaddingTop(18f).Row(row =>
                    {
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Height(58f).Column(inner =>
                            {
                                inner.Item().Text("Created / Reviewed By").FontSize(9).Bold();
                                inner.Item().PaddingTop(6f).Text(vm.Pruefer).FontSize(11);
                                inner.Item().Text($"Date: {DateTime.Now:yyyy-MM-dd}").FontSize(10);
                            });
                            c.Item().PaddingTop(6f).LineHorizontal(1f);
                            c.Item().PaddingTop(3f).Text("Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                        row.ConstantItem(60f);
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Height(58f).Column(inner =>
                            {
                                inner.Item().PaddingTop(30f).LineHorizontal(1f);
                                inner.Item().PaddingTop(3f).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                            c.Item().PaddingTop(6f).LineHorizontal(1f);
                            c.Item().PaddingTop(3f).Text("Date, Signature / Stamp").FontSize(8).FontColor(Colors.Grey.Darken2);
                        });
                    });
                    // The identification line is the same as in Build, so the release page can be
                    // matched to its part.
                    freigabe.Item().PaddingTop(28f).AlignCenter()
                        .Text($"Part: {vm.Bauteil}  |  Characteristic: {vm.Merkmal}  |  Part Number: {vm.Teilenummer}  |  Report dated {DateTime.Now:yyyy-MM-dd}")
                        .FontSize(8).FontColor(Colors.Grey.Darken2);
                });
                // The footer is kept the same so that "Page X of Y" also appears on the signature
                // page.
                page.Footer().Row(row =>
                {
                    row.RelativeItem(1).Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem(1).AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    row.RelativeItem(1).AlignRight().Text(t =>
                    {
                        t.Span("Page ").FontSize(8);
                        t.CurrentPageNumber().FontSize(8);
                        t.Span(" of ").FontSize(8);
                        t.TotalPages().FontSize(8);
                    });
                });
            });
        });

    /// <summary>
    /// Fills one detail page for a single cavity: a header with the cavity label, the index table
    /// when available, then both control charts from ergebnis.Regelkarte and ergebnis.Messwerte. It
    /// has no assessment banner and no normality rows.
    /// </summary>
    private static void BuildKavitaetDetailSeite(PageDescriptor page, SeriesViewModel vm, SeriesKavitaetErgebnis ergebnis, int reportNumber, CompanyBranding branding)
    {
        page.Size(PageSizes.A4.Landscape());
        page.Margin(1.2f, Unit.Centimetre);
        page.DefaultTextStyle(x => x.FontSize(10));

        page.Header().Column(col =>
        {
            col.Item().Row(row =>
            {
                ReportBrandingHeader.AddTo(row, branding);
                row.RelativeItem(1).AlignRight().Text($"Q-Report: Series-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
            });
            // The page title is the cavity label, the same text as in the comparison table's first
            // column.
            col.Item().PaddingTop(18f).Text($"Detail: {ergebnis.Label}").FontSize(18).Bold();
            col.Item().PaddingTop(2f).LineHorizontal(1f);
        });

        page.Content().PaddingTop(10f).Column(col =>
        {
            var regelkarte = ergebnis.Regelkarte;

            // When the evaluation is not available, a single sentence replaces the table. The
            // chart section below still runs, because the run-in check is separate.
            if (!ergebnis.Evaluation.IsAvailable)
            {
                col.Item().Text($"Not yet assessable (currently {ergebnis.Evaluation.TotalSampleCount} values, at least 2 required).");
            }
            else
            {
            var kurzzeit = ergebnis.Evaluation.ShortTerm;
            var langzeit = ergebnis.Evaluation.LongTerm;
            string cpText = kurzzeit.IsShortTermAvailable ? $"{kurzzeit.Cp:0.000}" : "n/a";
            string cpkText = kurzzeit.IsShortTermAvailable ? $"{kurzzeit.Cpk:0.000}" : "n/a";

            // Twelve cells make three rows, with the same layout as the first three rows of
            // Build's capability table.
            col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(1);
                    });
                    void Cell(string text) => table.Cell().Border(0.75f).Padding(6).Text(text);
                    Cell($"Mean (short-term, last {ergebnis.Evaluation.ShortTermSampleCount})");
                    Cell($"{kurzzeit.Mean:0.0000}");
                    Cell(kurzzeit.ShortTermIndexLabel);
                    Cell(cpText);
                    Cell($"Mean (long-term, all {ergebnis.Evaluation.TotalSampleCount})");
                    Cell($"{langzeit.Mean:0.0000}");
                    Cell(kurzzeit.ShortTermIndexKLabel);
                    Cell(cpkText);
                    Cell("Pp (long-term)");
                    Cell($"{langzeit.Pp:0.000}");
                    Cell("Ppk (long-term)");
                    Cell($"{langzeit.Ppk:0.000}");
                });
            }

            col.Item().PaddingTop(20f).Text("Control chart with pooled control limits from all cavities").FontSize(14).Bold();

            // During the run-in phase, the placeholder is the last element of the content.
            if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
            {
                col.Item().PaddingTop(10f).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10f)
                    .Text($"Run-in phase - control limits not yet available ({regelkarte.VorhandeneRundenAnzahl} of {regelkarte.BenoetigteBaselineAnzahl} rounds recorded).").FontSize(10).Bold();
                // This return leaves only the content lambda; the footer below is still added to
                // the page.
                return;
            }

            // The series are built from this cavity's own measurement points and drawn against the
            // limits in its Regelkarte.
            double[] hauptDaten = BuildHauptkartenDaten(regelkarte.ChartTyp, ergebnis.Messwerte);
            double[] streuungDaten = BuildStreuungskartenDaten(regelkarte.ChartTyp, ergebnis.Messwerte);
            string hauptschluessel = regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr ? "Individual Values" : "Subgroup Means";
            // The 190-point reserve keeps the heading and the chart on the same page, as in Build.
            col.Item().PaddingTop(10f).EnsureSpace(190f).Row(row =>
            {
                row.RelativeItem(2).Column(c =>
                {
                    c.Item().Text(hauptschluessel).FontSize(11).Bold();
                    // This has the same precondition as Build: the limits must be set whenever the
                    // status is not Einlaufphase, or .Value throws.
                    c.Item().PaddingTop(4f).Height(150f).Svg(CapabilityCharts.BuildControlChartSvg(hauptDaten, regelkarte.CenterLine!.Value, regelkarte.UpperControlLimit!.Value, regelkarte.LowerControlLimit!.Value)).FitArea();
                });
                row.ConstantItem(16f);
                row.RelativeItem(1).Column(c =>
                {
                    c.Item().Text("Control Limits").Bold();
                    c.Item().Text($"Center line: {regelkarte.CenterLine:0.0000}");
                    c.Item().Text($"UCL: {regelkarte.UpperControlLimit:0.0000}");
                    c.Item().Text($"LCL: {regelkarte.LowerControlLimit:0.0000}");
                });
            });

            string streuungSchluessel = regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr ? "Variation (Moving Range)" : "Variation (Range R)";
            // The variation chart uses the Streuung* limits and reserves the same space.
            col.Item().PaddingTop(20f).EnsureSpace(190f).Row(row =>
            {
                row.RelativeItem(2).Column(c =>
                {
                    c.Item().Text(streuungSchluessel).FontSize(11).Bold();
                    c.Item().PaddingTop(4f).Height(150f).Svg(CapabilityCharts.BuildControlChartSvg(streuungDaten, regelkarte.StreuungCenterLine!.Value, regelkarte.StreuungUpperControlLimit!.Value, regelkarte.StreuungLowerControlLimit!.Value)).FitArea();
                });
                row.ConstantItem(16f);
                row.RelativeItem(1).Column(c =>
                {
                    c.Item().Text("Variation Limits").Bold();
                    c.Item().Text($"Center line: {regelkarte.StreuungCenterLine:0.0000}");
                    c.Item().Text($"UCL: {regelkarte.StreuungUpperControlLimit:0.0000}");
                    c.Item().Text($"LCL: {regelkarte.StreuungLowerControlLimit:0.0000}");
                });
            });
        });

        // Because this footer sits outside the content lambda, it is added even on the
        // early-return path.
        page.Footer().Row(row =>
        {
            row.RelativeItem(1).Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
            row.RelativeItem(1).AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
            row.RelativeItem(1).AlignRight().Text(t =>
            {
                t.Span("Page ").FontSize(8);
                t.CurrentPageNumber().FontSize(8);
                t.Span(" of ").FontSize(8);
                t.TotalPages().FontSize(8);
            });
        });
    }

    /// <summary>
    /// During the run-in phase, returns the round counts, for example "n/a (run-in phase, 3/25
    /// rounds)". Otherwise, any point strictly above the UCL or below the LCL on either chart gives
    /// OUT OF CONTROL. A point exactly on a limit counts as in control, and empty series give IN
    /// CONTROL.
    /// </summary>
    private static string StabilitaetText(SeriesKavitaetErgebnis ergebnis)
    {
        var regelkarte = ergebnis.Regelkarte;
        if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
        {
            return $"n/a (run-in phase, {regelkarte.VorhandeneRundenAnzahl}/{regelkarte.BenoetigteBaselineAnzahl} rounds)";
        }

        double[] hauptDaten = BuildHauptkartenDaten(regelkarte.ChartTyp, ergebnis.Messwerte);
        double[] streuungDaten = BuildStreuungskartenDaten(regelkarte.ChartTyp, ergebnis.Messwerte);
        // For example, with UCL 10.06 and LCL 9.94, a point of 10.07 is a violation and a point of
        // 10.06 is not.
        bool hauptdiagrammVerletzt = hauptDaten.Any(v => v > regelkarte.UpperControlLimit!.Value || v < regelkarte.LowerControlLimit!.Value);
        bool streuungsdiagrammVerletzt = streuungDaten.Any(v => v > regelkarte.StreuungUpperControlLimit!.Value || v < regelkarte.StreuungLowerControlLimit!.Value);
        return !hauptdiagrammVerletzt && !streuungsdiagrammVerletzt ? "IN CONTROL" : "OUT OF CONTROL - control limits violated";
    }

    /// <summary>
    /// For I-MR, returns the raw values in list order. For other chart types, returns one mean per
    /// round in the order GruppiereRunden yields them; for example, the round {10.01, 10.03, 10.02}
    /// gives 10.02.
    /// </summary>
    private static double[] BuildHauptkartenDaten(SeriesChartTyp chartTyp, IReadOnlyList<SeriesMeasurementPoint> messwerte)
        => chartTyp == SeriesChartTyp.EinzelwertImr
            ? messwerte.Select(m => m.Wert).ToArray()
            : SeriesRoundGrouper.GruppiereRunden(messwerte).Select(r => r.Werte.Average()).ToArray();

    /// <summary>
    /// For I-MR, returns the moving ranges between neighbouring values. For other chart types,
    /// returns each round's range, in the same round order as the main series.
    /// </summary>
    private static double[] BuildStreuungskartenDaten(SeriesChartTyp chartTyp, IReadOnlyList<SeriesMeasurementPoint> messwerte)
    {
        if (chartTyp == SeriesChartTyp.EinzelwertImr)
        {
            var werte = messwerte.Select(m => m.Wert).ToArray();
            // Math.Max keeps the length at zero for an empty list, and a single value also gives
            // an empty array.
            var mr = new double[Math.Max(0, werte.Length - 1)];
            // Element i-1 is the absolute step from value i-1 to value i; for example, 10.00,
            // 10.03, 10.01 give [0.03, 0.02].
            for (int i = 1; i < werte.Length; i++) mr[i - 1] = Math.Abs(werte[i] - werte[i - 1]);
            return mr;
        }
        // The range is the largest value minus the smallest in each round; for example, {10.01,
        // 10.03, 10.02} gives 0.02.
        return SeriesRoundGrouper.GruppiereRunden(messwerte).Select(r => r.Werte.Max() - r.Werte.Min()).ToArray();
    }
}
