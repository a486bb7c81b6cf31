using MsaTool.App.Common;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Eine Zeile in der Messwert-Eingabetabelle der Gage-R&amp;R-Studie:
/// Nr, Bauteil-Nr. (Teil), Prüfer, Versuch plus Istwert.
/// </summary>
public sealed class GageRRMeasurementRow : ObservableObject
{
    /// <summary>
    /// Only Value is editable; the identifying numbers are fixed when the row is built, and null
    /// means no reading has been entered.
    /// </summary>
    private double? _value;

    public int Nr { get; }
    public int Teil { get; }
    public int Pruefer { get; }
    public int Wiederholung { get; }

    public double? Value
    {
        get => _value;
        set => SetField(ref _value, value);
    }

    public GageRRMeasurementRow(int nr, int teil, int pruefer, int wiederholung, double? value = null)
    {
        Nr = nr;
        Teil = teil;
        Pruefer = pruefer;
        Wiederholung = wiederholung;
        _value = value;
    }
}
