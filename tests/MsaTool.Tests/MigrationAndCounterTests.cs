/*
 * Exercises the admin path that moves local data into a shared folder, and the two report
 * counters. The migration test fills a local root with one setup and two series, one of which
 * already exists in the shared root. It saves the settings through DataStorageAdminService and
 * runs the migration. It then checks the report, the backup zip, the shared data and the untouched
 * local data. The counter tests walk through LocalReportCounter's Next, PeekLast and RaiseTo
 * outcomes, its handling of an unreadable or exhausted file, and CentralReportCounter's raise-only
 * EnsureAtLeast.
 */
using System.IO.Compression;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.Tests;

public sealed class MigrationAndCounterTests
{
    /// <summary>
    /// A minimal series setup, enough to create a series folder.
    /// </summary>
    private static SeriesSetup Serie(string nr) => new() { Teilenummer = nr, ErstelltAm = new DateTime(2026, 5, 1) };

    [Fact]
    public void Lokaler_Bestand_wird_in_den_gemeinsamen_uebernommen()
    {
        using var tmp = new TempDir();
        var local = DataRoot.LocalAt(tmp.Sub("lokal", "QM-Toolbox"));
        Directory.CreateDirectory(tmp.Sub("freigabe"));
        // The shared root is built on the same folder that the settings will point to, so its
        // ProductRoot can be compared with the saved root.
        var shared = DataRoot.Shared(tmp.Sub("freigabe"), "QM-Toolbox");

        CpCpkSetupRepository.ForRoot(local).Save(new CpCpkSetupRecord
        {
            Teilenummer = "4711",
            Werkzeugmodus = CpCpkWerkzeugModus.Einzelmerkmal,
            Measurements = [1.0, 2.0],
            ErstelltAm = DateTime.Today,
            GespeichertAm = DateTime.Today,
        });
        var lokaleSerien = SeriesRepository.ForRoot(local);
        lokaleSerien.SaveSetup(Serie("S-1"));
        lokaleSerien.AppendMeasurements("S-1", new DateTime(2026, 5, 2), [5.5]);
        lokaleSerien.SaveSetup(Serie("S-2"));
        // S-2 already exists in the shared root with a different Bauteil, so migration must report
        // a collision and keep the shared copy.
        SeriesRepository.ForRoot(shared).SaveSetup(Serie("S-2") with { Bauteil = "schon gemeinsam" });

        // Driven as the admin page does: settings saved first, then the one-off migration.
        var dienst = new DataStorageAdminService("QM-Toolbox", DataStorageSettingsStore.ForFile(tmp.Sub("datenspeicher.json")), local);
        // Before settings in shared mode are saved, there is no target and migration is refused.
        Assert.Throws<DataStorageException>(() => dienst.MigrateLocalToShared(tmp.Sub("sicherung"), 42));
        // The product folder itself is refused as the shared folder (it would nest QM-Toolbox twice).
        Assert.Throws<DataStorageException>(() => dienst.Save(new DataStorageSettings { Mode = DataStorageMode.Gemeinsam, SharedFolder = shared.ProductRoot }));
        // The padded path is accepted and trimmed, as the next assertion shows by comparing it
        // with the unpadded root.
        dienst.Save(new DataStorageSettings { Mode = DataStorageMode.Gemeinsam, SharedFolder = " " + tmp.Sub("freigabe") + " " });
        Assert.Equal(shared.ProductRoot, dienst.SavedRoot().ProductRoot);

        var bericht = dienst.MigrateLocalToShared(tmp.Sub("sicherung"), 42);

        Assert.True(bericht.Erfolgreich, bericht.ToText());
        // Order() sorts the entries, so the check does not depend on the order in which the
        // migration walks the data.
        Assert.Equal(["Serie S-1", "Setup Einzelmerkmal/4711"], bericht.Uebernommen.Order());
        Assert.Single(bericht.Kollisionen, k => k.StartsWith("Serie S-2"));
        // The report's counter after migration is 42, the value passed to the migration.
        Assert.Equal(42, bericht.ZaehlerNachher);
        // The backup zip holds the local files under their library-relative paths.
        using (var zip = ZipFile.OpenRead(bericht.SicherungZip!))
        {
            Assert.Contains(zip.Entries, e => e.FullName == "SerienBibliothek/S-1/messwerte.csv");
            Assert.Contains(zip.Entries, e => e.FullName == "SetupBibliothek/Einzelmerkmal/4711.json");
        }

        var gemeinsameSerien = SeriesRepository.ForRoot(shared);
        Assert.Equal(5.5, Assert.Single(gemeinsameSerien.LoadMeasurements("S-1")).Wert);
        Assert.True(gemeinsameSerien.TryLoadSetup("S-2", out var s2));
        Assert.Equal("schon gemeinsam", s2!.Bauteil);
        // The migrated record carries a fresh anchor, so saving what was loaded goes through.
        var setups = CpCpkSetupRepository.ForRoot(shared);
        Assert.True(setups.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "4711", out var rec));
        // The migrated setup starts at revision 1 in the shared store. Saving the loaded record
        // therefore passes the revision check and yields 2.
        Assert.Equal(1, rec!.Revision);
        Assert.Equal(2, setups.Save(rec));
        // Local data stays as it was.
        Assert.True(lokaleSerien.Exists("S-1"));
    }

    [Fact]
    public void Lokaler_Zaehler_Next_PeekLast_RaiseTo()
    {
        using var tmp = new TempDir();
        // The counter file does not exist yet, so it starts at 0 and the first Next returns 1.
        var zaehler = new LocalReportCounter(tmp.Sub("MsaTool", "report_counter.txt"), 5, 10);

        Assert.Equal(0, zaehler.PeekLast());
        Assert.Equal(1, zaehler.Next());
        Assert.Equal(2, zaehler.Next());
        // RaiseTo moves the last number up to 10. A lower target reports TooLow, an equal one
        // Unchanged, and both leave 10. A target above MaxLastNumber is Invalid.
        Assert.Equal(new CounterRaiseResult(CounterRaiseOutcome.Raised, 10), zaehler.RaiseTo(10));
        Assert.Equal(new CounterRaiseResult(CounterRaiseOutcome.TooLow, 10), zaehler.RaiseTo(5));
        Assert.Equal(new CounterRaiseResult(CounterRaiseOutcome.Unchanged, 10), zaehler.RaiseTo(10));
        Assert.Equal(CounterRaiseOutcome.Invalid, zaehler.RaiseTo(LocalReportCounter.MaxLastNumber + 1).Outcome);
        // Next continues from the raised value: 10 + 1 = 11.
        Assert.Equal(11, zaehler.Next());
        Assert.Equal(11, zaehler.PeekLast());
    }

    [Fact]
    public void Beschaedigter_lokaler_Zaehler_vergibt_keine_Nummer_und_bleibt_unveraendert()
    {
        using var tmp = new TempDir();
        var datei = tmp.Sub("report_counter.txt");
        // Content that is not a plain number makes the counter unreadable.
        File.WriteAllText(datei, "12x");
        var zaehler = new LocalReportCounter(datei, 5, 10);

        Assert.Throws<LocalReportCounterUnreadableException>(() => zaehler.Next());
        Assert.Throws<LocalReportCounterUnreadableException>(() => zaehler.RaiseTo(50));
        // Neither failed call rewrote the file.
        Assert.Equal("12x", File.ReadAllText(datei));

        // At MaxCounterValue, no further number can be issued.
        File.WriteAllText(datei, LocalReportCounter.MaxCounterValue.ToString());
        Assert.Throws<LocalReportCounterExhaustedException>(() => zaehler.Next());
    }

    [Fact]
    public void Zentraler_Zaehler_Next_und_EnsureAtLeast()
    {
        using var tmp = new TempDir();
        var zaehler = new CentralReportCounter(DataRoot.Shared(tmp.Path, "QM-Toolbox"));

        Assert.Equal(1, zaehler.Next());
        // EnsureAtLeast only raises the counter, so 20 after 50 changes nothing and the next
        // number is 51.
        zaehler.EnsureAtLeast(50);
        zaehler.EnsureAtLeast(20);
        Assert.Equal(50, zaehler.PeekLast());
        Assert.Equal(51, zaehler.Next());
        // Negative minimums are refused.
        Assert.Throws<DataStorageException>(() => zaehler.EnsureAtLeast(-1));
    }
}
