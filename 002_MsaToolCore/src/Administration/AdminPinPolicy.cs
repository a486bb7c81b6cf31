/*
 * Accepts a PIN only if it has at least six characters and every character is an ASCII digit from
 * 0 to 9.
 */
namespace MsaTool.Core.Administration;

/// <summary>
/// Zulaessigkeit des Verwaltungs-PINs: nur Ziffern, mindestens diese Laenge.
/// </summary>
public static class AdminPinPolicy
{
    public const int MinimumPinLength = 6;

    public static bool IsValidPin(string? pin)
    {
        if (string.IsNullOrEmpty(pin) || pin.Length < MinimumPinLength)
        {
            return false;
        }

        foreach (char zeichen in pin)
        {
            // The range test also rejects non-ASCII digits such as Arabic-Indic numerals.
            if (zeichen is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }
}
