using System.IO;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.Reports;

/// <summary>
/// Counter provider for report IDs: central counter for shared data roots,
/// otherwise a local counter file.
/// </summary>
public static class ReportNumberProvider
{
    private const string ProductFolderName = "QM-Toolbox";
    private static readonly string CounterFilePath = Path.Combine(
        DataPaths.UserRoot(),
        "MsaTool",
        "report_counter.txt");

    public static int GetNext()
    {
        // Storage mode is checked on every call.
        var dataRoot = DataRoot.ForProduct(ProductFolderName);
        if (dataRoot.IsShared)
        {
            // Checked cast throws OverflowException rather than wrapping negative when the value
            // exceeds int.MaxValue.
            return checked((int)new CentralReportCounter(dataRoot).Next());
        }

        return GetNextLocal();
    }

    public static LocalReportCounter Local
        => new(CounterFilePath, 100, 50);

    /// <summary>
    /// Reads the local file only, even when storage is shared.
    /// </summary>
    public static int GetLastLocal()
        => checked((int)Local.PeekLast());

    private static int GetNextLocal()
        => checked((int)Local.Next());
}
