/*
 * Checks the storage rules shared by the repositories. These cover how I/O exceptions map onto
 * storage exceptions, how the format file can lock a data root, and how missing shared folders,
 * unique copies and test roots are handled. They also cover that maintenance blocks saves and that
 * restores keep revisions rising. Tests work inside throwaway folders and build local roots on
 * them.
 */
using MsaTool.Core.DataStorage;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.Tests;

public sealed class DataStorageRulesTests
{
    [Fact]
    public void DataErrorMapper_bildet_Ein_Ausgabefehler_ab_und_reicht_anderes_durch()
    {
        // Access errors and drive errors get their own types, and the drive error keeps the path
        // passed in. Other I/O errors become the base storage exception with the original message.
        Assert.IsType<DataAccessDeniedException>(DataErrorMapper.Map(new UnauthorizedAccessException(), "X"));
        Assert.Equal("X", Assert.IsType<DataRootUnavailableException>(DataErrorMapper.Map(new DriveNotFoundException(), "X")).Pfad);
        var io = DataErrorMapper.Map(new IOException("kaputt"), "X");
        // This is an exact type comparison, so a subclass of DataStorageException would fail it.
        Assert.Equal(typeof(DataStorageException), io.GetType());
        Assert.Contains("kaputt", io.Message);

        var konflikt = new DataConflictException("k", 1, 2, null);
        // A conflict exception and an unrelated exception both come back as the same instance,
        // unwrapped.
        Assert.Same(konflikt, DataErrorMapper.Map(konflikt, "X"));
        var anderes = new InvalidOperationException();
        Assert.Same(anderes, DataErrorMapper.Map(anderes, "X"));
    }

    [Fact]
    public void Zu_neue_oder_beschaedigte_Formatdatei_sperrt_den_Datenbestand()
    {
        using var tmp = new TempDir();
        var produkt = tmp.Sub("QM-Toolbox");
        var formatDatei = Path.Combine(produkt, "_system", "data_format.json");
        Directory.CreateDirectory(Path.GetDirectoryName(formatDatei)!);

        // The file claims format version 2 against a supported version 1.
        File.WriteAllText(formatDatei, """{ "FormatVersion": 2 }""");
        var root = DataRoot.LocalAt(produkt);
        var zuNeu = Assert.Throws<DataFormatTooNewException>(root.EnsureAvailable);
        Assert.Equal((2, 1), (zuNeu.Gefunden, zuNeu.Unterstuetzt));
        Assert.False(root.IsAvailable());
        // A repository on that root writes nothing.
        Assert.Throws<DataFormatTooNewException>(() => CpCpkSetupRepository.ForRoot(root).Save(new CpCpkSetupRecord
        {
            Teilenummer = "1",
            Werkzeugmodus = CpCpkWerkzeugModus.Einzelmerkmal,
            ErstelltAm = DateTime.Today,
            GespeichertAm = DateTime.Today,
        }));
        // The refused save created no setup library folder.
        Assert.False(Directory.Exists(root.SetupLibraryDirectory));

        // Unparseable JSON is reported as Invalid rather than as too new.
        File.WriteAllText(formatDatei, "{ kaputt");
        var beschaedigt = Assert.Throws<DataFormatUnreadableException>(DataRoot.LocalAt(produkt).EnsureAvailable);
        Assert.Equal(DataFormatProblem.Invalid, beschaedigt.Problem);

        File.WriteAllText(formatDatei, """{ "FormatVersion": 1 }""");
        // Version 1 is accepted, so the lock lifts once the file is readable and current again.
        DataRoot.LocalAt(produkt).EnsureAvailable();
    }

    [Fact]
    public void Gemeinsamer_Ordner_der_fehlt_ist_nicht_erreichbar()
    {
        using var tmp = new TempDir();
        // A shared root whose base folder does not exist is unavailable, and its write test fails.
        var root = DataRoot.Shared(tmp.Sub("weg"), "QM-Toolbox");
        Assert.Throws<DataRootUnavailableException>(root.EnsureAvailable);
        Assert.False(root.TestWriteAccess().Success);
    }

    [Fact]
    public void CopyUnique_vergibt_freie_Namen_und_ueberschreibt_nichts()
    {
        using var tmp = new TempDir();
        var quelle = tmp.Sub("quelle.pdf");
        File.WriteAllText(quelle, "neu");
        var ziel = Directory.CreateDirectory(tmp.Sub("Dokumente")).FullName;
        File.WriteAllText(Path.Combine(ziel, "Pruefplan.pdf"), "alt");

        // Pruefplan.pdf already exists, so the copies take _2 and then _3, and the existing file
        // keeps its content.
        var zweite = AtomicFile.CopyUnique(quelle, ziel, "Pruefplan", ".pdf");
        var dritte = AtomicFile.CopyUnique(quelle, ziel, "Pruefplan", ".pdf");

        Assert.Equal(Path.Combine(ziel, "Pruefplan_2.pdf"), zweite);
        Assert.Equal(Path.Combine(ziel, "Pruefplan_3.pdf"), dritte);
        Assert.Equal("alt", File.ReadAllText(Path.Combine(ziel, "Pruefplan.pdf")));
        Assert.Equal("neu", File.ReadAllText(dritte));
        // The folder holds the original plus two copies.
        Assert.Equal(3, Directory.GetFiles(ziel).Length); // no temp file left behind
    }

