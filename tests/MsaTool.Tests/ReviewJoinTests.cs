using System.Text;
using MsaTool.Core.DataStorage;
using MsaTool.Core.Licensing;

namespace MsaTool.Tests;

/// <summary>Joins between Core and its callers that the compiler cannot see.</summary>
public sealed class ReviewJoinTests
{
    [Fact]
    public void Migration_with_a_counter_out_of_range_fails_with_the_error_the_admin_pages_catch()
    {
        // Both admin pages catch DataStorageException/IOException/UnauthorizedAccessException only.
        using var tmp = new TempDir();
        Directory.CreateDirectory(tmp.Sub("share"));
        var shared = DataRoot.Shared(tmp.Sub("share"), "QM-Toolbox");

        var ex = Assert.Throws<DataStorageException>(() =>
            LocalToSharedMigrator.Run(DataRoot.LocalAt(tmp.Sub("lokal")), shared, tmp.Sub("sicherung"), 5_000_000_000));
        Assert.StartsWith("Dieser Wert wird nicht unterstützt.", ex.Message);
        Assert.Equal(0, new CentralReportCounter(shared).PeekLast());
    }

    [Fact]
    public void Licence_file_with_invalid_utf8_is_a_corrupt_file_not_a_crash()
    {
        // The gate and the import flow call Evaluate without a catch.
        var bytes = Encoding.ASCII.GetBytes("{\"formatVersion\":1,\"keyId\":\"k~\",\"algorithm\":\"a\",\"payloadBase64\":\"AA==\",\"signatureBase64\":\"AA==\"}");
        bytes[Array.IndexOf(bytes, (byte)'~')] = 0xFF; // not UTF-8

        var result = LicenseValidator.Evaluate(bytes, new Dictionary<string, TrustedKeyEntry>(), new DateOnly(2026, 6, 1), _ => "MID-1", "QM-Toolbox");

        Assert.Equal(LicenseStatus.CorruptFile, result.Status);
    }
}
