using MsaTool.Core.DataStorage;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.Tests;

public sealed class DataStorageRulesTests
{
    [Fact]
    public void DataErrorMapper_bildet_Ein_Ausgabefehler_ab_und_reicht_anderes_durch()
    {
        Assert.IsType<DataAccessDeniedException>(DataErrorMapper.Map(new UnauthorizedAccessException(), "X"));
        Assert.Equal("X", Assert.IsType<DataRootUnavailableException>(DataErrorMapper.Map(new DriveNotFoundException(), "X")).Pfad);
        var io = DataErrorMapper.Map(new IOException("kaputt"), "X");
        Assert.Equal(typeof(DataStorageException), io.GetType());
        Assert.Contains("kaputt", io.Message);

        var konflikt = new DataConflictException("k", 1, 2, null);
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
        Assert.False(Directory.Exists(root.SetupLibraryDirectory));

        File.WriteAllText(formatDatei, "{ kaputt");
        var beschaedigt = Assert.Throws<DataFormatUnreadableException>(DataRoot.LocalAt(produkt).EnsureAvailable);
        Assert.Equal(DataFormatProblem.Invalid, beschaedigt.Problem);

        File.WriteAllText(formatDatei, """{ "FormatVersion": 1 }""");
        DataRoot.LocalAt(produkt).EnsureAvailable();
    }

    [Fact]
    public void Gemeinsamer_Ordner_der_fehlt_ist_nicht_erreichbar()
    {
        using var tmp = new TempDir();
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

        var zweite = AtomicFile.CopyUnique(quelle, ziel, "Pruefplan", ".pdf");
        var dritte = AtomicFile.CopyUnique(quelle, ziel, "Pruefplan", ".pdf");

        Assert.Equal(Path.Combine(ziel, "Pruefplan_2.pdf"), zweite);
        Assert.Equal(Path.Combine(ziel, "Pruefplan_3.pdf"), dritte);
        Assert.Equal("alt", File.ReadAllText(Path.Combine(ziel, "Pruefplan.pdf")));
        Assert.Equal("neu", File.ReadAllText(dritte));
        Assert.Equal(3, Directory.GetFiles(ziel).Length); // no temp file left behind
    }

    [Fact]
    public void Testdatenstamm_wird_nur_leer_oder_markiert_uebernommen()
    {
        using var tmp = new TempDir();
        File.WriteAllText(tmp.Sub("fremd.txt"), "x");
        Assert.Throws<TestModeConfigurationException>(() => DataPaths.ValidateTestRoot(tmp.Path));
        Assert.Throws<TestModeConfigurationException>(() => DataPaths.ValidateTestRoot("relativ/pfad"));
        Assert.Throws<TestModeConfigurationException>(() => DataPaths.ValidateTestRoot(tmp.Sub("FINAL-Test")));

        var neu = DataPaths.ValidateTestRoot(tmp.Sub("neu"));
        Assert.True(File.Exists(Path.Combine(neu, DataPaths.MarkerFileName)));
        File.WriteAllText(Path.Combine(neu, "daten.txt"), "x");
        Assert.Equal(neu, DataPaths.ValidateTestRoot(tmp.Sub("neu")));
    }
}
