using System.Security.Cryptography;
using System.Text;
using MsaTool.Core.Administration;

namespace MsaTool.Tests;

public sealed class AdminCoreTests
{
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
        var struktur = AdminBackupValidator.ValidateStructure(fremd, ["manifest.json", "../../boese.json", "C:/x", setup]);
        Assert.Equal(
            [AdminBackupValidationProblem.UnbekannteHerkunft, AdminBackupValidationProblem.NichtUnterstuetzteStrukturversion, AdminBackupValidationProblem.UnsichererZipPfad],
            struktur.Probleme);
        Assert.Equal(3, struktur.Details.Count);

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
        Assert.NotEqual(a.Salt, AdminPinHasher.Hash("482913").Salt);

        Assert.True(AdminPinPolicy.IsValidPin("482913"));
        Assert.False(AdminPinPolicy.IsValidPin("48291"));
        Assert.False(AdminPinPolicy.IsValidPin("48291a"));
        Assert.False(AdminPinPolicy.IsValidPin(null));
    }

    [Fact]
    public void Sperre_nach_Fehlversuchen_waechst_und_ist_begrenzt()
    {
        var t0 = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        var s = AdminLockoutState.Initial;
        for (var i = 0; i < 3; i++)
        {
            s = AdminLockoutPolicy.RegisterFailure(s, t0);
            Assert.False(AdminLockoutPolicy.IsLocked(s, t0));
        }

        s = AdminLockoutPolicy.RegisterFailure(s, t0);
        Assert.Equal(TimeSpan.FromSeconds(30), AdminLockoutPolicy.RemainingLockout(s, t0));
        Assert.True(AdminLockoutPolicy.IsLocked(s, t0.AddSeconds(29)));
        Assert.False(AdminLockoutPolicy.IsLocked(s, t0.AddSeconds(30)));

        Assert.Equal(TimeSpan.FromSeconds(60), AdminLockoutPolicy.ComputeDelay(5));
        Assert.Equal(TimeSpan.FromMinutes(5), AdminLockoutPolicy.ComputeDelay(8));
        Assert.Equal(TimeSpan.FromMinutes(5), AdminLockoutPolicy.ComputeDelay(int.MaxValue));
        Assert.Equal(AdminLockoutState.Initial, AdminLockoutPolicy.RegisterSuccess());
    }
}
