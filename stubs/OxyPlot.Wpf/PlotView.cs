// Stand-in for OxyPlot.Wpf (not served by NuGet), which renders OxyPlot charts: a plain PlotView
// that holds its model, series and axes and draws nothing. The colour conversions are real.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Media;
using OxyPlot.Axes;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }
        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();
        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

        public void InvalidatePlot(bool updateData = true)
        {
            // The updateData argument is ignored and only a WPF re-render of this empty control is
            // requested, unlike OxyPlot's PlotView, which updates its model and redraws the chart.
            InvalidateVisual();
        }
    }

    public abstract class Series : FrameworkElement
    {
        public IEnumerable ItemsSource { get; set; }
        public string YAxisKey { get; set; }
        public Color Color { get; set; }
    }

    public class LineSeries : Series
    {
        public bool Smooth { get; set; }
    }

    public abstract class Axis : FrameworkElement
    {
        public string Key { get; set; }
        public AxisPosition Position { get; set; }
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public double AbsoluteMinimum { get; set; } = double.MinValue;
        public double AbsoluteMaximum { get; set; } = double.MaxValue;
    }

    public class LinearAxis : Axis { }

    public class DateTimeAxis : Axis { }

    public static class ConverterExtensions
    {
        public static OxyColor ToOxyColor(this Color color)
        {
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static Color ToColor(this OxyColor color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
