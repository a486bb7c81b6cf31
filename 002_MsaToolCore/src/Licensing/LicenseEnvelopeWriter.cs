/*
 * Produces signed license envelopes in three steps that CreateSignedEnvelope chains in order. The
 * payload is written as compact JSON in a fixed field order. Those exact bytes are then signed
 * with ECDSA over SHA-256. Both byte arrays are finally base64-encoded into an outer JSON object
 * alongside the format version, key id and algorithm label. The signature therefore covers exactly
 * the bytes that are stored base64-encoded in the envelope.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace MsaTool.Core.Licensing;

public static class LicenseEnvelopeWriter
{
    public static byte[] SerializePayload(LicensePayload payload)
    {
        using var stream = new MemoryStream();

        // Disposing the writer at the end of this block flushes its buffered output into the
        // stream, so ToArray below sees the complete JSON.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();

            writer.WriteNumber("schemaVersion", payload.SchemaVersion);
            writer.WriteString("licenseId", payload.LicenseId.ToString("D"));
            writer.WriteString("licensee", payload.Licensee);
            writer.WriteString("product", payload.Product);
            writer.WriteString("edition", payload.Edition);
            // The value is converted to UTC first, so 10:00 at +02:00 is written as 08:00:00Z, and
            // sub-second parts are dropped.
            writer.WriteString("issuedUtc", payload.IssuedUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            writer.WriteString("validFromDate", payload.ValidFromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            writer.WriteString("validThroughDate", payload.ValidThroughDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Any type other than Monthly is written as ANNUAL.
            writer.WriteString("licenseType", payload.LicenseType == LicenseType.Monthly ? "MONTHLY" : "ANNUAL");
            writer.WriteString("installationId", payload.InstallationId);
            writer.WriteNumber("machineIdVersion", payload.MachineIdVersion);

            // The key is written as null rather than left out, so the payload always carries the
            // same set of fields.
            if (payload.CustomerReference == null)
                writer.WriteNull("customerReference");
            else
                writer.WriteString("customerReference", payload.CustomerReference);

            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    public static byte[] SignPayload(byte[] payloadBytes, ECDsa privateKey)
    {
        // The fixed-field format yields raw r and s, which is 64 bytes for a P-256 key, rather
        // than a variable-length DER encoding.
        return privateKey.SignData(
            payloadBytes,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public static byte[] BuildEnvelope(
        byte[] payloadBytes,
        byte[] signatureBytes,
        string keyId,
        int formatVersion = 1)
    {
        // The anonymous type's property names, as declared, become the JSON keys in this order
        // under default serializer options.
        var envelope = new
        {
            formatVersion,
            keyId,
            algorithm = LicenseConstants.ExpectedAlgorithm,
            payloadBase64 = Convert.ToBase64String(payloadBytes),
            signatureBase64 = Convert.ToBase64String(signatureBytes)
        };

        return JsonSerializer.SerializeToUtf8Bytes(envelope);
    }

    public static byte[] CreateSignedEnvelope(
        LicensePayload payload,
        ECDsa privateKey,
        string keyId,
        int formatVersion = 1)
    {
        var payloadBytes = SerializePayload(payload);
        var signatureBytes = SignPayload(payloadBytes, privateKey);

        return BuildEnvelope(
            payloadBytes,
            signatureBytes,
            keyId,
            formatVersion);
    }
}
