using System.Runtime.CompilerServices;
using MsaTool.Core.DataStorage;

namespace MsaTool.Tests;

/// <summary>
/// Runs before any test: the whole test process works under its own test root
/// (QMTOOLBOX_TESTMODE_ROOT), so nothing reached through DataPaths ever touches productive
/// folders. DataPaths resolves the variable once per process and caches it, so it is set here,
/// before the first lookup, and left set until the process ends; the folder is removed then.
/// </summary>
internal static class TestModeSetup
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "msatool-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable(DataPaths.TestRootEnvironmentVariable, Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }
}

/// <summary>Tests that read or write through DataPaths (test root, product folders) run one at a time.</summary>
[CollectionDefinition("Testmodus", DisableParallelization = true)]
public sealed class TestmodusCollection
{
}

/// <summary>A fresh temp folder, removed on Dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public TempDir()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "msatool-t-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Sub(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
