/*
 * A Freezable that holds one object in its bindable Data dependency property. Being a Freezable,
 * it can be declared as a resource and still take a binding on Data.
 */
using System.Windows;

namespace MsaTool.App.En.Common;

public class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    protected override Freezable CreateInstanceCore() => new BindingProxy();
}
