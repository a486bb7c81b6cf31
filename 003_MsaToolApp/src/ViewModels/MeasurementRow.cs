/*
 * Holds one row of the measurement table with a fixed number; its nullable value stays null until
 * entered and notifies bindings when changed.
 */
using MsaTool.App.Common;
using MsaTool.App.Shared.Validation;

namespace MsaTool.App.ViewModels;

public sealed class MeasurementRow : ObservableObject
{
    private double? _value;

    public int Nr { get; }

    public double? Value
    {
        get => _value;
        set => SetField(ref _value, value);
    }

    public MeasurementRow(int nr, double? value = null)
    {
        Nr = nr;
        _value = value;
    }
}
