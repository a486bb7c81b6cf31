/*
 * Builds a QuestPDF document that lists, for each part in the blind test plan, its blind code and
 * reference state, for the test lead only. Header data comes from the view model. Rows follow the
 * plan's BlindCodes keys, and each part's reference is looked up in vm.References. The method only
 * describes the document; the caller renders or saves the returned IDocument.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MsaTool.App.ViewModels;
using System.Linq;

namespace MsaTool.App.Reports;

/// <summary>
/// Reine Prüfleiter-Unterlage: ordnet jedem echten Teil seinen Blindcode zu. Wird bewusst
/// NICHT Bestandteil des offiziellen MSA3-Reports, sondern dient nur dazu, die Studie
/// vorzubereiten: die Teile nach dieser Zuordnung beschriften, bevor der Prüfer startet.
/// </summary>
public static class BlindCodeListDocument
{
    public static IDocument Build(AttributeMsaViewModel vm, BlindTestPlan plan)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // The header is repeated on every page, so the warning banner appears on every
                // page of a long list.
                page.Header().Column(col =>
                {
                    col.Item().Background(Colors.Red.Darken1).Padding(10)
                        .Text("NUR FUER DEN PRUEFLEITER - NICHT DEM PRUEFER ZEIGEN!")
                        .FontSize(14).Bold().FontColor(Colors.White);
                    col.Item().PaddingTop(8).Text("Blindcode-Zuordnungsliste - MSA3 Blindtest-Vorbereitung")
                        .FontSize(16).Bold();
                    // vm.Datum is the study date from the view model. The footer's timestamp is
                    // the time the PDF was generated.
                    col.Item().PaddingTop(2)
                        .Text($"Prüfmittel: {vm.Pruefmittel}  |  Prüfobjekt: {vm.Bauteil} - {vm.Merkmal}  |  Datum: {vm.Datum:dd.MM.yyyy}")
                        .FontSize(9).FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(6).LineHorizontal(1);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Item().Background(Colors.Orange.Lighten4).Padding(10).Column(c =>
                    {
                        c.Item().Text("Verwendung").FontSize(11).Bold();
                        c.Item().PaddingTop(4).Text(
                            "Jedes Teil in dieser Liste vor dem Blindtest mit dem angegebenen Blindcode beschriften (z.B. kleiner Aufkleber). " +
                            "Der Prüfer sieht während des digitalen Testlaufs im Programm ausschließlich diesen Code - weder die echte Teile-Nummer " +
                            "noch den Referenzwert. Diese Liste danach sicher verwahren bzw. vernichten, nicht offen liegen lassen.").FontSize(9);
                    });

                    col.Item().PaddingTop(16).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // The relative widths add up to 4.0, so the first two columns each get
                            // 30% of the width and the reference column gets 40%.
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.6f);
                        });

                        // These static local helpers keep the styling of every cell in one place.
                        // Header cells are grey and bold; code cells are blue with larger type so
                        // the code is easy to copy onto a label.
                        static void Header(IContainer container, string text) =>
                            container.Background(Colors.Grey.Lighten3).Border(0.75f).Padding(6).Text(text).Bold();

                        static void Cell(IContainer container, string text) =>
                            container.Border(0.75f).Padding(6).Text(text);

                        static void CodeCell(IContainer container, string text) =>
                            container.Background(Colors.Blue.Lighten5).Border(0.75f).Padding(6).Text(text).Bold().FontSize(13);

                        // Table cells fill row by row across the three columns. The header, and
                        // each loop pass below, must therefore add exactly three cells in this
                        // order.
                        Header(table.Cell(), "Teil-Nr. (real)");
                        Header(table.Cell(), "Blindcode");
                        Header(table.Cell(), "Referenz (wahrer Zustand)");

                        // ToDictionary throws an ArgumentException if two references have the same
                        // Teil.
                        var refMap = vm.References.ToDictionary(r => r.Teil, r => r.Value);

                        // Only parts that have a blind code get a row. References for parts not in
                        // the plan are ignored.
                        foreach (var teil in plan.BlindCodes.Keys.OrderBy(t => t))
                        {
                            // A reference of true becomes "i.O." and false becomes "n.i.O.". A
                            // part with no reference entry, or with a null value, shows "noch
                            // nicht erfasst".
                            var refLabel = refMap.TryGetValue(teil, out var val) && val.HasValue
                                ? (val.Value ? "i.O." : "n.i.O.")
                                : "noch nicht erfasst";
                            Cell(table.Cell(), $"{teil}");
                            // The key comes from the plan's own key set, so this indexer lookup
                            // always finds an entry.
                            CodeCell(table.Cell(), plan.BlindCodes[teil]);
                            Cell(table.Cell(), refLabel);
                        }
                    });

                    col.Item().PaddingTop(20).Background(Colors.Red.Lighten5)
                        .Border(0.75f).BorderColor(Colors.Red.Darken1).Padding(10)
                        .Text("Wiederholung: Diese Liste ist ein internes Arbeitsdokument für den Prüfleiter zur Studienvorbereitung " +
                              "und ist kein Bestandteil des offiziellen MSA3-Reports.")
                        .FontSize(9).Italic();
                });

                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text($"Erstellt: {System.DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(8);
                    row.RelativeItem().AlignCenter().Text("NUR FUER DEN PRUEFLEITER").FontSize(8).Bold().FontColor(Colors.Red.Darken1);
                    // QuestPDF fills in the current page number and the page count while laying
                    // out the document, giving for example "Seite 1 von 2".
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
