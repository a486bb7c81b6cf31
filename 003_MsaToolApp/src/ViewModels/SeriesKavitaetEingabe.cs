using System.Collections.ObjectModel;
using System.Linq;
using MsaTool.App.Common;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Ein Schuss-Messwert innerhalb einer <see cref="SeriesKavitaetEingabe"/> -- eigenes
/// ObservableObject statt loose <c>double?</c>, damit er in einer ItemsControl-DataTemplate
/// an ein TextBox.Text gebunden werden kann.
/// </summary>
public sealed class SeriesSchussEingabe : ObservableObject
{
    private double? _value;

    public int Schuss { get; }

    public string Label => $"Schuss {Schuss}:";

    public double? Value
    {
        get => _value;
        set => SetField(ref _value, value);
    }

    public SeriesSchussEingabe(int schuss, double? value = null)
    {
        Schuss = schuss;
        _value = value;
    }
}

/// <summary>
/// Eingabefelder eines Mehrfachwerkzeugs: eine Kavitaet ("Nest") mit ihren
/// eigenen Wert-Eingabefeldern (Schuss 1..n).
/// </summary>
public sealed class SeriesKavitaetEingabe
{
    public int Kavitaet { get; }

    public string Label => $"Nest {Kavitaet}";

    /// <summary>Schuss-weise Messwert-Eingaben dieser Kavitaet.</summary>
    public ObservableCollection<SeriesSchussEingabe> Schuesse { get; } = new();

    public SeriesKavitaetEingabe(int kavitaet, int schussAnzahl)
    {
        Kavitaet = kavitaet;
        // Math.Max guarantees at least one field: a count of 0 or less still yields "Schuss 1:".
        // Numbering always runs from 1 to n.
        for (int n = 1; n <= Math.Max(1, schussAnzahl); n++)
        {
            Schuesse.Add(new SeriesSchussEingabe(n));
        }
    }

    /// <summary>
    /// Empty fields stay in as null and in shot order, so position i belongs to shot i+1.
    /// </summary>
    public IEnumerable<double?> Werte => Schuesse.Select(s => s.Value);

    /// <summary>
    /// One empty field is enough to count the nest as incomplete.
    /// </summary>
    public bool HatUnvollstaendigeWerte => Schuesse.Any(s => !s.Value.HasValue);
}
