/*
 * Builds the lead appraiser's blind-code PDF as a QuestPDF document. It uses one A4 page template
 * whose content can flow onto further pages. The view model supplies the header metadata and the
 * reference results. The plan's BlindCodes dictionary supplies one table row per part. Each row
 * pairs a real part number with its blind code and its reference state, matched to the references
 * by part key.
 */
using System;
using System.Linq;
using MsaTool.App.En.ViewModels;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MsaTool.App.En.Reports;

public static class BlindCodeListDocument
{
    /// <summary>
    /// Only the document description is returned. The composition lambdas run when the caller
    /// generates output, so vm and plan are read at that point, not when Build is called.
    /// </summary>
    public static IDocument Build(AttributeMsaViewModel vm, BlindTestPlan plan)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10f));

                page.Header().Column(col =>
                {
                    // Existing look: red banner + bold 16pt title + meta line
                    col.Item().Background(Colors.Red.Darken1).Padding(10)
                       .Text("LEAD APPRAISER ONLY - DO NOT SHOW TO THE APPRAISER UNDER TEST!")
                       .Bold().FontSize(14f).FontColor(Colors.White);

                    col.Item().PaddingTop(8).Text("Blind Code Assignment List - MSA3 Blind Test Preparation").Bold().FontSize(16f);
                    col.Item().PaddingTop(2).Text($"Gage: {vm.Pruefmittel}  |  Part: {vm.Bauteil} - {vm.Merkmal}  |  Date: {vm.Datum:yyyy-MM-dd}")
                       .FontSize(9f).FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(6).LineHorizontal(1f);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Item().Background(Colors.Orange.Lighten4).Padding(10).Column(c =>
                    {
                        c.Item().Text("Usage").Bold().FontSize(11f);
                        c.Item().PaddingTop(4)
                         .Text("Before the blind test, label each part in this list with its assigned blind code (e.g. a small sticker). During the digital test run, the appraiser sees ONLY this code in the program - never the real part number or the reference value. Afterward, keep this list secure or destroy it - do not leave it lying around.")
                         .FontSize(9f);
                    });

                    col.Item().PaddingTop(16).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Widths are proportional, so 1.2 : 1.2 : 1.6 out of 4.0 gives the
                            // part number 30%, the blind code 30% and the reference 40% of the
                            // table width.
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.6f);
                        });

                        // Each helper adds exactly one cell, and QuestPDF fills the three columns
                        // left to right, wrapping into a new row. The order of calls therefore
                        // decides which column a value lands in. Because the helpers are static
                        // local functions, the table is passed in explicitly.
                        static void Header(string text, TableDescriptor table)
                        {
                            table.Cell().Background(Colors.Grey.Lighten3).Border(0.75f).Padding(6)
                                 .Text(text).Bold();
                        }

                        static void Cell(string text, TableDescriptor table)
                        {
                            table.Cell().Border(0.75f).Padding(6).Text(text);
                        }

                        static void CodeCell(string text, TableDescriptor table)
                        {
                            table.Cell().Background(Colors.Blue.Lighten5).Border(0.75f).Padding(6)
                                 .Text(text).Bold().FontSize(13f);
                        }

                        // These three headers must stay in the same order as the three cells added
                        // per row below.
                        Header("Part No. (real)", table);
                        Header("Blind Code", table);
                        Header("Reference (true state)", table);

                        // ToDictionary throws if two references share the same Teil, so the
                        // references must have unique part keys.
                        var referenceByTeil = vm.References.ToDictionary(r => r.Teil, r => r.Value);
                        // Rows come from the plan's keys, sorted ascending. A part with a
                        // reference but no blind code is left out of the list.
                        var partNumbers = plan.BlindCodes.Keys.OrderBy(t => t);

                        foreach (var teil in partNumbers)
                        {
                            // A part with no reference entry and one whose value is null both
                            // print "not yet recorded". Otherwise true prints "Pass" and false
                            // prints "Fail".
                            var referenceText = referenceByTeil.TryGetValue(teil, out var v)
                                ? (v is null ? "not yet recorded" : (v.Value ? "Pass" : "Fail"))
                                : "not yet recorded";

                            Cell($"{teil}", table);
                            // This lookup cannot miss, because teil was taken from the same
                            // dictionary's keys.
                            CodeCell(plan.BlindCodes[teil], table);
                            Cell(referenceText, table);
                        }
                    });

                    col.Item().PaddingTop(20).Background(Colors.Red.Lighten5).Border(0.75f)
                       .BorderColor(Colors.Red.Darken1).Padding(10)
                       .Text("Reminder: this list is an internal working document for the lead appraiser to prepare the study and is not part of the official MSA3 report.")
                       .Italic().FontSize(9f);
                });

                page.Footer().Row(row =>
                {
                    // The local time when the PDF is generated, not any study date.
                    row.RelativeItem().Text($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter()
                       .Text("LEAD APPRAISER ONLY").FontSize(8).Bold().FontColor(Colors.Red.Darken1);
                    // QuestPDF fills the page placeholders during layout, giving text such as
                    // "Page 1 of 2".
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
