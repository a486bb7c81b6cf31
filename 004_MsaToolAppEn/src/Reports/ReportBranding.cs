using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.Core.DataStorage;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.IO;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Einheitlicher Firmen-Kopf fuer alle Berichte: links Logo, daneben Firmenname +
/// Adresse. Verwendet die zentralen <see cref="CompanyBranding"/>-Daten.
/// </summary>
internal static class ReportBrandingHeader
{
    public static void AddTo(RowDescriptor row, CompanyBranding branding)
    {
        row.RelativeItem().Row(inner =>
        {
            if (branding.LogoBytes is not null)
            {
                inner.ConstantItem(60).MaxHeight(44).Image(branding.LogoBytes).FitArea();
            }
            // The gap is only needed beside a logo, so without one the text starts flush left.
            inner.RelativeItem().AlignMiddle().PaddingLeft(branding.LogoBytes is not null ? 10 : 0)
                .Column(c =>
                {
                    // Blank names fall back to a fixed title so the header is never empty.
                    c.Item().Text(string.IsNullOrWhiteSpace(branding.Firmenname) ? "QM-Toolbox" : branding.Firmenname)
                        .FontSize(12).Bold().FontColor(Colors.Grey.Darken3);
                    if (!string.IsNullOrWhiteSpace(branding.Adresse))
                    {
                        c.Item().Text(branding.Adresse).FontSize(8).FontColor(Colors.Grey.Darken1);
                    }
                });
        });
    }
}

/// <summary>
/// Fortlaufende Berichtsnummer. Im gemeinsamen Modus: globaler Zaehler ueber
/// <see cref="CentralReportCounter"/> (alle Nutzer). Sonst: lokaler
/// Zaehler.
/// </summary>
public static class ReportNumberProvider
{
    /// <summary>
    /// This sits under the user's own root, so each user keeps a separate local counter.
    /// </summary>
    private static readonly string CounterFilePath = Path.Combine(
        DataPaths.UserRoot(),
        "MsaTool.En",
        "report_counter.txt");

    /// <summary>Naechste Berichtsnummer (startet bei 100, Stride 50).</summary>
    public static int GetNext()
    {
        DataRoot root = EnDataRoot.Current();
        // In shared mode all users draw from the central counter, and the local file is left
        // alone.
        if (root.IsShared)
        {
            // The checked cast throws OverflowException if the shared counter passes int.MaxValue,
            // rather than wrapping to a negative report number.
            return checked((int)new CentralReportCounter(root).Next());
        }

        return GetNextLocal();
    }

    /// <summary>
    /// Lokaler Zaehler in der Benutzerdatei (Start 100, Schrittweite 50).
    /// </summary>
    public static LocalReportCounter Local => new(CounterFilePath, 100, 50);

    /// <summary>Letzte vergebene lokale Berichtsnummer (ohne neue zu reservieren).</summary>
    public static int GetLastLocal() => checked((int)Local.PeekLast());

    private static int GetNextLocal()
    {
        return checked((int)Local.Next());
    }
}
