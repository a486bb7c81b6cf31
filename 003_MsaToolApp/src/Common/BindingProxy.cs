using System.Windows;

namespace MsaTool.App.Common;

/// <summary>
/// DataContext-Ueberbrueckungshilfe fuer Spaltenkoepfe (WPF-Standardmuster: Kopfzeilen erben den
/// DataContext nicht, und die Koepfe liegen nicht in derselben visuellen Eltern-Kette wie der Gitterkoerper).
/// Mit <see cref="Data"/> an eine statische Ressource bindbar - die gesuchte Eigenschaft liegt auf
/// dem aufrufenden DataContext, nicht auf der Ressource selbst.
/// </summary>
public class BindingProxy : Freezable
{
    /// <summary>
    /// Deriving from Freezable lets an instance held in resources pick up the DataContext of the
    /// element owning those resources. Freezable requires this factory override.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new BindingProxy();

    /// <summary>
    /// Stays null until the binding on Data resolves.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy),
            new UIPropertyMetadata(null));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }
}
