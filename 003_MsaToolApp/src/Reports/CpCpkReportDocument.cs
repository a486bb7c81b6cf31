/*
 * Builds a landscape A4 QuestPDF report for a process capability study from the view model's
 * entries and a computed CapabilityResult. Build reads the measured values and the stability data
 * once, then fills a repeating header, a content column and a footer. Page one shows the study
 * data, MSA status banners, the result table, a verdict chosen by a precedence chain, a normality
 * hint from BuildNormalityHintText, the charts and the numbered value table. After a page break,
 * the same verdict string and colour are reused above an optional conditional-release block and a
 * sign-off block, so both pages show the same assessment.
 */
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.App.ViewModels;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.Statistics;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.Reports;

/// <summary>
/// Holds no state: every report is produced by Build from the arguments passed in, and the hint
/// text is derived from the result alone.
/// </summary>
public static class CpCpkReportDocument
{
    /// <summary>
    /// Returns the QuestPDF document description for the caller to render. reportNumber is printed
    /// zero-padded to six digits, so 42 appears as CpCpk-000042. branding is passed unchanged to
    /// ReportBrandingHeader.
    /// </summary>
    public static IDocument Build(CpCpkViewModel vm, CapabilityResult result, int reportNumber, CompanyBranding branding)
    {
        // Keeps the values in the order of vm.Measurements; that order drives the control chart
        // and the numbered value table, where index i is printed as number i + 1.
        var measurements = vm.Measurements.Select(m => m.Value.Value).ToArray();
        // Supplies the center line, control limits, IsStable flag and violations for the control
        // chart section and for the stability notice on page two.
        var controlChart = result.Stability;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape orientation leaves room for three data columns side by side and for
                // the wide chart rows.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // The header is drawn on every page: branding and report number in one row, then
                // the title and a rule beneath it.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        ReportBrandingHeader.AddTo(row, branding);

                        row.RelativeItem().AlignRight().Text($"Q-Report: CpCpk-{reportNumber:D6}")
                            .FontSize(9).FontColor(Colors.Grey.Darken2);
                    });

                    // The title follows the calculation method recorded in the result, so the
                    // heading names the method that actually produced the figures.
                    col.Item().PaddingTop(18).Text(MsaTool.App.Common.CapabilityLabels.MethodLabel(result.Method) + " - Report")
                        .FontSize(18).Bold();

                    col.Item().PaddingTop(2).LineHorizontal(1);
                });

                page.Content().PaddingTop(10).PaddingBottom(8).Column(col =>
                {
                    // Three equal relative columns hold process data, tolerance data and study
                    // data.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Prozessdaten").Bold();
                            c.Item().Text($"Bauteil: {vm.Bauteil}");
                            c.Item().Text($"Merkmal: {vm.Merkmal}");
                            c.Item().Text($"Teilenummer: {vm.Teilenummer}");
                            // A blank or whitespace-only drawing revision is printed as "-" rather
                            // than an empty field.
                            c.Item().Text($"Zeichnung: {(string.IsNullOrWhiteSpace(vm.Zeichnungsrevision) ? "-" : vm.Zeichnungsrevision)}");
                            c.Item().Text($"Maschine: {vm.Maschine}");
                        });

                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Toleranz").Bold();
                            // OSG is the upper limit (Usl) and USG the lower limit (Lsl); the
                            // limits are nullable, and a missing value prints as empty text.
                            c.Item().Text($"OSG: {vm.Usl:0.000} mm");
                            c.Item().Text($"USG: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Nennmaß: {vm.Nominal:0.000} mm");
                            // The tolerance width is computed here rather than read from the
                            // model. For example, 10.050 - 9.950 gives 0.100 mm. If either limit
                            // is null, the lifted subtraction is null and prints as empty.
                            c.Item().Text($"Toleranz: {vm.Usl - vm.Lsl:0.000} mm");
                            c.Item().Text($"Auflösung: {vm.Aufloesung:0.0000}");
                        });

                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Untersuchung").Bold();
                            c.Item().Text($"Datum: {vm.Datum:dd.MM.yyyy}");
                            c.Item().Text($"Prüfer: {vm.Pruefer}");
                            c.Item().Text($"Abteilung: {vm.Abteilung}");
                            c.Item().Text($"Prüfmittel: {vm.Pruefmittel} ({vm.PruefmittelNummer})");
                            c.Item().Text($"Kalibrierschein: {vm.Kalibrierzertifikat}");
                            // With no calibration expiry date, the line reads "Gültig bis: -".
                            c.Item().Text(vm.KalibrierGueltigBis.HasValue
                                ? $"Gültig bis: {vm.KalibrierGueltigBis:dd.MM.yyyy}"
                                : "Gültig bis: -");
                            // The count comes from result.SampleSize, not from the number of
                            // entries in vm.Measurements.
                            c.Item().Text($"Messwerte: {result.SampleSize}");
                        });
                    });

                    // The three MSA banners are each tested separately, so every one whose
                    // condition holds is printed, in this order.
                    if (vm.ShowMsaPendingWarning)
                    {
                        col.Item().PaddingTop(8)
                            .Background(Colors.Orange.Lighten4)
                            .Border(0.75f).BorderColor(Colors.Orange.Darken2)
                            .Padding(6)
                            .Text(
                                "Hinweis: Laut Prozess-Assistent wurde die Messsystemanalyse (MSA) für dieses Merkmal noch nicht durchgeführt/freigegeben - " +
                                "dieser Report ist daher nur vorläufig (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).")
                            .FontSize(9).Bold();
                    }
                    if (vm.ShowMsaDoneConfirmation)
                    {
                        col.Item().PaddingTop(8)
                            .Background(Colors.Green.Lighten4)
                            .Border(0.75f).BorderColor(Colors.Green.Darken2)
                            .Padding(6)
                            .Text("MSA laut Prozess-Assistent bereits durchgeführt und freigegeben.")
                            .FontSize(9).Bold();
                    }
                    // The grey banner depends only on MsaDoneAtEntry having no value, not on the
                    // two Show flags above.
                    if (!vm.MsaDoneAtEntry.HasValue)
                    {
                        col.Item().PaddingTop(8)
                            .Background(Colors.Grey.Lighten3)
                            .Border(0.75f).BorderColor(Colors.Grey.Darken1)
                            .Padding(6)
                            .Text("MSA-Status nicht angegeben - dieser Report ist daher vorläufig.")
                            .FontSize(9).Bold();
                    }

                    col.Item().PaddingTop(10).Text("Ergebnis").FontSize(14).Bold();

                    // A four-column table of label, value, label, value with widths 2:1:2:1, so
                    // the labels get twice the room of the numbers.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1);
                        });

                        // Cells fill the table left to right and wrap every four cells, so each
                        // group of four Cell calls below forms one row, and the call order decides
                        // where each value appears.
                        static void Cell(string text, ref TableDescriptor table)
                        {
                            table.Cell().Border(0.75f).Padding(3)
                                .Text(text);
                        }

                        // When no short-term estimate is available, the short-term standard
                        // deviation, Cp, Cpk and expected short-term PPM print as "n/v", while
                        // mean, Pp, Ppk and the long-term figures are always printed.
                        var shortTermStdDevText = result.IsShortTermAvailable ? $"{result.StdDevShortTerm:0.00000}" : "n/v";
                        var cpText = result.IsShortTermAvailable ? $"{result.Cp:0.000}" : "n/v";
                        var cpkText = result.IsShortTermAvailable ? $"{result.Cpk:0.000}" : "n/v";

                        Cell("Mittelwert", ref table);
                        Cell($"{result.Mean:0.0000}", ref table);
                        // The index labels come from the result rather than fixed text, so the
                        // table uses the same names as the verdict and the normality hint.
                        Cell(result.ShortTermIndexLabel, ref table);
                        Cell(cpText, ref table);

                        Cell("Standardabweichung", ref table);
                        Cell(shortTermStdDevText, ref table);
                        Cell(result.ShortTermIndexKLabel, ref table);
                        Cell(cpkText, ref table);

                        Cell("Stichprobengröße", ref table);
                        Cell($"{result.SampleSize}", ref table);
                        Cell("Pp", ref table);
                        Cell($"{result.Pp:0.000}", ref table);

                        Cell("Anderson-Darling (AD)", ref table);
                        Cell($"{result.Normality.AdValue:0.000}", ref table);
                        Cell("Ppk", ref table);
                        Cell($"{result.Ppk:0.000}", ref table);

                        Cell("p-Wert / Normalverteilung", ref table);
                        // Combines the p-value text with the normality status text from
                        // CapabilityLabels into one cell.
                        Cell($"{MsaTool.App.Common.CapabilityLabels.NormalityPValueText(result.Normality)} ({MsaTool.App.Common.CapabilityLabels.NormalityStatusText(result.Normality.Status)})", ref table);
                        Cell($"{result.ShortTermIndexKLabel}-Anforderung", ref table);
                        Cell($"{result.RequiredIndex:0.00}", ref table);

                        var ppmWithinText = result.IsShortTermAvailable ? $"{result.PpmExpectedWithin:0.0}" : "n/v";

                        Cell("PPM erwartet (Kurzzeit)", ref table);
                        Cell(ppmWithinText, ref table);
                        Cell("PPM erwartet (Langzeit)", ref table);
                        Cell($"{result.PpmExpectedOverall:0.0}", ref table);

                        Cell("PPM beobachtet", ref table);
                        Cell($"{result.PpmObserved:0.0}", ref table);
                        // Two empty cells complete this row to four, so the Methode row that
                        // follows starts in the first column instead of shifting by two cells.
                        Cell("", ref table);
                        Cell("", ref table);

                        var methodLabel = MsaTool.App.Common.CapabilityLabels.MethodLabel(result.Method);
                        // The group size is shown only for the ProcessCapability method. A size of 1 means
                        // individual values with a moving range, and any other size is shown as
                        // Sbar/c4.
                        var subgroupText = result.Method == CapabilityMethod.ProcessCapability
                            ? (vm.SampleGroupSize == 1 ? "Einzelteile (Moving Range)" : $"{vm.SampleGroupSize} (Sbar/c4)")
                            : "-";

                        Cell("Methode", ref table);
                        Cell(methodLabel, ref table);
                        Cell("Messgruppengröße", ref table);
                        Cell(subgroupText, ref table);
                    });

                    // This note prints only when observed PPM is exactly zero.
                    if (result.PpmObserved == 0)
                    {
                        col.Item().PaddingTop(4)
                            .Text("Hinweis: 0 PPM beobachtet bezieht sich nur auf diese Stichprobe - das ist keine Null-Garantie für die Grundgesamtheit (siehe PPM erwartet für eine modellbasierte Schätzung).")
                            .FontSize(8).Italic().FontColor(Colors.Grey.Darken1);
                    }

                    // A NaN relevant index means no index value exists; this case comes first in
                    // the verdict chain and outranks every other check.
                    var hasIndex = !double.IsNaN(result.RelevantIndex);
                    string verdict;

                    // Precedence runs: no index, zero variance, not stable, normality not
                    // confirmed, then capable or not capable. Only the first matching case
                    // supplies the text, so a sample that is both unstable and non-normal reads
                    // NICHT STABIL.
                    if (!hasIndex)
                    {
                        verdict = "NICHT BEWERTBAR - Cp/Cpk nicht verfügbar, da die Messwerte nicht in chronologischer Reihenfolge vorliegen";
                    }
                    else if (result.HasZeroVarianceWarning)
                    {
                        verdict = $"ERGEBNIS NICHT PLAUSIBEL (STREUUNG = 0) - Messdaten prüfen ({result.ShortTermIndexKLabel}={result.RelevantIndex:0.000}, Anforderung {result.RequiredIndex:0.00})";
                    }
                    else if (!result.IsStable)
                    {
                        verdict = $"NICHT STABIL - FAEHIGKEIT NICHT BELASTBAR ({result.ShortTermIndexKLabel}={result.RelevantIndex:0.000}, Anforderung {result.RequiredIndex:0.00})";
                    }
                    else if (!result.IsNormalityConfirmed)
                    {
                        verdict = $"EINGESCHRAENKT BEWERTBAR - Normalverteilung nicht bestätigt ({result.ShortTermIndexKLabel}={result.RelevantIndex:0.000}, Anforderung {result.RequiredIndex:0.00})";
                    }
                    else
                    {
                        // Capability is judged only when all the earlier checks pass, and this
                        // text then omits the index value, showing just the requirement.
                        verdict = result.IsCapable
                            ? $"FAEHIG (Anforderung {result.RequiredIndex:0.00} erreicht)"
                            : $"NICHT FAEHIG (Anforderung {result.RequiredIndex:0.00} nicht erreicht)";
                    }
                    // The prefix is added on top of whichever verdict was chosen, for example
                    // "BEDINGT FREIGEGEBEN - NICHT FAEHIG (...)". It requires both the result to
                    // allow conditional release and the user to have chosen it.
                    if (result.AllowsConditionalRelease && vm.IsConditionalRelease)
                    {
                        verdict = "BEDINGT FREIGEGEBEN - " + verdict;
                    }

                    // The colour follows the same order as the text: grey for no index, orange for
                    // zero variance, instability or unconfirmed normality, green when capable.
                    // Otherwise it is orange if vm.IsConditionalRelease is set and red if not.
                    var verdictBackground = !hasIndex
                        ? Colors.Grey.Lighten3
                        : result.HasZeroVarianceWarning || !result.IsStable || !result.IsNormalityConfirmed
                            ? Colors.Orange.Lighten4
                            : result.IsCapable
                                ? Colors.Green.Lighten4
                                : vm.IsConditionalRelease
                                    ? Colors.Orange.Lighten4
                                    : Colors.Red.Lighten4;

                    col.Item().PaddingTop(12).Background(verdictBackground).Padding(12)
                        .Text("BEWERTUNG: " + verdict)
                        .FontSize(14).Bold();

                    // The hint box is grey when normality cannot be computed, light green when the
                    // data pass as normal, and orange when normality is rejected.
                    var normalityHint = BuildNormalityHintText(result);
                    var normalityHintBackground = !result.Normality.IsComputable
                        ? Colors.Grey.Lighten3
                        : result.Normality.IsNormal ? Colors.Green.Lighten5 : Colors.Orange.Lighten4;
                    var normalityHintBorder = !result.Normality.IsComputable
                        ? Colors.Grey.Darken1
                        : result.Normality.IsNormal ? Colors.Green.Darken1 : Colors.Orange.Darken2;

                    col.Item().PaddingTop(10)
                        .Background(normalityHintBackground)
                        .Border(0.75f).BorderColor(normalityHintBorder)
                        .Padding(10)
                        .Text(normalityHint).FontSize(9).Bold();

                    // EnsureSpace(415) moves the whole chart block to a new page when less than
                    // that height remains, so the heading, histogram and value table start
                    // together.
                    col.Item().PaddingTop(24).EnsureSpace(415).Column(chartsCol =>
                    {
                        chartsCol.Item().Text("Histogramm mit Normalverteilung").FontSize(14).Bold();

                        // The SVG is drawn on a 900x300 canvas and scaled by FitArea into the
                        // 620x205 box. Lsl, Usl and Nominal are read with .Value, so all three
                        // must be set or the call throws. The curve uses the mean and the overall
                        // standard deviation.
                        chartsCol.Item().PaddingTop(4).AlignCenter().Width(620).Height(205).Svg(
                            CapabilityCharts.BuildHistogramSvg(
                                measurements,
                                vm.Lsl!.Value,
                                vm.Usl!.Value,
                                vm.Nominal!.Value,
                                result.Mean,
                                result.StdDevOverall,
                                900,
                                300))
                            .FitArea();

                        chartsCol.Item().PaddingTop(14).Text("Messwerte").FontSize(11).Bold();
                        // The value table has twelve columns: six pairs of a narrow 22-point
                        // number column and a relative value column. Values therefore flow six per
                        // row; for example, 50 values fill 8 full rows plus a ninth row with 2.
                        chartsCol.Item().PaddingTop(2).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                for (int i = 0; i < 6; i++)
                                {
                                    columns.ConstantColumn(22);
                                    columns.RelativeColumn();
                                }
                            });

                            // Twelve header cells, a "Nr." and a "Wert" for each of the six pairs,
                            // fill exactly the first row.
                            for (int i = 0; i < 6; i++)
                            {
                                table.Cell().BorderBottom(0.75f).PaddingVertical(2)
                                    .Text("Nr.").FontSize(7).Bold().FontColor(Colors.Grey.Darken2);
                                table.Cell().BorderBottom(0.75f).PaddingVertical(2)
                                    .Text("Wert").FontSize(7).Bold().FontColor(Colors.Grey.Darken2);
                            }

                            // Each value adds two cells, its number and its value, so a pair never
                            // splits across rows.
                            for (var i = 0; i < measurements.Length; i++)
                            {
                                table.Cell().PaddingVertical(2).Text($"{i + 1}.").FontSize(8).FontColor(Colors.Grey.Darken2);
                                table.Cell().PaddingVertical(2).Text($"{measurements[i]:0.0000}").FontSize(8);
                            }
                        });
                    });

                    // The Q-Q plot and its summary share a row at a 2:1 ratio with a 16-point
                    // spacer; EnsureSpace(220) keeps them together on one page.
                    col.Item().PaddingTop(24).EnsureSpace(220).Row(row =>
                    {
                        row.RelativeItem(2).Column(c =>
                        {
                            c.Item().Text("Anderson-Darling Normalverteilungstest (Q-Q-Plot)").FontSize(14).Bold();
                            // The probability plot is built from the same mean and overall
                            // standard deviation as the histogram, on a 900x460 canvas scaled into
                            // the 372x190 box.
                            c.Item().PaddingTop(4).Width(372).Height(190).Svg(
                                CapabilityCharts.BuildProbabilityPlotSvg(measurements, result.Mean, result.StdDevOverall, 900, 460))
                                .FitArea();
                        });

                        row.ConstantItem(16);

                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Verteilung").Bold();
                            // When normality cannot be computed, AD prints as "-" here, although
                            // the result table always prints AdValue.
                            c.Item().Text(result.Normality.IsComputable
                                ? $"Anderson-Darling (AD): {result.Normality.AdValue:0.000}"
                                : "Anderson-Darling (AD): -");
                            c.Item().Text("p-Wert: " + CapabilityLabels.NormalityPValueText(result.Normality));
                            // This status box uses red for non-normal data, while the hint box
                            // above uses orange for the same case.
                            c.Item().PaddingTop(6)
                                .Background(!result.Normality.IsComputable
                                    ? Colors.Grey.Lighten3
                                    : result.Normality.IsNormal ? Colors.Green.Lighten4 : Colors.Red.Lighten4)
                                .Padding(8)
                                .Text(CapabilityLabels.NormalityStatusText(result.Normality.Status)).Bold();
                        });
                    });

                    col.Item().PaddingTop(24).EnsureSpace(180).Row(row =>
                    {
                        row.RelativeItem(2).Column(c =>
                        {
                            c.Item().Text("Regelkarte: Verlauf der Messwerte").FontSize(14).Bold();
                            // The control chart draws the values in entry order against the center
                            // line and limits from result.Stability, on a 1200x230 canvas scaled
                            // to a height of 130.
                            c.Item().PaddingTop(4).Height(130).Svg(
                                CapabilityCharts.BuildControlChartSvg(
                                    measurements,
                                    controlChart.CenterLine,
                                    controlChart.UpperControlLimit,
                                    controlChart.LowerControlLimit,
                                    1200,
                                    230))
                                .FitArea();
                        });

                        row.ConstantItem(16);

                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Stabilität").Bold();
                            // OEG and UEG are the upper and lower control limits, printed with
                            // four decimals.
                            c.Item().Text($"OEG: {controlChart.UpperControlLimit:0.0000}");
                            c.Item().Text($"UEG: {controlChart.LowerControlLimit:0.0000}");
                            c.Item().PaddingTop(6)
                                .Background(controlChart.IsStable ? Colors.Green.Lighten4 : Colors.Red.Lighten4)
                                .Padding(8)
                                .Text(CapabilityLabels.ControlChartStatusText(controlChart.IsStable)).Bold();

                            // At most the first three violations are listed; any further ones
                            // appear only in the chart.
                            foreach (var violation in controlChart.Violations.Take(3))
                            {
                                c.Item().PaddingTop(2).Text(CapabilityLabels.FormatViolation(violation)).FontSize(7);
                            }
                        });
                    });

                    // Everything after this break starts on a new page with the summary, the
                    // release notes and the sign-off block.
                    col.Item().PageBreak();
                    // On page two only the pending-MSA banner is repeated; the confirmation and
                    // the unspecified-status banners appear on page one only.
                    if (vm.ShowMsaPendingWarning)
                    {
                        col.Item().PaddingBottom(14)
                            .Background(Colors.Orange.Lighten4)
                            .Border(0.75f).BorderColor(Colors.Orange.Darken2)
                            .Padding(10)
                            .Text(
                                "Hinweis: Laut Prozess-Assistent wurde die Messsystemanalyse (MSA) für dieses Merkmal noch nicht durchgeführt/freigegeben - " +
                                "dieser Report ist daher nur vorläufig (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).")
                            .FontSize(9).Bold();
                    }
                    // Reuses the verdict string and background computed above, so both pages show
                    // the same assessment.
                    col.Item().Background(verdictBackground).Padding(12)
                        .Text("BEWERTUNG: " + verdict)
                        .FontSize(14).Bold();
                    // This notice is driven by controlChart.IsStable from result.Stability, while
                    // the verdict chain tests result.IsStable.
                    if (!controlChart.IsStable)
                    {
                        col.Item().PaddingTop(10).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10)
                            .Text("Hinweis: Verlauf der Messwerte nicht stabil (Sonderursachen erkennbar, siehe Regelkarte auf Seite 1) - " +
                                "die Cp/Cpk-Kennzahl bleibt oben sichtbar, gilt aber gemäß Bewertung nicht als belastbare Fähigkeitsaussage " +
                                "(AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).")
                            .FontSize(9).Bold();
                    }
                    // The deviation block appears only when the result allows conditional release.
                    // Its heading and colours depend on whether the user chose conditional
                    // release, and a blank deviation text is replaced by a prompt to enter a
                    // reference in the setup.
                    if (result.AllowsConditionalRelease)
                    {
                        var condBackground = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                        var condBorder = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;
                        col.Item().PaddingTop(16)
                            .Background(condBackground).Border(0.75f).BorderColor(condBorder).Padding(10)
                            .Column(freigabe =>
                            {
                                freigabe.Item().Text(vm.IsConditionalRelease ? "Begründung der Bedingten Freigabe" : "Abweichung / Maßnahme")
                                    .FontSize(10).Bold();
                                freigabe.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme)
                                    ? "Noch nicht erfasst - bitte Abweichungs-/Maßnahmenverweis (z.B. 8D-Nr.) im Setup ergänzen."
                                    : vm.AbweichungMassnahme);
                            });
                    }
                    // The top padding drops from 90 to 40 when the conditional-release block sits
                    // above the sign-off block.
                    col.Item().PaddingTop(result.AllowsConditionalRelease ? 40 : 90).AlignCenter().Width(680).Column(freigabe =>
                    {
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
                            row.RelativeItem().Column(c =>
                            {
                                // Both signature columns use a fixed inner height of 58, so their
                                // signature lines and captions sit at the same level.
                                c.Item().Height(58).Column(inner =>
                                {
                                    inner.Item().Text("Erstellt / Geprüft durch").Bold().FontSize(9);
                                    // The left column is pre-filled with the inspector and the
                                    // study date; the right column stays blank for a handwritten
                                    // name.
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
                        // The closing line repeats part, characteristic, part number and study
                        // date, so the signature page can be identified on its own.
                        freigabe.Item().PaddingTop(28).AlignCenter().Text(
                                $"Bauteil: {vm.Bauteil}  |  Merkmal: {vm.Merkmal}  |  Teilenummer: {vm.Teilenummer}  |  Untersuchung vom {vm.Datum:dd.MM.yyyy}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                page.Footer().Row(row =>
                {
                    // The timestamp is the local clock time when the footer is composed, not the
                    // study date.
                    row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    // CurrentPageNumber and TotalPages are QuestPDF page placeholders, filled in
                    // during rendering.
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
    /// Builds the normality hint text used by Build. Cases are checked in a fixed order: zero
    /// variance, normality not computable, normal, rejected. Stability changes only the wording of
    /// the second and last cases, so their text agrees with the verdict.
    /// </summary>
    public static string BuildNormalityHintText(CapabilityResult result)
    {
        // Joins the result's two index labels, so labels Cp and Cpk give "Cp/Cpk".
        var idx = result.ShortTermIndexLabel + "/" + result.ShortTermIndexKLabel;
        // Zero variance is checked before computability, so when all values are identical this
        // message is returned whatever the normality flags say.
        if (result.HasZeroVarianceWarning)
        {
            return "Hinweis: Normalverteilungstest wegen fehlender Streuung (alle Messwerte identisch) nicht ermittelbar - "
                + idx + "-Kennwerte konnten nicht auf Normalverteilung geprüft werden. Das Ergebnis ist rechnerisch nicht plausibel "
                + "(siehe Bewertung oben: ERGEBNIS NICHT PLAUSIBEL (STREUUNG = 0)); Messdaten, Eingabe bzw. Messmittelauflösung prüfen.";
        }

        if (!result.Normality.IsComputable)
        {
            // When the data are unstable, the text states that the NICHT STABIL verdict takes
            // precedence. This matches Build's chain, where stability is tested before normality.
            return result.IsStable
                ? "Hinweis: Normalverteilungstest nicht ermittelbar (zu wenige Messwerte) - " + idx + "-Kennwerte konnten nicht auf Normalverteilung geprüft werden, Bewertung daher EINGESCHRAENKT BEWERTBAR (siehe oben)."
                : "Hinweis: Normalverteilungstest nicht ermittelbar (zu wenige Messwerte) - " + idx + "-Kennwerte konnten nicht auf Normalverteilung geprüft werden. "
                    + "Die Bewertung oben zeigt bereits NICHT STABIL (hat Vorrang); die fehlende Prüfbarkeit der Normalverteilung ist ein zusätzlicher, unabhängiger Grund, warum die Kennzahl aktuell nicht als belastbare Fähigkeitsaussage gilt.";
        }

        // IsNormal is consulted only after IsComputable is known to be true.
        if (result.Normality.IsNormal)
        {
            return $"Normalverteilungsannahme nicht verworfen (AD={result.Normality.AdValue:0.000}, p={CapabilityLabels.NormalityPValueText(result.Normality)}) - {idx}-Kennwerte uneingeschränkt aussagekräftig.";
        }

        // Normality was computable and rejected. The stable case matches the EINGESCHRAENKT
        // BEWERTBAR verdict; the unstable case gives rejection as a second, independent reason.
        return result.IsStable
            ? $"Hinweis: Normalverteilungsannahme verworfen (AD={result.Normality.AdValue:0.000}, p={CapabilityLabels.NormalityPValueText(result.Normality)}) - {idx}-Kennwerte nur eingeschränkt aussagekräftig, Bewertung daher EINGESCHRAENKT BEWERTBAR (siehe oben, die Berechnung setzt Normalverteilung voraus)."
            : $"Hinweis: Normalverteilungsannahme verworfen (AD={result.Normality.AdValue:0.000}, p={CapabilityLabels.NormalityPValueText(result.Normality)}) - {idx}-Kennwerte nur eingeschränkt aussagekräftig. "
                + "Die Bewertung oben zeigt bereits NICHT STABIL (hat Vorrang); die verworfene Normalverteilungsannahme ist ein zusätzlicher, unabhängiger Grund, warum die Kennzahl aktuell nicht als belastbare Fähigkeitsaussage gilt.";
    }
}
