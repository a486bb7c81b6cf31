using System.Text;

namespace MsaTool.App.Licensing;

/// <summary>Produktspezifisches optionales DPAPI-Entropie (ADR-005). Für jedes Produkt eindeutig, UTF8 <c>&lt;ProductFolderName&gt;-License-v1</c>.</summary>
internal static class ProductEntropy
{
    /// <summary>
    /// Changing the suffix changes the entropy, making every existing license.bin and
    /// clockstate.bin for the product undecryptable.
    /// </summary>
    private const string Suffix = "-License-v1";

    public static byte[] Compute(string productFolderName)
        => Encoding.UTF8.GetBytes(productFolderName + Suffix);
}
