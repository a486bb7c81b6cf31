using System.Collections.ObjectModel;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// Input of one nest (cavity) in the shot capture: the shots to enter are
/// collected per nest; every nest gets one row per shot.
/// </summary>
public sealed class SeriesKavitaetEingabe
{
    /// <summary>Cavity number (1..n).</summary>
    public int Kavitaet { get; }

    /// <summary>Display label of the cavity ("Cavity n").</summary>
    public string Label => $"Cavity {Kavitaet}";

    /// <summary>The shots of the cavity in the current round (entry order).</summary>
    public ObservableCollection<SeriesSchussEingabe> Schuesse { get; } = new();

    public SeriesKavitaetEingabe(int kavitaet, int schussAnzahl)
    {
        Kavitaet = kavitaet;
        // There is always at least one shot row, even for a shot count of zero or below. Shots are
        // numbered from 1, e.g. a count of 3 gives Shot 1..3.
        var anzahl = Math.Max(1, schussAnzahl);
        for (var i = 1; i <= anzahl; i++)
        {
            Schuesse.Add(new SeriesSchussEingabe(i));
        }
    }

    /// <summary>The entered shot values of the cavity (empty cells = null).</summary>
    public IEnumerable<double?> Werte => Schuesse.Select(s => s.Value);

    /// <summary>True if at least one shot value of the cavity is missing.</summary>
    public bool HatUnvollstaendigeWerte => Schuesse.Any(s => s.Value is null);
}
