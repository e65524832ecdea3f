// Stand-in for the third-party WPF control suite (Telerik.Windows.*): plain WPF controls doing only what the program calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.ChartView")]

namespace Telerik.Windows
{
    public class RadRoutedEventArgs : RoutedEventArgs { }
}

namespace Telerik.Windows.Controls.Animation
{
    public static class AnimationManager
    {
        public static bool IsGlobalAnimationEnabled { get; set; } = true;
    }
}

namespace Telerik.Windows.Controls
{
    public class GreenPalette
    {
        public static GreenPalette Palette { get; } = new GreenPalette();
        public FontFamily FontFamily { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public CornerRadius CornerRadiusBottom { get; set; }
        public CornerRadius CornerRadiusLeft { get; set; }
        public CornerRadius CornerRadiusRight { get; set; }
        public CornerRadius CornerRadiusTop { get; set; }
    }

    public enum AlertScreenPosition { BottomRight }

    public class RadDesktopAlertManager
    {
        /// <summary>
        /// The position is ignored and this manager never shows anything, unlike Telerik's, which
        /// places its desktop alerts at that position.
        /// </summary>
        public RadDesktopAlertManager(AlertScreenPosition screenPosition) { }
    }

    public class RadComboBox : ComboBox { }

    public class RadComboBoxItem : ComboBoxItem { }

    public class RadToggleButton : ToggleButton { }

    public class RadMenuItem : MenuItem
    {
        // Sub-items bound from an ItemsSource are menu items of the same kind, as the menu's are.
        protected override DependencyObject GetContainerForItemOverride() => new RadMenuItem();
    }

    public class RadContextMenu : ContextMenu
    {
        // Attached to any element, it becomes that element's context menu.
        public static readonly new DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached("ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu),
            new PropertyMetadata((d, e) => ((FrameworkElement)d).ContextMenu = (ContextMenu)e.NewValue));
        public static RadContextMenu GetContextMenu(DependencyObject element) => (RadContextMenu)element.GetValue(ContextMenuProperty);
        public static void SetContextMenu(DependencyObject element, RadContextMenu value) => element.SetValue(ContextMenuProperty, value);

        public event EventHandler<RadRoutedEventArgs> Opening;

        // Opening is raised before the menu opens, so its handlers can still set the menu up.
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == IsOpenProperty && (bool)e.NewValue)
                Opening?.Invoke(this, new RadRoutedEventArgs());
            base.OnPropertyChanged(e);
        }

        protected override DependencyObject GetContainerForItemOverride() => new RadMenuItem();
    }

    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator));
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    }

    public class RadNumericUpDown : TextBox
    {
        public double Minimum { get; set; } = double.MinValue;
        public int NumberDecimalDigits { get; set; } = 2;
        public double? Value
        {
            get => double.TryParse(Text, out var value) ? Math.Round(Math.Max(value, Minimum), NumberDecimalDigits) : null;
            set => Text = value?.ToString();
        }
    }

    public class RadTimePicker : TextBox
    {
        /// <summary>
        /// SelectedValue is read-only here and is parsed from the text on each read, unlike
        /// Telerik's, which can also be set.
        /// </summary>
        public DateTime? SelectedValue => DateTime.TryParse(Text, out var value) ? value : null;
    }

    public class RadGridView : DataGrid
    {
        public bool ShowGroupPanel { get; set; }
    }

    public class GridViewDataColumn : DataGridTextColumn
    {
        public Binding DataMemberBinding { get => (Binding)Binding; set => Binding = value; }
        public bool IsSortable { get => CanUserSort; set => CanUserSort = value; }
        public TextAlignment TextAlignment { set => ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, value) } }; }
        public TextAlignment HeaderTextAlignment
        {
            set => HeaderStyle = new Style(typeof(DataGridColumnHeader)) { Setters = { new Setter(Control.HorizontalContentAlignmentProperty,
                value == TextAlignment.Right ? HorizontalAlignment.Right : value == TextAlignment.Center ? HorizontalAlignment.Center : HorizontalAlignment.Left) } };
        }
    }
}
