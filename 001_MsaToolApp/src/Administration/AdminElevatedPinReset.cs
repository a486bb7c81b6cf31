using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace MsaTool.App.Administration;

/// <summary>
/// Zuruecksetzen der Admin-PIN durch einen Windows-Administrator: das Programm startet sich selbst
/// per UAC ("runas") mit dem Ruecksetz-Schalter und der SID des aufrufenden Kontos neu und wertet
/// den Exit-Code des erhoehten Prozesses aus (0 zurueckgesetzt, 2 geschlossen, 3 nicht erhoeht,
/// 4 keine PIN eingerichtet; siehe AdminElevatedPinResetWindow).
/// </summary>
public static class AdminElevatedPinReset
{
    private const string ResetSchalter = "--admin-pin-reset";
    private const string SidPraefix = "--user-sid=";

    private const int ExitZurueckgesetzt = 0;
    private const int ExitNichtErhoeht = 3;

    /// <summary>UAC-Abfrage abgelehnt (ERROR_CANCELLED).</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>True, wenn der Prozess als erhoehter Ruecksetz-Prozess gestartet wurde.</summary>
    public static bool IsRequested(string[] args) =>
        args.Any(a => string.Equals(a, ResetSchalter, StringComparison.OrdinalIgnoreCase));

    /// <summary>SID des Kontos, das den Ruecksetz-Prozess gestartet hat; null, wenn keine oder eine ungueltige angegeben ist.</summary>
    public static SecurityIdentifier? TryParseUserSid(string[] args)
    {
        if (!OperatingSystem.IsWindows()) return null;

        var arg = args.FirstOrDefault(a => a.StartsWith(SidPraefix, StringComparison.OrdinalIgnoreCase));
        if (arg is null) return null;

        try
        {
            return new SecurityIdentifier(arg[SidPraefix.Length..]);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>True, wenn der aktuelle Prozess mit Windows-Administratorrechten laeuft.</summary>
    public static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;

        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Startet das Programm erhoeht mit dem Ruecksetz-Schalter und der SID des aktuellen Kontos,
    /// wartet auf sein Ende und ordnet den Exit-Code zu.
    /// </summary>
    public static async Task<ElevatedResetOutcome> RunElevatedAsync()
    {
        var programm = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(programm))
        {
            return ElevatedResetOutcome.StartFehlgeschlagen;
        }

        string? sid;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            sid = identity.User?.Value;
        }

        var startInfo = new ProcessStartInfo(programm)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = sid is null ? ResetSchalter : $"{ResetSchalter} {SidPraefix}{sid}"
        };

        try
        {
            using var prozess = Process.Start(startInfo);
            if (prozess is null)
            {
                return ElevatedResetOutcome.StartFehlgeschlagen;
            }

            await prozess.WaitForExitAsync();
            return prozess.ExitCode switch
            {
                ExitZurueckgesetzt => ElevatedResetOutcome.Erfolg,
                // The child ran without administrator rights, so the reset could not start.
                ExitNichtErhoeht => ElevatedResetOutcome.StartFehlgeschlagen,
                _ => ElevatedResetOutcome.NichtAbgeschlossen
            };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return ElevatedResetOutcome.AbgebrochenUac;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return ElevatedResetOutcome.StartFehlgeschlagen;
        }
    }
}
