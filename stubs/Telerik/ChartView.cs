// Stand-in for the third-party WPF control suite's charts (Telerik.Windows.Controls.ChartView): plain elements holding what the program sets and binds; they draw nothing.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.ChartView;

namespace Telerik.Windows.Controls.ChartView
{
    public class ChartPalette
    {
        public string Name { get; set; }
    }

    public static class ChartPalettes
    {
        /// <summary>
        /// Each palette here carries only its name and no colours, unlike Telerik's, whose palettes
        /// hold the fill and stroke brushes that colour the series.
        /// </summary>
        public static ChartPalette Arctic { get; } = new ChartPalette { Name = nameof(Arctic) };
        public static ChartPalette Autumn { get; } = new ChartPalette { Name = nameof(Autumn) };
        public static ChartPalette Cold { get; } = new ChartPalette { Name = nameof(Cold) };
        public static ChartPalette Flower { get; } = new ChartPalette { Name = nameof(Flower) };
        public static ChartPalette Forest { get; } = new ChartPalette { Name = nameof(Forest) };
        public static ChartPalette Grayscale { get; } = new ChartPalette { Name = nameof(Grayscale) };
        public static ChartPalette Green { get; } = new ChartPalette { Name = nameof(Green) };
        public static ChartPalette Ground { get; } = new ChartPalette { Name = nameof(Ground) };
        public static ChartPalette Lilac { get; } = new ChartPalette { Name = nameof(Lilac) };
        public static ChartPalette Natural { get; } = new ChartPalette { Name = nameof(Natural) };
        public static ChartPalette Pastel { get; } = new ChartPalette { Name = nameof(Pastel) };
        public static ChartPalette Rainbow { get; } = new ChartPalette { Name = nameof(Rainbow) };
        public static ChartPalette Spring { get; } = new ChartPalette { Name = nameof(Spring) };
        public static ChartPalette Summer { get; } = new ChartPalette { Name = nameof(Summer) };
        public static ChartPalette Warm { get; } = new ChartPalette { Name = nameof(Warm) };
    }

    public abstract class RadChartBase : ContentControl
    {
        public static readonly DependencyProperty PaletteProperty = DependencyProperty.Register(nameof(Palette), typeof(ChartPalette), typeof(RadChartBase));
        public static readonly DependencyProperty SeriesProviderProperty = DependencyProperty.Register(nameof(SeriesProvider), typeof(ChartSeriesProvider), typeof(RadChartBase));
        public ChartPalette Palette { get => (ChartPalette)GetValue(PaletteProperty); set => SetValue(PaletteProperty, value); }
        public ChartSeriesProvider SeriesProvider { get => (ChartSeriesProvider)GetValue(SeriesProviderProperty); set => SetValue(SeriesProviderProperty, value); }
    }

    // A Freezable set on a chart shares the chart's data context, so its Source binding resolves.
    public class ChartSeriesProvider : Freezable
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source), typeof(IEnumerable), typeof(ChartSeriesProvider));
        public IEnumerable Source { get => (IEnumerable)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public Collection<CategoricalSeriesDescriptor> SeriesDescriptors { get; } = new Collection<CategoricalSeriesDescriptor>();
        protected override Freezable CreateInstanceCore() => new ChartSeriesProvider();
    }

    public class CategoricalSeriesDescriptor
    {
        public string ItemsSourcePath { get; set; }
        public string CategoryPath { get; set; }
        public string ValuePath { get; set; }
        public Style Style { get; set; }
    }

    /// <summary>
    /// These axes are empty and take no settings, unlike Telerik's, which carry labels, ranges and
    /// ticks.
    /// </summary>
    public abstract class Axis { }
    public class CategoricalAxis : Axis { }
    public class LinearAxis : Axis { }
    public class PolarAxis : Axis { }
    public class CategoricalRadialAxis : Axis { }

    public class PieSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(PieSeries));
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public string ValueBinding { get; set; }
    }

    public class DoughnutSeries : PieSeries { }
    public class AreaSeries : Control { }
    public class BarSeries : Control { }
    public class LineSeries : Control { }
    public class SplineSeries : Control { }
    public class SplineAreaSeries : Control { }
    public class StepAreaSeries : Control { }
    public class StepLineSeries : Control { }
    public class RadarAreaSeries : Control { }
    public class RadarLineSeries : Control { }
}

namespace Telerik.Windows.Controls
{
    public class RadCartesianChart : RadChartBase
    {
        public Axis HorizontalAxis { get; set; }
        public Axis VerticalAxis { get; set; }
    }

    public class RadPolarChart : RadChartBase
    {
        public PolarAxis PolarAxis { get; set; }
        public Axis RadialAxis { get; set; }
    }

    public class RadPieChart : RadChartBase { }
}
