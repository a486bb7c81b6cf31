/*
 * Drives the PIN service over a real repository file and a clock the test controls: first setup
 * with its recovery code, lockout after wrong PINs and when it ends, one-time reset by recovery
 * code, refusal of bad PINs, and pin files that cannot be read. Each service gets a fresh product
 * name and so its own pin file under the test-mode data root, and the shared collection keeps
 * these tests from running in parallel with others in it.
 */
using MsaTool.App.Administration;
using MsaTool.Core.DataStorage;

namespace MsaTool.Tests;

[Collection("Testmodus")]
public sealed class AdminPinServiceTests
{
    /// <summary>
    /// Returns Jetzt as the current UTC time, so tests move the clock by assignment instead of
    /// waiting out the lockout.
    /// </summary>
    private sealed class FakeTimeProvider(DateTimeOffset start) : TimeProvider
    {
        public DateTimeOffset Jetzt { get; set; } = start;
        public override DateTimeOffset GetUtcNow() => Jetzt;
    }

    private static (AdminPinService Dienst, FakeTimeProvider Uhr, string Datei) Neu()
    {
        var produkt = "Test-" + Guid.NewGuid().ToString("N");
        var uhr = new FakeTimeProvider(new DateTimeOffset(2026, 2, 1, 9, 0, 0, TimeSpan.Zero));
        return (new AdminPinService(AdminPinRepository.ForProduct(produkt), uhr), uhr,
            Path.Combine(DataPaths.CommonRoot(), produkt, "admin_pin.json"));
    }

    [Fact]
    public void Pin_einrichten_und_pruefen()
    {
        var (dienst, _, datei) = Neu();
        Assert.StartsWith(TestModeSetup.Root, datei);
        Assert.False(dienst.IsConfigured());

        var code = dienst.SetupInitialPin("482913");

        // The recovery code is three dash-separated groups of four characters, each an uppercase
        // letter or a digit from 2 to 9.
        Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}$", code);
        // The pin file does not contain the PIN as typed.
        Assert.DoesNotContain("482913", File.ReadAllText(datei));
        Assert.Equal(AdminPinCheckOutcome.Erfolg, dienst.VerifyPin("482913").Outcome);
        Assert.Throws<InvalidOperationException>(() => dienst.SetupInitialPin("555555"));
    }

    [Fact]
    public void Fehlversuche_sperren_und_die_Sperre_endet_nach_ihrer_Zeit()
    {
        var (dienst, uhr, _) = Neu();
        dienst.SetupInitialPin("482913");

        for (var i = 0; i < 3; i++)
            Assert.Equal(AdminPinCheckOutcome.FalschePin, dienst.VerifyPin("000000").Outcome);
        // The fourth wrong attempt locks for 30 seconds; as the clock stands still, the remaining
        // time is exactly that.
        var gesperrt = dienst.VerifyPin("000000");
        Assert.Equal(AdminPinCheckOutcome.Gesperrt, gesperrt.Outcome);
        Assert.Equal(TimeSpan.FromSeconds(30), gesperrt.VerbleibendeSperrzeit);

        uhr.Jetzt += TimeSpan.FromSeconds(20);
        // While locked even the right PIN is not checked.
        Assert.Equal(AdminPinCheckOutcome.Gesperrt, dienst.VerifyPin("482913").Outcome);

        // At 30 seconds in total the lock has ended, so it runs out exactly at its length.
        uhr.Jetzt += TimeSpan.FromSeconds(10);
        Assert.Equal(AdminPinCheckOutcome.Erfolg, dienst.VerifyPin("482913").Outcome);
        // Success cleared the counter: three free attempts again.
        Assert.Equal(AdminPinCheckOutcome.FalschePin, dienst.VerifyPin("000000").Outcome);
    }

    [Fact]
    public void Wiederherstellungscode_setzt_die_Pin_einmal_zurueck()
    {
        var (dienst, _, _) = Neu();
        var code = dienst.SetupInitialPin("482913");

        Assert.Equal((false, null), dienst.ResetPinWithRecoveryCode("AAAA-BBBB-CCCC", "777777"));
        // The code is accepted with surrounding spaces and in lowercase, and the reset issues a
        // new code; the old one fails afterwards.
        var (erfolg, neuerCode) = dienst.ResetPinWithRecoveryCode(" " + code.ToLowerInvariant() + " ", "777777");

        Assert.True(erfolg);
        Assert.NotEqual(code, neuerCode);
        Assert.Equal(AdminPinCheckOutcome.Erfolg, dienst.VerifyPin("777777").Outcome);
        Assert.Equal(AdminPinCheckOutcome.FalschePin, dienst.VerifyPin("482913").Outcome);
        Assert.Equal((false, null), dienst.ResetPinWithRecoveryCode(code, "888888"));
    }

    [Fact]
    public void Unzulaessige_Pin_wird_nicht_gespeichert()
    {
        var (dienst, _, datei) = Neu();
        // Letters and a five-digit PIN are both refused before anything is written.
        Assert.Throws<ArgumentException>(() => dienst.SetupInitialPin("12ab56"));
        Assert.Throws<ArgumentException>(() => dienst.SetupInitialPin("12345"));
        Assert.False(File.Exists(datei));
    }

    [Fact]
    public void Unlesbare_Pin_Datei_gibt_keinen_Zugriff()
    {
        var (dienst, _, datei) = Neu();
        // A folder at the file's path cannot be read as a file (chmod does not stop root).
        Directory.CreateDirectory(datei);
        // A path that cannot be read counts as configured but not accessible, denies access on
        // check and makes a reset throw.
        Assert.Equal(AdminPinCheckOutcome.KeinZugriff, dienst.VerifyPin("482913").Outcome);
        Assert.True(dienst.IsConfigured());
        Assert.False(dienst.IsAccessible());
        Assert.Throws<UnauthorizedAccessException>(() => dienst.ResetPinWithRecoveryCode("AAAA-BBBB-CCCC", "777777"));

        var (zweiter, _, datei2) = Neu();
        Directory.CreateDirectory(Path.GetDirectoryName(datei2)!);
        File.WriteAllText(datei2, "{ beschaedigt");
        // A file with broken JSON also denies access, and setup refuses to write over it.
        Assert.Equal(AdminPinCheckOutcome.KeinZugriff, zweiter.VerifyPin("482913").Outcome);
        Assert.Throws<InvalidOperationException>(() => zweiter.SetupInitialPin("482913"));
    }
}
