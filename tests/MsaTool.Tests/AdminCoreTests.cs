/*
 * Checks the administration core through static calls on fixed inputs: the backup validator
 * against a manifest built in memory, PIN hashing with a random salt, the growing and capped
 * lockout delay, and the report archive's search and delete on a temporary folder. Each test
 * builds its own data, so the tests share no state. The manifest helper fills in the expected
 * product and the current structure version, so each case changes only what it tests, and problem
 * lists are compared in the order the validator reports them.
 */
using System.Security.Cryptography;
using System.Text;
using MsaTool.Core.Administration;

namespace MsaTool.Tests;

public sealed class AdminCoreTests
{
    /// <summary>
    /// Convert.ToHexString gives uppercase hex; the lowercase value passed for setup below still
    /// validates, so checksums are compared without regard to case.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static AdminBackupManifest Manifest(params (string Pfad, string Inhalt)[] dateien) => new()
    {
        Produkt = AdminBackupManifest.ErwartetesProdukt,
        Strukturversion = AdminBackupManifest.AktuelleStrukturversion,
        ErstelltAmUtc = DateTimeOffset.UtcNow,
        Grund = "Test",
        Dateien = dateien.Select(d => new AdminBackupManifestEntry { RelativerPfad = d.Pfad, Sha256Hex = Sha(d.Inhalt) }).ToList(),
    };

    [Fact]
    public void Sicherung_gut_und_schlecht()
    {
        const string setup = "data/SetupBibliothek/Einzelmerkmal/4711.json";
        const string serie = "data/SerienBibliothek/S-1/messwerte.csv";
        var gut = Manifest((setup, "{}"), (serie, "Zeitpunkt;Kavitaet;Wert"));

        Assert.True(AdminBackupValidator.ValidateStructure(gut, ["manifest.json", setup, serie]).IstGueltig);
        Assert.True(AdminBackupValidator.ValidateChecksums(gut, new Dictionary<string, string>
        {
            [setup] = Sha("{}").ToLowerInvariant(),
            [serie] = Sha("Zeitpunkt;Kavitaet;Wert"),
        }).IstGueltig);

        var fremd = gut with { Produkt = "Anderes", Strukturversion = 2 };
        // Both unsafe paths together yield UnsichererZipPfad only once, and serie is missing from
        // this listing without any problem, so the structure check does not match listed files
        // against the manifest.
        var struktur = AdminBackupValidator.ValidateStructure(fremd, ["manifest.json", "../../boese.json", "C:/x", setup]);
        Assert.Equal(
            [AdminBackupValidationProblem.UnbekannteHerkunft, AdminBackupValidationProblem.NichtUnterstuetzteStrukturversion, AdminBackupValidationProblem.UnsichererZipPfad],
            struktur.Probleme);
        Assert.Equal(3, struktur.Details.Count);

        // Only setup is given, with a wrong hash, so setup fails its checksum and serie counts as
        // missing from the archive.
        var summen = AdminBackupValidator.ValidateChecksums(gut, new Dictionary<string, string> { [setup] = Sha("{ veraendert }") });
        Assert.False(summen.IstGueltig);
        Assert.Equal([AdminBackupValidationProblem.PruefsummeStimmtNichtUeberein, AdminBackupValidationProblem.DateiFehltImArchiv], summen.Probleme);
    }

    [Fact]
    public void Pin_Hash_und_Richtlinie()
    {
        var a = AdminPinHasher.Hash("482913");
        Assert.True(AdminPinHasher.Verify("482913", a));
        Assert.False(AdminPinHasher.Verify("482914", a));
        // Hashing the same PIN twice gives different salts, so a new salt is drawn on each call.
        Assert.NotEqual(a.Salt, AdminPinHasher.Hash("482913").Salt);
    }

    [Fact]
    public void Sperre_nach_Fehlversuchen_waechst_und_ist_begrenzt()
    {
        Assert.Equal(TimeSpan.FromSeconds(60), AdminLockoutPolicy.ComputeDelay(5));
        Assert.Equal(TimeSpan.FromMinutes(5), AdminLockoutPolicy.ComputeDelay(8));
        // int.MaxValue failures still give five minutes, so the delay is capped and does not
        // overflow.
        Assert.Equal(TimeSpan.FromMinutes(5), AdminLockoutPolicy.ComputeDelay(int.MaxValue));
        Assert.Equal(AdminLockoutState.Initial, AdminLockoutPolicy.RegisterSuccess());
    }

    [Fact]
    public void MsaArchiv_Suche_findet_Berichte_auch_in_Unterordnern()
    {
        using var tmp = new TempDir();
        Directory.CreateDirectory(tmp.Sub("2026"));
        File.WriteAllText(tmp.Sub("2026", "MSA2_4711_Messschieber.pdf"), "");
        File.WriteAllText(tmp.Sub("MSA1_0815.pdf"), "");
        File.WriteAllText(tmp.Sub("MSA2_4711_Notizen.txt"), "");
        var archiv = MsaArchivRepository.ForDirectory(tmp.Path);

        // As the search page passes the typed text; only PDF reports are listed.
        Assert.Equal("MSA2_4711_Messschieber.pdf", Assert.Single(archiv.Suche(" 4711 ")).Dateiname);
        Assert.Equal(2, archiv.Suche("msa").Count);
    }

    [Fact]
    public void MsaArchiv_Loeschen_klappt_auch_mit_Trennzeichen_am_Ende_des_Archivordners()
    {
        using var tmp = new TempDir();
        File.WriteAllText(tmp.Sub("MSA1_0815.pdf"), "");
        var archiv = MsaArchivRepository.ForDirectory(tmp.Path + Path.DirectorySeparatorChar);

        Assert.True(archiv.Loeschen(tmp.Sub("MSA1_0815.pdf")));
        Assert.False(File.Exists(tmp.Sub("MSA1_0815.pdf")));
    }
}
