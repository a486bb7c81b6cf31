/*
 * Checks the conflict backup store: where backups land, that repeated saves get distinct files,
 * and that loading returns the saved entry. It also checks which broken or newer files are
 * refused, and that the multi-cavity value text survives the app's import parser. Each test uses a
 * fresh product name, so stores do not share files.
 */
using MsaTool.App.ViewModels;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.Tests;

[Collection("Testmodus")]
public sealed class ConflictRecoveryStoreTests
{
    private static string NeuesProdukt() => "Test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public void Sicherung_wird_unter_dem_Teststamm_abgelegt_und_wieder_gelesen()
    {
        var store = ConflictRecoveryStore.ForProduct(NeuesProdukt());
        // In test mode the store lives below the test root.
        Assert.StartsWith(TestModeSetup.Root, store.Directory);
        var eintrag = new ConflictRecoveryEntry
        {
            Art = "Serie",
            Schluessel = "S/1",
            Grund = "Konflikt",
            ErwarteteRevision = 4,
            SampleGroupSize = 2,
            Werkzeugmodus = SeriesWerkzeugModus.Mehrfachwerkzeug.ToString(),
            Kavitaetenanzahl = 2,
            Kavitaeten = [[1.5, null], [2.5, 3.5]],
        };

        // Saving the same entry twice yields two paths, so a second backup never replaces the
        // first. The value text passed with the first save is written beside it with the
        // .messwerte.txt extension.
        var pfad = store.TrySave(eintrag, "1.5\n")!;
        var zweiter = store.TrySave(eintrag, null)!;

        Assert.NotEqual(pfad, zweiter);
        Assert.True(File.Exists(Path.ChangeExtension(pfad, ".messwerte.txt")));
        var geladen = ConflictRecoveryStore.Load(pfad);
        Assert.Equal((eintrag.Art, eintrag.Schluessel, eintrag.ErwarteteRevision), (geladen.Art, geladen.Schluessel, geladen.ErwarteteRevision));
        // The jagged cavity values, including the null gap, round-trip unchanged.
        Assert.Equal(eintrag.Kavitaeten, geladen.Kavitaeten);
        // The series page takes a backup only when it fits the loaded mask.
        var maske = new SeriesSetup
        {
            Teilenummer = " S/1 ", SampleGroupSize = 2, Kavitaetenanzahl = 2,
            Werkzeugmodus = SeriesWerkzeugModus.Mehrfachwerkzeug, ErstelltAm = DateTime.Today,
        };
        // Null means compatible. The part number with surrounding spaces still matches "S/1",
        // while a different subgroup size yields a refusal.
        Assert.Null(SeriesInputGuard.PruefeKompatibilitaet(geladen, maske));
        Assert.NotNull(SeriesInputGuard.PruefeKompatibilitaet(geladen, maske with { SampleGroupSize = 3 }));
    }

    [Fact]
    public void Beschaedigte_und_zu_neue_Sicherungen_werden_abgewiesen()
    {
        using var tmp = new TempDir();
        var leer = tmp.Sub("leer.json");
        var kaputt = tmp.Sub("kaputt.json");
        var neu = tmp.Sub("neu.json");
        // Three files are written: a blank one, a truncated one and one with a future format
        // version.
        File.WriteAllText(leer, " ");
        File.WriteAllText(kaputt, """{ "Art": "Serie", "Schluessel": """);
        File.WriteAllText(neu, """{ "Formatversion": 2, "Art": "Serie", "Schluessel": "S-1" }""");

        Assert.Throws<InvalidDataException>(() => ConflictRecoveryStore.Load(leer));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ConflictRecoveryStore.Load(kaputt));
        // Blank and future-version files are refused as invalid data, the newer one with a message
        // containing "neueren". Truncated JSON surfaces the JSON exception or a subtype of it.
        Assert.Contains("neueren", Assert.Throws<InvalidDataException>(() => ConflictRecoveryStore.Load(neu)).Message);
    }

    [Fact]
    public void Mehrfach_Messwerttext_liest_der_Import_der_App_wieder_ein()
    {
        IReadOnlyList<(string Name, IReadOnlyList<double> Werte)> kavitaeten =
        [
            ("Kav 1", [10.01, -0.5, 1e-7]),
            ("K2", [9.98, 1e20, 12345.678]),
        ];

        // By default, 1e-7 and 1e20 would print in exponent form. The text must avoid that and
        // still round-trip the values exactly.
        var text = ConflictRecoveryStore.MesswerteTextMehrfach(kavitaeten);

        Assert.DoesNotContain("E", text); // no exponent: the import parser takes none
        var import = CavityDataParser.Parse(text);
        Assert.Empty(import.Warnings);
        Assert.Equal(["Kav 1", "K2"], import.Cavities.Select(c => c.Name));
        Assert.Equal(kavitaeten[0].Werte, import.Cavities[0].Values);
        Assert.Equal(kavitaeten[1].Werte, import.Cavities[1].Values);
    }
}
