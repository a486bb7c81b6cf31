using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MsaTool.App.Common;

/// <summary>
/// Basisklasse fuer ViewModels und Zeilenobjekte mit Aenderungsbenachrichtigung.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Meldet die Aenderung der angegebenen Eigenschaft.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Setzt das Feld und meldet die Aenderung; liefert false, wenn der Wert unveraendert ist.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
