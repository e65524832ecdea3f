/*
 * Code-behind for a logo user control that exposes two boolean dependency properties, IsAnimated
 * and IsTiming, both defaulting to false, so markup can bind to them or trigger styles from them;
 * the constructor only loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
  public partial class GrindstoneLogo : UserControl
  {
    public static readonly DependencyProperty IsAnimatedProperty = DependencyProperty.Register
    (
      name: nameof(GrindstoneLogo.IsAnimated),
      propertyType: typeof(bool),
      ownerType: typeof(GrindstoneLogo),
      typeMetadata: new PropertyMetadata(false)
    );
    public static readonly DependencyProperty IsTimingProperty = DependencyProperty.Register
    (
      name: nameof(GrindstoneLogo.IsTiming),
      propertyType: typeof(bool),
      ownerType: typeof(GrindstoneLogo),
      typeMetadata: new PropertyMetadata(false)
    );

    /// <summary>
    /// These wrappers only forward to GetValue and SetValue, because bindings and styles write the
    /// dependency property directly, so any extra logic placed here would be bypassed.
    /// </summary>
    public bool IsAnimated { get { return (bool)GetValue(IsAnimatedProperty); } set { SetValue(IsAnimatedProperty, value); } }
    public bool IsTiming   { get { return (bool)GetValue(IsTimingProperty);   } set { SetValue(IsTimingProperty,   value); } }

    public GrindstoneLogo() => InitializeComponent();
  }
}
