using MsaTool.App.En.Common;

namespace MsaTool.App.En.ViewModels;

/// <summary>One shot row of the shot capture: a number and an editable value. Empty value = incomplete cavity.</summary>
public sealed class SeriesSchussEingabe : ObservableObject
{
    public int Schuss { get; }

    /// <summary>Display label ("Shot n:").</summary>
    public string Label => $"Shot {Schuss}:";

    private double? _value;

    /// <summary>Value of the shot; null = not entered (makes the round incomplete).</summary>
    public double? Value
    {
        get => _value;
        set => SetField(ref _value, value);
    }

    /// <summary>
    /// Without a value the shot counts as not entered. The field is set directly, so the
    /// constructor raises no change notification.
    /// </summary>
    public SeriesSchussEingabe(int schuss, double? value = null)
    {
        Schuss = schuss;
        _value = value;
    }
}
