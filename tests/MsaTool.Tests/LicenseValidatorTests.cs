/*
 * Drives LicenseValidator.Evaluate with envelopes signed in the test by LicenseEnvelopeWriter.
 * Each case changes exactly one input of an otherwise valid license: format version, key id,
 * signing key, product, edition, installation id, or the day treated as today. It then checks the
 * status and the remaining calendar days that come back. The machine id reaches the validator
 * through a callback, and trust through a dictionary keyed by key id, holding only the public key.
 * A second theory signs under cultures with unusual date and time formatting and checks that the
 * license still validates under the caller's culture.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MsaTool.Core.Licensing;

namespace MsaTool.Tests;

/// <summary>
/// Each envelope is made here with a key pair of the test itself; nothing is stored and the
/// production key list is not touched.
/// </summary>
public sealed class LicenseValidatorTests
{
    private const string KeyId = "test-2026";
    /// <summary>
    /// The fixed "today" for every case unless a case overrides it, so remaining-day counts stay
    /// deterministic.
    /// </summary>
    private static readonly DateOnly Heute = new(2026, 6, 1);

    /// <summary>
    /// A license that passes every check against the trusted key, Maschine and Heute. Cases derive
    /// from it with a `with` expression, so it is never changed.
    /// </summary>
    private static readonly LicensePayload Basis = new()
    {
        SchemaVersion = 1,
        LicenseId = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301"),
        Licensee = "Testfirma",
        Product = LicenseConstants.ProductName,
        Edition = "Standard",
        IssuedUtc = new DateTimeOffset(2025, 12, 20, 10, 15, 30, TimeSpan.Zero),
        ValidFromDate = new DateOnly(2026, 1, 1),
        ValidThroughDate = new DateOnly(2026, 12, 31),
        LicenseType = LicenseType.Annual,
        InstallationId = "MID-1",
        MachineIdVersion = 1,
    };

    /// <summary>
    /// Only the public key goes into the trust map, under KeyId. An envelope carrying any other key
    /// id therefore has no entry to verify against.
    /// </summary>
    private static Dictionary<string, TrustedKeyEntry> Vertraut(ECDsa schluessel) => new()
    {
        [KeyId] = new()
        {
            KeyId = KeyId,
            PublicKeySubjectPublicKeyInfo = schluessel.ExportSubjectPublicKeyInfo(),
            ExpectedAlgorithm = LicenseConstants.ExpectedAlgorithm,
        },
    };

    /// <summary>
    /// The validator asks for the id of a given machine-id version. Only version 1 is known here,
    /// and it matches the payload's InstallationId.
    /// </summary>
    private static string? Maschine(int version) => version == 1 ? "MID-1" : null;

    /// <summary>
    /// The third value is the remaining calendar days, counted from today to the last valid day.
    /// The annual case flags 21 days as expiring soon. For monthly licenses, 8 days is flagged and
    /// 9 is not, so the monthly warning window ends between those two.
    /// </summary>
    [Theory]
    [InlineData("gueltig", LicenseStatus.Valid, 213)]
    [InlineData("keine Datei", LicenseStatus.NoLicense, null)]
    [InlineData("kein JSON", LicenseStatus.CorruptFile, null)]
    [InlineData("kein UTF-8", LicenseStatus.CorruptFile, null)]
    [InlineData("Format zu neu", LicenseStatus.FormatVersionTooNew, null)]
    [InlineData("fremder Schluessel", LicenseStatus.UnknownKey, null)]
    [InlineData("falsche Signatur", LicenseStatus.InvalidSignature, null)]
    [InlineData("anderes Produkt", LicenseStatus.WrongProduct, null)]
    [InlineData("andere Edition", LicenseStatus.UnsupportedEdition, null)]
    [InlineData("andere Maschine", LicenseStatus.WrongMachine, null)]
    [InlineData("abgelaufen", LicenseStatus.Expired, 0)]
    [InlineData("noch nicht gueltig", LicenseStatus.Expired, 0)]
    [InlineData("Jahreslizenz laeuft bald ab", LicenseStatus.ValidExpiringSoon, 21)]
    [InlineData("Monatslizenz laeuft bald ab", LicenseStatus.ValidExpiringSoon, 8)]
    [InlineData("Monatslizenz noch nicht im Warnfenster", LicenseStatus.Valid, 9)]
    public void Evaluate(string fall, LicenseStatus erwartet, int? restTage)
    {
        using var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A second key pair, used only to sign the wrong-signature case. That envelope still
        // carries the trusted key id, so the check reaches signature verification.
        using var fremd = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var vertraut = Vertraut(schluessel);

        var payload = Basis;
        var heute = Heute;
        var key = schluessel;
        var keyId = KeyId;
        var format = 1;
        switch (fall)
        {
            case "Format zu neu": format = 2; break;
            // The key id is not in the trust map, so the envelope must be refused as UnknownKey
            // before any signature check.
            case "fremder Schluessel": keyId = "anderer"; break;
            case "falsche Signatur": key = fremd; break;
            case "anderes Produkt": payload = payload with { Product = "Anderes" }; break;
            case "andere Edition": payload = payload with { Edition = "Pro" }; break;
            case "andere Maschine": payload = payload with { InstallationId = "MID-2" }; break;
            // Both a day after the validity end and a day before its start report Expired with 0
            // days left.
            case "abgelaufen": heute = new DateOnly(2027, 1, 1); break;
            case "noch nicht gueltig": heute = new DateOnly(2025, 12, 31); break;
            case "Jahreslizenz laeuft bald ab": heute = new DateOnly(2026, 12, 10); break;
            case "Monatslizenz laeuft bald ab":
                payload = payload with { LicenseType = LicenseType.Monthly, ValidThroughDate = new DateOnly(2026, 6, 9) };
                break;
            case "Monatslizenz noch nicht im Warnfenster":
                payload = payload with { LicenseType = LicenseType.Monthly, ValidThroughDate = new DateOnly(2026, 6, 10) };
                break;
        }

        // The first three cases bypass the writer, to test a missing file, unparseable JSON and
        // invalid UTF-8 before any signature work.
        byte[]? envelope = fall switch
        {
            "keine Datei" => null,
            "kein JSON" => Encoding.UTF8.GetBytes("{ keine Lizenz"),
            // A byte that is not UTF-8 in the key id.
            "kein UTF-8" => [.. Encoding.ASCII.GetBytes("{\"formatVersion\":1,\"keyId\":\"k"), 0xFF,
                .. Encoding.ASCII.GetBytes("\",\"algorithm\":\"a\",\"payloadBase64\":\"AA==\",\"signatureBase64\":\"AA==\"}")],
            _ => LicenseEnvelopeWriter.CreateSignedEnvelope(payload, key, keyId, format),
        };

        var ergebnis = LicenseValidator.Evaluate(envelope, vertraut, heute, Maschine, LicenseConstants.ProductName);

        Assert.Equal(erwartet, ergebnis.Status);
        Assert.Equal(restTage, ergebnis.RemainingCalendarDays);
        // The payload is only compared when the license is fully valid.
        if (erwartet is LicenseStatus.Valid)
        {
            Assert.Equal(payload, ergebnis.Payload);
        }
    }

    [Theory]
    [InlineData("fi-FI")] // time separator '.'
    [InlineData("th-TH")] // Buddhist calendar year
    public void Lizenz_die_unter_anderer_Kultur_ausgestellt_wurde_bleibt_gueltig(string kultur)
    {
        using var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var vertraut = Vertraut(schluessel);
        var vorher = CultureInfo.CurrentCulture;
        byte[] envelope;
        try
        {
            // Only the writer runs under the foreign culture, so the payload it serializes must
            // not depend on culture settings.
            CultureInfo.CurrentCulture = new CultureInfo(kultur);
            envelope = LicenseEnvelopeWriter.CreateSignedEnvelope(Basis, schluessel, KeyId);
        }
        finally
        {
            // Restored in finally, so a failing write cannot leave the thread culture changed for
            // later tests.
            CultureInfo.CurrentCulture = vorher;
        }

        var ergebnis = LicenseValidator.Evaluate(envelope, vertraut, Heute, Maschine, LicenseConstants.ProductName);
        Assert.Equal(LicenseStatus.Valid, ergebnis.Status);
        Assert.Equal(Basis, ergebnis.Payload);
    }
}
