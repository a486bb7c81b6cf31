/*
 * Tests the Cp/Cpk setup library. Records are keyed by tool mode and part number, so the same
 * number under the two modes is stored twice. Part numbers are trimmed on load. A record holding
 * both single-feature values and cavities is refused before writing. Saves use optimistic
 * revisions: a stale revision throws DataConflictException and leaves the stored record as it is.
 * Further tests show that a deleted number can be recreated with expected revision 0, that
 * deleting ".." touches no other setup or document, and that a failed write does not advance the
 * revision.
 */
using MsaTool.Core.DataStorage;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.Tests;

public sealed class SetupLibraryTests
{
    /// <summary>
    /// A single-feature record with limits but no readings. Tests add Measurements or Cavities with
    /// `with` as needed.
    /// </summary>
    private static CpCpkSetupRecord Record(string teilenummer, CpCpkWerkzeugModus modus) => new()
    {
        Teilenummer = teilenummer,
        Werkzeugmodus = modus,
        Bauteil = "Gehaeuse",
        Usl = 10.2,
        Lsl = 9.8,
        ErstelltAm = new DateTime(2026, 3, 1, 8, 0, 0),
        GespeichertAm = new DateTime(2026, 3, 1, 8, 5, 0),
    };

    [Fact]
    public void Einzelmerkmal_und_Mehrfachwerkzeug_werden_gespeichert_und_geladen()
    {
        using var tmp = new TempDir();
        var repo = CpCpkSetupRepository.ForRoot(DataRoot.LocalAt(tmp.Sub("QM-Toolbox")));

        var einzel = Record("4711/A", CpCpkWerkzeugModus.Einzelmerkmal) with { Measurements = [10.01, 9.99, 10.03] };
        var mehrfach = Record("4711/A", CpCpkWerkzeugModus.Mehrfachwerkzeug) with
        {
            Cavities =
            [
                new CpCpkCavityMessdaten { Name = "K1", Werte = [10.0, 10.1] },
                new CpCpkCavityMessdaten { Name = "K2", Werte = [9.9, 10.2] },
            ]
        };

        // Both saves return revision 1 because each mode keeps its own record for the same part
        // number.
        Assert.Equal(1, repo.Save(einzel));
        Assert.Equal(1, repo.Save(mehrfach));

        // The padded part number finds the record, so part numbers are trimmed before lookup.
        Assert.True(repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, " 4711/A ", out var e));
        Assert.Equal([10.01, 9.99, 10.03], e!.Measurements);
        Assert.Empty(e.Cavities);
        Assert.Equal(1, e.Revision);

        Assert.True(repo.TryLoad(CpCpkWerkzeugModus.Mehrfachwerkzeug, "4711/A", out var m));
        Assert.Equal(["K1", "K2"], m!.Cavities.Select(c => c.Name));
        Assert.Equal([9.9, 10.2], m.Cavities[1].Werte);
        Assert.Empty(m.Measurements);

        Assert.Equal(2, repo.ListAll().Count);
        // A record mixing the two kinds of values is refused before anything is written.
        Assert.Throws<ArgumentException>(() => repo.Save(einzel with { Teilenummer = "X", Cavities = m.Cavities }));
        Assert.False(repo.Exists(CpCpkWerkzeugModus.Einzelmerkmal, "X"));
    }

    [Fact]
    public void Veralteter_Stand_wird_als_Konflikt_abgewiesen_und_nichts_ueberschrieben()
    {
        using var tmp = new TempDir();
        var repo = CpCpkSetupRepository.ForDirectory(tmp.Path);
        repo.Save(Record("100", CpCpkWerkzeugModus.Einzelmerkmal));

        repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "100", out var platzA);
        repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "100", out var platzB);
        // Both copies were loaded at revision 1. B saves first and moves the record to 2.
        Assert.Equal(2, repo.Save(platzB! with { Bauteil = "von B" }));

        var ex = Assert.Throws<DataConflictException>(() => repo.Save(platzA! with { Bauteil = "von A" }));
        // A still carries revision 1, so its save reports expected 1 against current 2.
        Assert.Equal((1L, 2L), (ex.ErwarteteRevision, ex.AktuelleRevision));
        // The conflict key joins the mode and the part number with a double underscore.
        Assert.Equal("Einzelmerkmal__100", ex.Schluessel);

        repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "100", out var jetzt);
        Assert.Equal("von B", jetzt!.Bauteil);
        Assert.Equal(2, jetzt.Revision);
    }

    [Fact]
    public void Geloeschte_Teilenummer_kann_neu_angelegt_werden_alter_Stand_bleibt_Konflikt()
    {
        using var tmp = new TempDir();
        var repo = CpCpkSetupRepository.ForDirectory(tmp.Path);
        repo.Save(Record("4711", CpCpkWerkzeugModus.Einzelmerkmal));
        repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "4711", out var alt);
        repo.Delete(CpCpkWerkzeugModus.Einzelmerkmal, "4711");

        // The chooser opens the deleted number as a new study: nothing loaded, revision 0 expected.
        Assert.False(repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "4711", out _));
        // Expected revision 0 creates the deleted number anew.
        repo.Save(Record("4711", CpCpkWerkzeugModus.Einzelmerkmal) with { Bauteil = "neu" }, 0);
        // The copy loaded before the delete holds the old revision, so its save is refused and
        // "neu" stays.
        Assert.Throws<DataConflictException>(() => repo.Save(alt! with { Bauteil = "alt" }));
        repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "4711", out var jetzt);
        Assert.Equal("neu", jetzt!.Bauteil);
    }

    [Fact]
    public void Loeschen_ohne_eigene_Teilenummer_laesst_andere_Setups_stehen()
    {
        using var tmp = new TempDir();
        var repo = CpCpkSetupRepository.ForDirectory(tmp.Path);
        repo.Save(Record("4711", CpCpkWerkzeugModus.Einzelmerkmal));
        var quelle = tmp.Sub("Pruefplan.pdf");
        File.WriteAllText(quelle, "");
        var dokument = repo.SaveDocument(CpCpkWerkzeugModus.Einzelmerkmal, "4711", "Pruefplan", quelle);

        // ".." is not a part number of this mode, and the call must not reach the mode folder or
        // the stored document.
        repo.Delete(CpCpkWerkzeugModus.Einzelmerkmal, "..");

        Assert.True(repo.Exists(CpCpkWerkzeugModus.Einzelmerkmal, "4711"));
        Assert.True(File.Exists(dokument));
    }

    [Fact]
    public void Gescheitertes_Schreiben_setzt_die_Revision_zurueck()
    {
        using var tmp = new TempDir();
        var repo = CpCpkSetupRepository.ForDirectory(tmp.Path);
        repo.Save(Record("200", CpCpkWerkzeugModus.Einzelmerkmal));
        // A folder standing where the temp file must go makes the atomic write fail inside the
        // guarded scope.
        var blocker = Path.Combine(tmp.Path, "Einzelmerkmal", "200.json");
        File.Delete(blocker);
        Directory.CreateDirectory(blocker);

        Assert.ThrowsAny<DataStorageException>(() => repo.Save(Record("200", CpCpkWerkzeugModus.Einzelmerkmal), 1));
        // The failed save with expected revision 1 left the stored revision at 1, so the next save
        // can still use it.
        Assert.Equal(1, repo.GetRevision(CpCpkWerkzeugModus.Einzelmerkmal, "200"));
    }
}