    [Fact]
    public void Testdatenstamm_wird_nur_leer_oder_markiert_uebernommen()
    {
        using var tmp = new TempDir();
        File.WriteAllText(tmp.Sub("fremd.txt"), "x");
        // A non-empty folder without the marker, a relative path and a folder named FINAL-Test are
        // all refused.
        Assert.Throws<TestModeConfigurationException>(() => DataPaths.ValidateTestRoot(tmp.Path));
        Assert.Throws<TestModeConfigurationException>(() => DataPaths.ValidateTestRoot("relativ/pfad"));
        Assert.Throws<TestModeConfigurationException>(() => DataPaths.ValidateTestRoot(tmp.Sub("FINAL-Test")));

        // A new folder is accepted and gets the marker. Once marked, it is accepted again even
        // with other files in it, and the same path is returned.
        var neu = DataPaths.ValidateTestRoot(tmp.Sub("neu"));
        Assert.True(File.Exists(Path.Combine(neu, DataPaths.MarkerFileName)));
        File.WriteAllText(Path.Combine(neu, "daten.txt"), "x");
        Assert.Equal(neu, DataPaths.ValidateTestRoot(tmp.Sub("neu")));
    }

    /// <summary>
    /// Every setup shares part number 4711 and the tool mode, so all saves hit one record and only
    /// Bauteil differs.
    /// </summary>
    private static CpCpkSetupRecord Setup(string bauteil) => new()
    {
        Teilenummer = "4711",
        Werkzeugmodus = CpCpkWerkzeugModus.Einzelmerkmal,
        Bauteil = bauteil,
        ErstelltAm = DateTime.Today,
        GespeichertAm = DateTime.Today,
    };

    [Fact]
    public void Waehrend_der_Wartung_wird_nichts_gespeichert()
    {
        using var tmp = new TempDir();
        var root = DataRoot.LocalAt(tmp.Sub("QM-Toolbox"));
        var repo = CpCpkSetupRepository.ForRoot(root);

        // While the exclusive lock is held, saving throws and writes nothing. After the lock is
        // disposed, the first save yields revision 1.
        using (MaintenanceLock.AcquireExclusive(root.SystemDirectory))
        {
            Assert.Throws<DataMaintenanceException>(() => repo.Save(Setup("A")));
        }

        Assert.False(repo.Exists(CpCpkWerkzeugModus.Einzelmerkmal, "4711"));
        Assert.Equal(1, repo.Save(Setup("A")));
    }

    [Fact]
    public void Wiederherstellung_setzt_die_Revisionen_fort()
    {
        using var tmp = new TempDir();
        var root = DataRoot.LocalAt(tmp.Sub("QM-Toolbox"));
        var repo = CpCpkSetupRepository.ForRoot(root);
        // Revision 1 is copied as the backup, and two more saves reach revision 3.
        repo.Save(Setup("Stand 1"));
        var sicherung = tmp.Sub("sicherung");
        CopyTree(root.SetupLibraryDirectory, sicherung);
        repo.Save(Setup("Stand 2"));
        repo.Save(Setup("Stand 3"));
        repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "4711", out var offen);
        Assert.Equal(3, offen!.Revision);

        // As the backup service restores: under the maintenance lock, revisions carried on.
        MaintenanceOperation.Run(root.SystemDirectory,
            new Dictionary<string, string> { [MaintenanceOperation.SetupLibraryName] = root.SetupLibraryDirectory },
            continueRevisions: true,
            () => MaintenanceOperation.ReplaceDirectory(root.SetupLibraryDirectory, sicherung));

        // The restored record carries the content of revision 1 but the number 4, one past the
        // highest revision before the restore.
        repo.TryLoad(CpCpkWerkzeugModus.Einzelmerkmal, "4711", out var zurueck);
        Assert.Equal(("Stand 1", 4L), (zurueck!.Bauteil, zurueck.Revision));
        // A mask still holding revision 3 must not overwrite the restored state.
        Assert.Throws<DataConflictException>(() => repo.Save(offen with { Bauteil = "alt" }));
    }

    /// <summary>
    /// Copies files and subfolders recursively. File.Copy does not overwrite and throws if a target
    /// file exists, so the target must not already hold those files.
    /// </summary>
    private static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var f in Directory.GetFiles(source)) File.Copy(f, Path.Combine(target, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(source)) CopyTree(d, Path.Combine(target, Path.GetFileName(d)));
    }
}
