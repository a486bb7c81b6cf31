/*
 * Tests the file-backed series repository through a full life cycle. It saves a setup, appends
 * rounds (plain values, and cavity/value pairs), corrects a reading, and starts a new series that
 * archives the old readings and corrections. Every write returns a new revision. Callers pass the
 * revision they loaded, and a stale one is refused with DataConflictException. Further tests check
 * that a deleted part number can be recreated while the old revision stays a conflict, and that
 * deleting with a blank part number removes nothing.
 */
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.Tests;

public sealed class SeriesRepositoryTests
{
    [Fact]
    public void Runden_Korrektur_und_neue_Serie()
    {
        using var tmp = new TempDir();
        var repo = SeriesRepository.ForRoot(DataRoot.LocalAt(tmp.Sub("QM-Toolbox")));
        // The timestamp carries milliseconds. Comparing the rounds' timestamps with t1 and t2
        // later shows they survive storage.
        var t1 = new DateTime(2026, 4, 1, 7, 0, 0, 125);
        var t2 = t1.AddHours(1);

        var rev = repo.SaveSetup(new SeriesSetup
        {
            Teilenummer = "S-1",
            Werkzeugmodus = SeriesWerkzeugModus.Mehrfachwerkzeug,
            Kavitaetenanzahl = 2,
            SampleGroupSize = 3,
            ErstelltAm = t1,
        });
        // Each write adds one revision: setup 1, first round 2, second round 3.
        rev = repo.AppendMeasurements("S-1", t1, [1.1, 1.2, 1.3]);
        // Cavity/value pairs store the cavity number with each reading, checked below on the last
        // two rows.
        rev = repo.AppendMeasurements("S-1", t2, [(1, 2.05), (2, -2.5)]);
        Assert.Equal(3, rev);

        var snap = repo.LoadSnapshot("S-1")!;
        Assert.Equal(3, snap.Revision);
        Assert.Equal(SeriesWerkzeugModus.Mehrfachwerkzeug, snap.Setup.Werkzeugmodus);
        var runden = SeriesRoundGrouper.GruppiereRunden(snap.Messwerte);
        Assert.Equal([t1, t2], runden.Select(r => r.Zeitpunkt));
        Assert.Equal([1.1, 1.2, 1.3], runden[0].Werte);
        Assert.Equal([2.05, -2.5], runden[1].Werte);
        Assert.Equal([1, 2], snap.Messwerte.Skip(3).Select(p => p.Kavitaet));

        // Correction of the second value of the first round.
        rev = repo.CorrectMeasurement("S-1", 1, 1.25, expectedRevision: rev);
        snap = repo.LoadSnapshot("S-1")!;
        Assert.Equal(1.25, snap.Messwerte[1].Wert);
        Assert.Equal(t1, snap.Messwerte[1].Zeitpunkt);
        var k = Assert.Single(snap.Korrekturen);
        Assert.Equal((1, 1.2, 1.25, t1), (k.RowIndex, k.AlterWert, k.NeuerWert, k.Zeitpunkt));
        // A revision older than the current one is a conflict, and the correction is not applied.
        Assert.Throws<DataConflictException>(() => repo.CorrectMeasurement("S-1", 0, 9, expectedRevision: rev - 1));

        // A new series moves the old values into an archive file and starts empty.
        rev = repo.StartNewSeries("S-1", rev);
        Assert.Empty(repo.LoadMeasurements("S-1"));
        var archiv = Assert.Single(Directory.GetFiles(tmp.Sub("QM-Toolbox", "SerienBibliothek", "S-1"), "messwerte_*.csv"));
        // The archived CSV writes the corrected value with a decimal comma.
        Assert.Contains("1,25", File.ReadAllText(archiv));
        // The corrections go with the readings they belong to, under the same time stamp.
        Assert.Empty(repo.LoadKorrekturen("S-1"));
        Assert.True(File.Exists(archiv.Replace("messwerte_", "korrekturen_")));
        Assert.True(repo.TryLoadSetup("S-1", out _));
        // The setup survives a new series, and the next append raises the revision by exactly one.
        Assert.Equal(rev + 1, repo.AppendMeasurements("S-1", t2.AddHours(1), [3.0]));
        Assert.Single(repo.LoadMeasurements("S-1"));
    }

    [Fact]
    public void Geloeschte_Serie_kann_neu_angelegt_werden_alter_Stand_bleibt_Konflikt()
    {
        using var tmp = new TempDir();
        var repo = SeriesRepository.ForDirectory(tmp.Path);
        var setup = new SeriesSetup { Teilenummer = "4711", ErstelltAm = new DateTime(2026, 4, 1) };
        // Revision 0 is what a caller passes for a series it expects not to exist yet.
        repo.SaveSetup(setup, 0);
        Assert.True(repo.TryLoadSetup("4711", out _, out var alteRevision));
        repo.Delete("4711");

        // The chooser opens the deleted number as a new series: nothing loaded, revision 0 expected.
        Assert.False(repo.TryLoadSetup("4711", out _));
        var rev = repo.SaveSetup(setup, 0);
        Assert.True(repo.Exists("4711"));
        // The revision read before the delete no longer matches the recreated series, so that save
        // is refused.
        Assert.Throws<DataConflictException>(() => repo.SaveSetup(setup, alteRevision));
        Assert.Equal(rev, repo.GetRevision("4711"));
    }

    [Fact]
    public void Loeschen_ohne_Teilenummer_laesst_die_Serien_stehen()
    {
        using var tmp = new TempDir();
        var repo = SeriesRepository.ForDirectory(tmp.Sub("Serien"));
        repo.SaveSetup(new SeriesSetup { Teilenummer = "4711", ErstelltAm = new DateTime(2026, 4, 1) }, 0);

        // A blank part number must not resolve to the library folder itself.
        repo.Delete(" ");

        Assert.True(repo.Exists("4711"));
    }
}
