/*
 * Works out, once per process, where common and per-user data live. If the test-mode environment
 * variable is set, its value is checked and becomes a test root, and CommonRoot, UserRoot and
 * TestBackupFolder point to fixed subfolders of it. If the variable is unset, the real special
 * folders are used. The lookup runs lazily under a lock and its result is cached, including a
 * failure. After a failure, every later read of TestRoot throws again. The path checks compare
 * normalized full paths without regard to case.
 */
namespace MsaTool.Core.DataStorage;

public static class DataPaths
{
    public const string TestRootEnvironmentVariable = "QMTOOLBOX_TESTMODE_ROOT";
    public const string MarkerFileName = "QMTOOLBOX_TESTROOT.marker";

    private static readonly object Gate = new();
    private static bool _resolved;
    private static string? _testRoot;
    /// <summary>
    /// Holds the exception from the single validation attempt. It is never cleared, so an invalid
    /// variable makes every TestRoot read throw for the rest of the process.
    /// </summary>
    private static Exception? _error;

    /// <summary>
    /// Reads TestRoot, so this property also throws on a bad configuration instead of returning
    /// false.
    /// </summary>
    public static bool IsTestMode => TestRoot is not null;

    public static string? TestRoot
    {
        get
        {
            Resolve();
            if (_error is not null)
            {
                // Only the stored message is carried over; a new exception is thrown on each read.
                throw new TestModeConfigurationException(_error.Message);
            }

            return _testRoot;
        }
    }

    public static string CommonRoot()
    {
        var root = TestRoot;
        return root is null
            ? RealCommonRoot()
            : Path.Combine(root, "ProgramData");
    }

    public static string UserRoot()
    {
        var root = TestRoot;
        return root is null
            ? RealUserRoot()
            : Path.Combine(root, "AppData");
    }

    public static string? TestBackupFolder
    {
        get
        {
            var root = TestRoot;
            return root is null ? null : Path.Combine(root, "Sicherungen");
        }
    }

    public static string RealCommonRoot()
        => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string RealUserRoot()
        => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static bool IsProductiveLocation(string path)
    {
        var candidate = Normalize(path);
        foreach (var productive in ProductiveRoots())
        {
            // Both directions count. A path below a productive root counts, and so does an
            // ancestor of one, such as the ApplicationData folder that contains ...\MsaTool.
            if (IsSameOrInside(candidate, productive) || IsSameOrInside(productive, candidate))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsAllowedUserTarget(string path)
    {
        var root = TestRoot;
        // Outside test mode every path is allowed. In test mode only the test root itself or paths
        // below it are allowed.
        return root is null || IsSameOrInside(Normalize(path), Normalize(root));
    }

    /// <summary>
    /// Yields up to four roots: two under CommonApplicationData and two under ApplicationData. A
    /// special folder that resolves to an empty string adds none.
    /// </summary>
    private static IEnumerable<string> ProductiveRoots()
    {
        var common = RealCommonRoot();
        var user = RealUserRoot();
        if (!string.IsNullOrWhiteSpace(common))
        {
            yield return Normalize(Path.Combine(common, "QM-Toolbox"));
            yield return Normalize(Path.Combine(common, "QM-Toolbox English"));
        }

        if (!string.IsNullOrWhiteSpace(user))
        {
            yield return Normalize(Path.Combine(user, "MsaTool"));
            yield return Normalize(Path.Combine(user, "MsaTool.En"));
        }
    }

    private static void Resolve()
    {
        if (_resolved)
        {
            return;
        }

        lock (Gate)
        {
            if (_resolved)
            {
                return;
            }

            try
            {
                var raw = Environment.GetEnvironmentVariable(TestRootEnvironmentVariable);
                // An unset variable (null) leaves _testRoot null, which means normal mode. A
                // variable that is set but empty still goes to ValidateTestRoot and fails there.
                if (raw is not null)
                {
                    _testRoot = ValidateTestRoot(raw);
                }
            }
            catch (Exception ex)
            {
                _error = ex;
            }

            // Set after both success and failure, so validation and any marker creation run at
            // most once.
            _resolved = true;
        }
    }

    public static string ValidateTestRoot(string raw)
    {
        var name = TestRootEnvironmentVariable;
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new TestModeConfigurationException(
                $"{name} ist gesetzt, aber leer. Testmodus NICHT aktiviert und die Software startet nicht (kein Rueckfall auf produktive Pfade).");
        }

        if (!Path.IsPathFullyQualified(raw))
        {
            throw new TestModeConfigurationException(
                $"{name} muss ein absoluter Pfad sein (war: '{raw}').");
        }

        var full = Normalize(raw);
        // The match is on a substring anywhere in the full path, so "D:\Finale\Test" is rejected
        // as well.
        if (full.Contains("FINAL", StringComparison.OrdinalIgnoreCase))
        {
            throw new TestModeConfigurationException(
                $"{name} darf nicht in einem FINAL-Verzeichnis liegen ('{full}').");
        }

        if (IsProductiveLocation(full))
        {
            throw new TestModeConfigurationException(
                $"{name} zeigt auf einen produktiven Datenbereich oder dessen Vorfahren ('{full}'). Bitte einen eigenen, neuen Testordner angeben.");
        }

        // An existing folder is accepted only if it is empty or already holds the marker file. A
        // folder that does not exist is created below.
        if (Directory.Exists(full))
        {
            var marker = File.Exists(Path.Combine(full, MarkerFileName));
            var empty = !Directory.EnumerateFileSystemEntries(full).Any();
            if (!marker && !empty)
            {
                throw new TestModeConfigurationException(
                    $"{name}: Der Ordner '{full}' ist nicht leer und wurde nicht von der Testfassung angelegt (Markierungsdatei {MarkerFileName} fehlt). Es wird nichts verwendet.");
            }
        }

        Directory.CreateDirectory(full);
        var markerPath = Path.Combine(full, MarkerFileName);
        // The marker is written only once, which keeps the first creation time. Because of it, the
        // folder passes the check on later starts even after it has filled up.
        if (!File.Exists(markerPath))
        {
            File.WriteAllText(
                markerPath,
                "QM-Toolbox Testdatenstamm - enthaelt ausschliesslich kuenstliche Testdaten. Angelegt " +
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}");
        }

        return full;
    }

    /// <summary>
    /// Removes trailing separators, so "C:\T\" and "C:\T" compare as equal.
    /// </summary>
    private static string Normalize(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static bool IsSameOrInside(string candidate, string root)
    {
        if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Appending a separator stops false prefix matches. "C:\Data\MsaTool.En" is not inside
        // "C:\Data\MsaTool", because the prefix tested is "C:\Data\MsaTool\".
        return candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
