/*
 * Holds one object of any type in the Data dependency property of a Freezable, so that value can
 * be set by binding and read through the proxy.
 */
using System.Windows;

namespace DalvoNo.Modules.Sorties.Instances.VoiceNotes;

public class BindingProxy : Freezable
{
    protected override Freezable CreateInstanceCore() => new BindingProxy();

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy));
}
