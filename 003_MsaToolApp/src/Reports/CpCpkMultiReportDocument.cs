/*
 * Builds a multi-page landscape A4 PDF report with QuestPDF that compares process capability
 * across several cavities and adds a detail section for each cavity. Build reads the setup values
 * and the overall verdict from the view model and the capability result of each cavity. It works
 * out group-level flags once up front: assessable, implausible, unstable, non-normal and
 * conditional release. It then lays out a summary with a comparison chart and table, one
 * CavityBlock per cavity, an overall assessment page and a signature page. Labels and
 * assessability come from the first result only, so the order of results matters.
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

public static class CpCpkMultiReportDocument
{
    /// <summary>
    /// vm must have Lsl, Usl and Nominal set, because Nullable.Value throws
    /// InvalidOperationException when a value is missing. results may be empty: the method label
    /// then falls back to the fixed text, the group counts as not assessable and no cavity sections
    /// are emitted. reportNumber is zero-padded to six digits in the header, so 42 prints as
    /// CpCpkMulti-000042.
    /// </summary>
    public static IDocument Build(CpCpkMultiViewModel vm, IReadOnlyList<CavityResult> results, int reportNumber, CompanyBranding branding)
    {
        // These are unwrapped once and passed to CavityBlock as histogram limits. The summary
        // block below formats the nullable vm properties directly.
        var lsl = vm.Lsl!.Value;
        var usl = vm.Usl!.Value;
        var nominal = vm.Nominal!.Value;
        // The first cavity stands in for the whole group. Its method sets the report title and the
        // short-term column labels, which fall back to Cp/Cpk. Its RelevantIndex sets
        // istBewertbar, so the group counts as assessable when the first cavity's index is
        // computable, whatever the later cavities hold.
        var firstCapability = results.Count > 0 ? results[0].Capability : null;
        var methodLabel = firstCapability is not null ? CapabilityLabels.MethodLabel(firstCapability.Method) : "Prozessfähigkeit (Cp/Cpk)";
        var shortTermLabel = firstCapability?.ShortTermIndexLabel ?? "Cp";
        var shortTermKLabel = firstCapability?.ShortTermIndexKLabel ?? "Cpk";

        // Without a computable relevant index (NaN) the group cannot be assessed. Cavities with
        // zero variance are listed separately as implausible results.
        var istBewertbar = firstCapability is not null && !double.IsNaN(firstCapability.RelevantIndex);
        // Zero-variance cavities are collected by name for the orange note on the overall
        // assessment page. anyImplausible also turns the verdict banner orange and suppresses the
        // conditional release box.
        var anyImplausible = results.Any(r => r.Capability.HasZeroVarianceWarning);
        var implausibleCavityNames = results.Where(r => r.Capability.HasZeroVarianceWarning).Select(r => r.Name).ToList();

        // Stability and confirmed normality are read from each cavity's capability result. The
        // name lists feed the notes on the assessment page, and the any-flags feed the banner
        // colour and allowsConditionalRelease. For example, three cavities where only the second
        // is unstable give anyUnstable true and an unstableCavityNames list holding that one name.
        var anyUnstable = results.Any(r => !r.Capability.IsStable);
        var unstableCavityNames = results.Where(r => !r.Capability.IsStable).Select(r => r.Name).ToList();
        // IsNormalityConfirmed is a different property from the Normality.IsComputable and
        // IsNormal pair read by the summary-page notes further down, so the two sets of normality
        // notes are driven by different properties.
        var anyNonNormal = results.Any(r => !r.Capability.IsNormalityConfirmed);
        var nonNormalCavityNames = results.Where(r => !r.Capability.IsNormalityConfirmed).Select(r => r.Name).ToList();

        // Conditional Release applies when the relevant index is computable and no cavity is
        // implausible - but at least one cavity is unstable, not normally distributed or not capable.
        var allowsConditionalRelease = istBewertbar && !anyImplausible && (anyUnstable || anyNonNormal || results.Any(r => !r.Capability.IsCapable));

        // A single page template holds all content. The explicit PageBreak items inside the
        // content column separate the summary and detail pages, the overall assessment page and
        // the release page.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                // The 10-point default applies to every text that does not set its own size.
                page.DefaultTextStyle(x => x.FontSize(10));

                // Header
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // The branding helper adds its own items to the row, and the report number
                        // takes one relative share on the right.
                        ReportBrandingHeader.AddTo(row, branding);
                        row.RelativeItem(1).AlignRight().Text($"Q-Report: CpCpkMulti-{reportNumber:D6}").FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    col.Item().PaddingTop(18).Text($"{methodLabel} - Mehrfachwerkzeug-Report").FontSize(18).Bold();
                    col.Item().PaddingTop(2).LineHorizontal(1);
                });

                // Content
                page.Content().PaddingTop(4).PaddingBottom(8).Column(col =>
                {
                    // ========== Seite 1: Zusammenfassung ==========
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Prozessdaten").Bold();
                            c.Item().Text($"Bauteil: {vm.Bauteil}");
                            c.Item().Text($"Merkmal: {vm.Merkmal}");
                            c.Item().Text($"Teilenummer: {vm.Teilenummer}");
                            // A blank or whitespace-only revision or tool number prints as "-"
                            // instead of an empty label.
                            c.Item().Text("Zeichnung: " + (string.IsNullOrWhiteSpace(vm.Zeichnungsrevision) ? "-" : vm.Zeichnungsrevision));
                            c.Item().Text("Werkzeug-/Formen-Nr.: " + (string.IsNullOrWhiteSpace(vm.WerkzeugNummer) ? "-" : vm.WerkzeugNummer));
                            c.Item().Text($"Maschine: {vm.Maschine}");
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Toleranz").Bold();
                            // OSG is printed from Usl and USG from Lsl. The tolerance width is the
                            // difference of the nullable values, so 10.200 and 9.800 give 0.400
                            // mm.
                            c.Item().Text($"OSG: {vm.Usl:0.000} mm");
                            c.Item().Text($"USG: {vm.Lsl:0.000} mm");
                            c.Item().Text($"Nennmaß: {vm.Nominal:0.000} mm");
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
                            // A missing calibration expiry prints "-"; a present one uses the same
                            // day.month.year format as the study date.
                            c.Item().Text(vm.KalibrierGueltigBis.HasValue ? $"Gültig bis: {vm.KalibrierGueltigBis:dd.MM.yyyy}" : "Gültig bis: -");
                            // The count is results.Count, so it matches the number of table rows
                            // and detail sections.
                            c.Item().Text($"Anzahl Kavitäten: {results.Count}");
                        });
                    });

                    col.Item().PaddingTop(6).Row(row =>
                    {
                        // Group size matters only for the ProcessCapability method: 1 means individual values
                        // with moving range, any other value n prints as "n (Sbar/c4)", e.g. "5
                        // (Sbar/c4)". Other methods show "-".
                        var groupSizeLabel = firstCapability is not null && firstCapability.Method == CapabilityMethod.ProcessCapability
                            ? vm.SampleGroupSize == 1 ? "Einzelteile (Moving Range)" : $"{vm.SampleGroupSize} (Sbar/c4)"
                            : "-";
                        // methodLabel repeats the label used in the page title; both labels share
                        // the row equally.
                        row.RelativeItem().Text($"Methode: {methodLabel}").FontSize(9);
                        row.RelativeItem().Text($"Messgruppengröße (Sigma Within): {groupSizeLabel}").FontSize(9);
                    });

                    // The three MSA boxes are checked independently, so more than one can appear.
                    // The grey box depends only on MsaDoneAtEntry being null.
                    if (vm.ShowMsaPendingWarning)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10).Text(
                            "Hinweis: Die Messsystemanalyse (MSA) für dieses Merkmal wurde noch nicht durchgeführt/freigegeben - dieser Report ist daher nur vorläufig (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).")
                            .FontSize(9).Bold();
                    }

                    if (vm.ShowMsaDoneConfirmation)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Green.Lighten4).Border(0.75f).BorderColor(Colors.Green.Darken2).Padding(10).Text(
                            "MSA bereits durchgeführt und freigegeben.").FontSize(9).Bold();
                    }

                    if (vm.MsaDoneAtEntry is null)
                    {
                        col.Item().PaddingTop(14).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10).Text(
                            "MSA-Status nicht angegeben - dieser Report ist daher vorläufig.").FontSize(9).Bold();
                    }

                    // The banner colour is picked in a fixed order: grey when the group is not
                    // assessable, orange when any cavity is implausible, unstable or not confirmed
                    // normal, green when vm.OverallIsCapable holds, orange for a conditional
                    // release, otherwise red. The text comes from vm.OverallStatusText. The same
                    // chain is repeated on the overall assessment page, so change both together.
                    col.Item().PaddingTop(20).Background(!istBewertbar ? Colors.Grey.Lighten3 : (anyImplausible || anyUnstable || anyNonNormal) ? Colors.Orange.Lighten4 : vm.OverallIsCapable ? Colors.Green.Lighten4 : vm.IsConditionalRelease ? Colors.Orange.Lighten4 : Colors.Red.Lighten4).Padding(12).Text("GESAMTBEWERTUNG: " + vm.OverallStatusText).FontSize(13).Bold();

                    // Aggregated normality note(s) below the overall assessment, in addition to the
                    // per-cavity detail blocks further below.
                    var notComputableCavities = results.Where(r => !r.Capability.Normality.IsComputable).ToList();
                    // A cavity is either not computable or computable-and-rejected, never both, so
                    // it appears in at most one of the two notes.
                    var notNormalCavities = results.Where(r => r.Capability.Normality.IsComputable && !r.Capability.Normality.IsNormal).ToList();
                    // The first cavity's labels, for example "Cp/Cpk", are used for every cavity
                    // named in the notes.
                    var capabilityStatisticsName = $"{shortTermLabel}/{shortTermKLabel}";
                    if (notComputableCavities.Count > 0)
                    {
                        var names = string.Join(", ", notComputableCavities.Select(r => r.Name));
                        col.Item().PaddingTop(10).Background(Colors.Grey.Lighten3).Border(0.75f).BorderColor(Colors.Grey.Darken1).Padding(10).Text(
                            $"Hinweis: Normalverteilungstest bei {names} nicht ermittelbar (zu wenige Messwerte oder keine Streuung) - {capabilityStatisticsName}-Kennwerte für diese Kavität(en) konnten nicht auf Normalverteilung geprüft werden.")
                            .FontSize(9).Bold();
                    }
                    if (notNormalCavities.Count > 0)
                    {
                        var names = string.Join(", ", notNormalCavities.Select(r => r.Name));
                        col.Item().PaddingTop(10).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10).Text(
                            $"Hinweis: Normalverteilungsannahme verworfen bei {names} - {capabilityStatisticsName}-Kennwerte für diese Kavität(en) nur eingeschränkt aussagekräftig (die Berechnung setzt Normalverteilung voraus).")
                            .FontSize(9).Bold();
                    }
                    // The green note appears only when both lists are empty, which is also the
                    // case when results is empty.
                    if (notComputableCavities.Count == 0 && notNormalCavities.Count == 0)
                    {
                        col.Item().PaddingTop(10).Background(Colors.Green.Lighten5).Border(0.75f).BorderColor(Colors.Green.Darken1).Padding(10).Text(
                            "Normalverteilungsannahme für alle Kavitäten im Test nicht verworfen. Für die Belastbarkeit der Fähigkeitsbewertung ist zusätzlich die Prozessstabilität zu berücksichtigen.")
                            .FontSize(9).Bold();
                    }

                    // ShowEntire keeps the heading, the requirement line and the chart (or its
                    // replacement text) together on one page.
                    col.Item().PaddingTop(20).ShowEntire().Column(vc =>
                    {
                        vc.Item().Text("Vergleichsübersicht Cpk je Kavität").FontSize(14).Bold();
                        vc.Item().PaddingTop(4).Text($"{shortTermKLabel}-Anforderung: {vm.RequiredIndex:0.00}").FontSize(10).Bold();
                        // The chart is drawn only when the first cavity's relevant index is
                        // computable. Otherwise a grey explanation takes its place.
                        if (istBewertbar)
                        {
                            // Each bar pairs a cavity's name with its Cpk and is compared against
                            // vm.RequiredIndex. The SVG is built at 900 by 220 units, and FitArea
                            // scales it into the 112-point-high slot.
                            vc.Item().PaddingTop(4).Height(112f).Svg(CapabilityCharts.BuildCpkComparisonBarChartSvg(results.Select(r => (r.Name, r.Capability.Cpk)).ToList(), vm.RequiredIndex, 900, 220)).FitArea();
                        }
                        else
                        {
                            vc.Item().PaddingTop(4).Background(Colors.Grey.Lighten3).Padding(10).Text(
                                $"Kein Diagramm möglich: {shortTermLabel}/{shortTermKLabel} sind für alle Kavitäten nicht verfügbar, da die Messwerte laut Setup nicht in chronologischer Reihenfolge vorliegen.")
                                .FontSize(9).Italic();
                        }
                    });

                    // EnsureSpace(120) moves the table heading to the next page when less than 120
                    // points remain.
                    col.Item().PaddingTop(12).EnsureSpace(120).Text("Vergleichstabelle").FontSize(12).Bold();

                    // Cells fill the table row by row, so each row must add exactly one cell per
                    // defined column. That means twelve header cells and twelve cells per cavity,
                    // in the same order as the column definitions.
                    col.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1.2f); // Nest
                            columns.RelativeColumn(0.6f); // n
                            columns.RelativeColumn(1);   // Mittelwert
                            columns.RelativeColumn(1);   // Cp (Short Term)
                            columns.RelativeColumn(1);   // Cpk (Short Term)
                            columns.RelativeColumn(1);   // Pp
                            columns.RelativeColumn(1);   // Ppk
                            columns.RelativeColumn(1);   // PPM erw. (kurz)
                            columns.RelativeColumn(1);   // PPM erw. (lang)
                            columns.RelativeColumn(1);   // PPM beobachtet
                            columns.RelativeColumn(1.1f); // Normalverteilung
                            columns.RelativeColumn(1.2f); // Bewertung
                        });

                        // This static local helper gives every header cell the same border, grey
                        // fill and bold 9-point text.
                        static void HeaderCell(string text, ref TableDescriptor table) => table.Cell()
                            .Border(0.75f).Background(Colors.Grey.Lighten3).Padding(5)
                            .Text(text).FontSize(9).Bold();

                        HeaderCell("Nest", ref table);
                        HeaderCell("n", ref table);
                        HeaderCell("Mittelwert", ref table);
                        // The short-term columns take the first cavity's labels.
                        HeaderCell(shortTermLabel, ref table);
                        HeaderCell(shortTermKLabel, ref table);
                        HeaderCell("Pp", ref table);
                        HeaderCell("Ppk", ref table);
                        HeaderCell("PPM erw. (kurz)", ref table);
                        HeaderCell("PPM erw. (lang)", ref table);
                        HeaderCell("PPM beob.", ref table);
                        HeaderCell("Normalvert.", ref table);
                        HeaderCell("Bewertung", ref table);

                        // One row is written per cavity, in results order. Cp, Cpk, expected PPM
                        // within and the rating come as preformatted texts from the result; the
                        // other numbers are formatted here.
                        foreach (var r in results)
                        {
                            table.Cell().Border(0.75f).Padding(5).Text(r.Name).FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text($"{r.Capability.SampleSize}").FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text($"{r.Capability.Mean:0.0000}").FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text(r.CpText).FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text(r.CpkText).FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text($"{r.Capability.Pp:0.000}").FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text($"{r.Capability.Ppk:0.000}").FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text(r.PpmWithinText).FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text($"{r.Capability.PpmExpectedOverall:0.0}").FontSize(9);
                            table.Cell().Border(0.75f).Padding(5).Text($"{r.Capability.PpmObserved:0.0}").FontSize(9);
                            // The normality cell is grey when the test is not computable, white
                            // when normal and orange when rejected.
                            table.Cell().Border(0.75f).Background(!r.Capability.Normality.IsComputable ? Colors.Grey.Lighten4 : r.Capability.Normality.IsNormal ? Colors.White : Colors.Orange.Lighten4).Padding(5).Text(r.NormalityShortText).FontSize(9);
                            // The rating cell mirrors the banner logic per cavity: grey for a NaN
                            // relevant index, orange when the cavity is unstable or normality is
                            // not confirmed, green when capable, red otherwise. So a capable but
                            // unstable cavity is shown orange.
                            table.Cell().Border(0.75f).Background(double.IsNaN(r.Capability.RelevantIndex) ? Colors.Grey.Lighten4 : !r.Capability.IsStable || !r.Capability.IsNormalityConfirmed ? Colors.Orange.Lighten4 : r.Capability.IsCapable ? Colors.Green.Lighten5 : Colors.Red.Lighten5).Padding(5).Text(r.BewertungText).FontSize(9).Bold();
                        }
                    });

                    // The pointer to the detail sections is printed only when there are sections
                    // to point to.
                    if (results.Count > 0)
                    {
                        col.Item().PaddingTop(10).Text("Einzelauswertung je Kavität (Normalverteilung, Histogramm, Q-Q-Plot, Regelkarte, Kennzahlen): siehe folgende Seite(n).")
                            .FontSize(8).Italic().FontColor(Colors.Grey.Darken2);
                    }

                    // This note is printed once when at least one cavity observed zero
                    // nonconforming parts.
                    if (results.Any(r => r.Capability.PpmObserved == 0))
                    {
                        col.Item().PaddingTop(4).Text("Hinweis: '0,0' bei PPM beobachtet bezieht sich nur auf die jeweilige Stichprobe - das ist keine Null-Garantie für die Grundgesamtheit (siehe PPM erwartet für eine modellbasierte Schätzung).")
                            .FontSize(8).Italic().FontColor(Colors.Grey.Darken1);
                    }

                    // ========== Einzelauswertung je Kavität ==========
                    if (results.Count > 0)
                    {
                        // The section heading and the first cavity share one column behind
                        // EnsureSpace(340), so the heading moves to a new page together with the
                        // first cavity block.
                        col.Item().PaddingTop(24).EnsureSpace(340).Column(section =>
                        {
                            section.Item().Text("Einzelauswertung je Kavität").FontSize(14).Bold();
                            // The histogram limits come from the unwrapped vm values and are the
                            // same for every cavity.
                            section.Item().PaddingTop(14).Element(cc => CavityBlock(cc, results[0], lsl, usl, nominal));
                        });

                        // Every further cavity is separated from the previous one by a line.
                        for (var i = 1; i < results.Count; i++)
                        {
                            // The loop starts at index 1 because the first cavity was already
                            // placed under the section heading.
                            col.Item().PaddingTop(20).LineHorizontal(1);
                            col.Item().PaddingTop(20).Element(cc => CavityBlock(cc, results[i], lsl, usl, nominal));
                        }
                    }

                    // ========== Seite: Gesamtbewertung ==========
                    col.Item().PageBreak();

                    // This uses the same colour chain as the summary banner, printed in 14-point
                    // text.
                    col.Item().Background(!istBewertbar ? Colors.Grey.Lighten3 : (anyImplausible || anyUnstable || anyNonNormal) ? Colors.Orange.Lighten4 : vm.OverallIsCapable ? Colors.Green.Lighten4 : vm.IsConditionalRelease ? Colors.Orange.Lighten4 : Colors.Red.Lighten4).Padding(12).Text("GESAMTBEWERTUNG: " + vm.OverallStatusText).FontSize(14).Bold();

                    // The notes follow a fixed order: implausible, then unstable, then non-normal.
                    // Each lists the matching cavity names separated by commas.
                    if (implausibleCavityNames.Count > 0)
                    {
                        var names = string.Join(", ", implausibleCavityNames);
                        col.Item().PaddingTop(10).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10).Text(
                            $"Hinweis: Ergebnis bei {names} rechnerisch nicht plausibel (Streuung = 0 - alle Messwerte identisch, häufigste Ursache ein fehlerhaft erfasster Messwertesatz) - Messdaten bitte prüfen.").FontSize(9).Bold();
                    }

                    if (unstableCavityNames.Count > 0)
                    {
                        var names = string.Join(", ", unstableCavityNames);
                        col.Item().PaddingTop(10).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10).Text(
                            $"Hinweis: Verlauf bei {names} nicht stabil (Sonderursachen erkennbar, siehe Regelkarte in der jeweiligen Kavitäten-Detailseite) - die Kennzahlen bleiben sichtbar, gelten gemäß Gesamtbewertung aber nicht als belastbare Fähigkeitsaussage (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).").FontSize(9).Bold();
                    }

                    if (nonNormalCavityNames.Count > 0)
                    {
                        var names = string.Join(", ", nonNormalCavityNames);
                        col.Item().PaddingTop(10).Background(Colors.Orange.Lighten4).Border(0.75f).BorderColor(Colors.Orange.Darken2).Padding(10).Text(
                            $"Hinweis: Normalverteilung bei {names} nicht bestätigt (siehe Verteilungs-Box in der jeweiligen Kavitäten-Detailseite) - die Kennzahlen bleiben sichtbar, gelten gemäß Gesamtbewertung aber nur eingeschränkt aussagekräftig.").FontSize(9).Bold();
                    }

                    // The heading and colours depend on vm.IsConditionalRelease: orange with a
                    // justification heading when it is set, red with a deviation/action heading
                    // when it is not.
                    if (allowsConditionalRelease)
                    {
                        var bgColor = vm.IsConditionalRelease ? Colors.Orange.Lighten5 : Colors.Red.Lighten5;
                        var borderColor = vm.IsConditionalRelease ? Colors.Orange.Darken2 : Colors.Red.Darken1;
                        col.Item().PaddingTop(16).Background(bgColor).Border(0.75f).BorderColor(borderColor).Padding(10).Column(cc =>
                        {
                            cc.Item().Text(vm.IsConditionalRelease ? "Begründung der Bedingten Freigabe" : "Abweichung / Maßnahme").FontSize(10).Bold();
                            // A blank AbweichungMassnahme prints a prompt to add a deviation
                            // reference in the setup.
                            cc.Item().PaddingTop(2).Text(string.IsNullOrWhiteSpace(vm.AbweichungMassnahme) ? "Noch nicht erfasst - bitte Abweichungs-/Maßnahmenverweis (z.B. 8D-Nr.) im Setup ergänzen." : vm.AbweichungMassnahme);
                        });
                    }

                    // ========== Seite: Dokumentfreigabe ==========
                    col.Item().PageBreak();

                    // The signature page is a centred block 680 points wide, starting 90 points
                    // below the top of the content area.
                    col.Item().PaddingTop(90).AlignCenter().Width(680f).Column(freigabe =>
                    {
                        freigabe.Item().AlignCenter().Text("Dokumentfreigabe").FontSize(16).Bold();
                        freigabe.Item().PaddingTop(6).LineHorizontal(1);
                        // The same 60-point spacer is used here and in the signature row below, so
                        // the column headings line up with the signature columns.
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
                                // Both signature columns use an upper box 58 points high, so their
                                // lines sit at the same height. The left column pre-fills the
                                // examiner and the study date, and the right column leaves a line
                                // for the name.
                                c.Item().Height(58).Column(inner =>
                                {
                                    inner.Item().Text("Erstellt / Geprüft durch").FontSize(9).Bold();
                                    inner.Item().PaddingTop(6).Text(vm.Pruefer).FontSize(11);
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
                                    inner.Item().PaddingTop(30).LineHorizontal(1);
                                    inner.Item().PaddingTop(3).Text("Name").FontSize(8).FontColor(Colors.Grey.Darken2);
                                });
                                c.Item().PaddingTop(6).LineHorizontal(1);
                                c.Item().PaddingTop(3).Text("Datum, Unterschrift / Stempel").FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });
                        // The closing line repeats the part, the study date and the cavity count,
                        // so the page can be identified on its own.
                        freigabe.Item().PaddingTop(28).AlignCenter().Text($"Bauteil: {vm.Bauteil}  |  Teilenummer: {vm.Teilenummer}  |  Untersuchung vom {vm.Datum:dd.MM.yyyy}  |  Anzahl Kavitäten: {results.Count}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });
                });

                // Footer
                page.Footer().Row(row =>
                {
                    // The creation time is read from the local clock at the moment the footer is
                    // composed.
                    row.RelativeItem().Text($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("QM-Toolbox - Version 1.4.0").FontSize(8);
                    // QuestPDF fills in the current page and total page placeholders, giving
                    // "Seite n von m".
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
    /// Renders one cavity's detail section in two parts. The first is a heading with a normality
    /// badge and a histogram. The second holds the Q-Q plot, the control chart with its limits and
    /// a row of twelve statistics. lsl, usl and nominal are the group limits and are used only for
    /// the histogram. Each part moves to a new page when too little space remains.
    /// </summary>
    private static void CavityBlock(IContainer container, CavityResult r, double lsl, double usl, double nominal)
    {
        // The stability result supplies the chart's centre and control lines, the OEG/UEG values
        // and the list of violations.
        var controlChart = r.Capability.Stability;
        container.Column(c =>
        {
            // Heading + histogram stay on ONE page together (prevents orphaned headings at a
            // page's bottom edge).
            c.Item().EnsureSpace(260).PaddingBottom(20).Column(head =>
            {
                head.Item().Text(r.Name).FontSize(16).Bold();

                // Normality badge right below the cavity's heading, above its histogram.
                var normalityBadgeColor = !r.Capability.Normality.IsComputable
                    ? Colors.Grey.Lighten3
                    : r.Capability.Normality.IsNormal ? Colors.Green.Lighten4 : Colors.Red.Lighten4;
                // The AD value and p-value appear only when the test was computable; otherwise the
                // badge gives the reason. The p-value text comes from CapabilityLabels with 0.05
                // passed as the second argument.
                var normalityBadgeText = r.Capability.Normality.IsComputable
                    ? $"Normalverteilung: {r.NormalityShortText}  (AD={r.Capability.Normality.AdValue:0.000}, p={CapabilityLabels.NormalityPValueText(r.Capability.Normality, 0.05)})"
                    : $"Normalverteilung: {r.NormalityShortText}  (zu wenige Messwerte oder keine Streuung)";
                head.Item().PaddingTop(4).Background(normalityBadgeColor).Padding(6).Text(normalityBadgeText).FontSize(10).Bold();

                head.Item().PaddingTop(10).Text("Histogramm mit Normalverteilung").FontSize(12).Bold();
                // The histogram gets the raw values, the group limits and this cavity's mean and
                // overall standard deviation for the fitted curve. It is built at 900 by 300 units
                // and scaled into 620 by 205 points.
                head.Item().PaddingTop(4).AlignCenter().Width(620f).Height(205f).Svg(CapabilityCharts.BuildHistogramSvg(r.Values, lsl, usl, nominal, r.Capability.Mean, r.Capability.StdDevOverall, 900, 300)).FitArea();
            });

            c.Item().EnsureSpace(340).Column(section =>
            {
                // A small grey repeat of the cavity name labels the second part when it starts on
                // a new page.
                section.Item().Text(r.Name).FontSize(9).Bold().FontColor(Colors.Grey.Darken1);

                // Probability plot (2/3 width) + distribution note (1/3 width), side by side.
                section.Item().PaddingTop(6).Row(row =>
                {
                    row.RelativeItem(2).Column(cc =>
                    {
                        cc.Item().Text("Anderson-Darling Normalverteilungstest (Q-Q-Plot)").FontSize(12).Bold();
                        // The Q-Q plot uses the same mean and overall standard deviation as the
                        // histogram's curve.
                        cc.Item().PaddingTop(4).Width(372f).Height(165f).Svg(CapabilityCharts.BuildProbabilityPlotSvg(r.Values, r.Capability.Mean, r.Capability.StdDevOverall, 900, 460)).FitArea();
                    });
                    row.ConstantItem(16);
                    row.RelativeItem(1).Column(cc =>
                    {
                        cc.Item().Text("Verteilung").Bold();
                        // The AD value prints only when computable. The p-value and status texts
                        // are produced by CapabilityLabels, which uses the same 0.05 argument as
                        // the badge.
                        cc.Item().Text(r.Capability.Normality.IsComputable ? $"Anderson-Darling (AD): {r.Capability.Normality.AdValue:0.000}" : "Anderson-Darling (AD): -");
                        cc.Item().Text("p-Wert: " + CapabilityLabels.NormalityPValueText(r.Capability.Normality, 0.05));
                        cc.Item().PaddingTop(6).Background(!r.Capability.Normality.IsComputable ? Colors.Grey.Lighten3 : r.Capability.Normality.IsNormal ? Colors.Green.Lighten4 : Colors.Red.Lighten4).Padding(8).Text(CapabilityLabels.NormalityStatusText(r.Capability.Normality.Status)).Bold();
                    });
                });

                // Control chart (2/3 width) + OEG/UEG column (1/3 width), side by side.
                section.Item().PaddingTop(8).Row(row =>
                {
                    row.RelativeItem(2).Column(cc =>
                    {
                        cc.Item().Text("Regelkarte: Verlauf der Messwerte").FontSize(12).Bold();
                        // The chart plots the raw values in their stored order against the
                        // stability result's centre line and control limits.
                        cc.Item().PaddingTop(4).Height(110f).Svg(CapabilityCharts.BuildControlChartSvg(r.Values, controlChart.CenterLine, controlChart.UpperControlLimit, controlChart.LowerControlLimit, 1200, 230)).FitArea();
                    });
                    row.ConstantItem(16);
                    row.RelativeItem(1).Column(cc =>
                    {
                        cc.Item().Text("Stabilität").Bold();
                        cc.Item().Text($"OEG: {controlChart.UpperControlLimit:0.0000}");
                        cc.Item().Text($"UEG: {controlChart.LowerControlLimit:0.0000}");
                        cc.Item().PaddingTop(6).Background(controlChart.IsStable ? Colors.Green.Lighten4 : Colors.Red.Lighten4).Padding(8).Text(CapabilityLabels.ControlChartStatusText(controlChart.IsStable)).Bold();
                        // At most the first three violations are listed, each formatted by
                        // CapabilityLabels.FormatViolation in 7-point text.
                        foreach (var v in controlChart.Violations.Take(3))
                        {
                            cc.Item().PaddingTop(2).Text(CapabilityLabels.FormatViolation(v)).FontSize(7);
                        }

                        if (!controlChart.IsStable)
                        {
                            cc.Item().PaddingTop(4).Text("Hinweis: Instabilität fließt nicht automatisch in die Cp/Cpk-Berechnung oder Freigabe ein - die Fähigkeitsaussage ist bei instabilem Prozess aber nur vorläufig gültig (AIAG-Reihenfolge: MSA -> Stabilität -> Fähigkeit).")
                                .FontSize(7).Italic()
                                .FontColor(Colors.Grey.Darken1);
                        }

                    });
                });

                // ShowEntire keeps the header row and the value row on one page. Cells fill row by
                // row across twelve equal columns: the twelve Cell calls make the header row and
                // the twelve Value calls make the value row, in matching order.
                section.Item().PaddingTop(8).ShowEntire().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        for (var i = 0; i < 12; i++)
                        {
                            columns.RelativeColumn(1);
                        }
                    });

                    // Cell draws a bold grey header with a bottom border. Value draws plain
                    // 9-point text without a border.
                    static void Cell(string text, ref TableDescriptor table) => table.Cell()
                        .BorderBottom(0.75f).PaddingVertical(2).Text(text).FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                    static void Value(string text, ref TableDescriptor table) => table.Cell()
                        .PaddingVertical(2).Text(text).FontSize(9);

                    Cell("Mittelw.", ref table); Cell("Max", ref table); Cell("Min", ref table); Cell("Range", ref table);
                    Cell("Sigma (with.)", ref table); Cell(r.Capability.ShortTermIndexLabel, ref table); Cell(r.Capability.ShortTermIndexKLabel, ref table);
                    Cell("Pp", ref table); Cell("Ppk", ref table); Cell("PPM erw. (kurz)", ref table); Cell("PPM erw. (lang)", ref table); Cell("PPM beob.", ref table);

                    // Max, Min and Range come from the cavity result, and Mean from its
                    // capability. Sigma within, Cp, Cpk and expected PPM within use the result's
                    // preformatted texts, the same ones the comparison table uses.
                    Value($"{r.Capability.Mean:0.0000}", ref table);
                    Value($"{r.Max:0.0000}", ref table);
                    Value($"{r.Min:0.0000}", ref table);
                    Value($"{r.Range:0.0000}", ref table);
                    Value(r.SigmaWithinText, ref table);
                    Value(r.CpText, ref table);
                    Value(r.CpkText, ref table);
                    Value($"{r.Capability.Pp:0.000}", ref table);
                    Value($"{r.Capability.Ppk:0.000}", ref table);
                    Value(r.PpmWithinText, ref table);
                    Value($"{r.Capability.PpmExpectedOverall:0.0}", ref table);
                    Value($"{r.Capability.PpmObserved:0.0}", ref table);
                });
            });
        });
    }
}
