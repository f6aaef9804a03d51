/*
 * Draws the live posture chart. Overview collects the current user's archived posture series that
 * started within the last 16 hours, plus the current series, and adds each as a smoothed line.
 * DurationColorValueConverter colors each line by comparing the series' length with the user's
 * break intervals. The time axis is then sized to run from the earliest drawn series to now.
 * Redraws happen on page initialization and, while visible, on PostureManager data updates and
 * LastRecognizedUser changes; all drawing is posted to the chart's dispatcher.
 */
using System;
using System.Linq;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using System.ComponentModel;
using OxyPlot.Wpf;
using System.Windows;
using System.Windows.Data;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;
using LineSeries = OxyPlot.Wpf.LineSeries;

namespace PostureMonitor
{
    /// <summary>
    /// Converts a PostureState's duration into a color value based on current user settings.
    /// </summary>
    public class DurationColorValueConverter : IValueConverter
    {
        // Parameters: duration (TimeSpan) -> Brush or Color

        static readonly SolidColorBrush neutralBrush = new SolidColorBrush(OxyColor.FromUInt32(0xFF606060).ToColor());
        /// <summary>
        /// The threshold brushes are static and shared by every converter instance and every series
        /// colored from them.
        /// </summary>
        static readonly SolidColorBrush redBrush = new SolidColorBrush(OxyColor.FromHsv(0, 0.6667, 0.75).ToColor());
        static readonly SolidColorBrush orangeBrush = new SolidColorBrush(OxyColor.FromHsv(0.1666, 0.6667, 0.75).ToColor());
        static readonly SolidColorBrush greenBrush = new SolidColorBrush(OxyColor.FromHsv(0.3333, 0.6667, 0.75).ToColor());

        /// <summary>
        /// Critical is tested first, so a duration beyond both intervals gets redBrush. Comparisons
        /// are strict, so a duration equal to a threshold falls to the next brush. With warn 30 and
        /// critical 60 minutes: 90 min gives redBrush, 60 min orangeBrush, 30 min greenBrush.
        /// </summary>
        public SolidColorBrush ConvertToBrush(TimeSpan duration)
        {
            if (duration > UserManager.Instance.CurrentUserSettings.BreakCriticalInterval) { return redBrush; }
            if (duration > UserManager.Instance.CurrentUserSettings.BreakWarnInterval) { return orangeBrush; }
            return greenBrush;
        }

        public Color ConvertToColor(TimeSpan duration)
        {
            return ConvertToBrush(duration).Color;
        }

        /// <summary>
        /// Accepts null or a boxed TimeSpan, with a target type of exactly Brush or Color; null
        /// maps to neutralBrush. Any other input or target type throws.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // if input NOT TimeSpan OR NULL, then it's not in the conversion set.
            if (value == null || value is TimeSpan?)
            {
                // if output NOT Brush OR Color, then it's not in the conversion set.
                if (targetType == typeof(Brush) || targetType == typeof(Color))
                {
                    SolidColorBrush result = neutralBrush;
                    if(value != null)
                    {
                        result = ConvertToBrush((TimeSpan)value);
                    }

                    // Both target types use the same brush; for Color only its color is returned.
                    if (targetType == typeof(Brush)) { return result; }
                    return result.Color;
                }
            }
            throw new InvalidOperationException("DurationColorValueConverter can only convert from TimeSpan to Color.");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }


    public partial class Overview : System.Windows.Controls.Page
    {
        /// <summary>
        /// One shared converter serves every series this page creates.
        /// </summary>
        private static readonly DurationColorValueConverter durationColorValueConverter = new DurationColorValueConverter();

        /// <summary>
        /// Archived series that started more than 16 hours ago are left out, and archived series
        /// shorter than one minute are skipped. The current series is drawn at any length as long
        /// as it is not empty.
        /// </summary>
        private static readonly TimeSpan MAX_SERIES_AGE = TimeSpan.FromHours(16);
        private static readonly TimeSpan MIN_SERIES_TIME = TimeSpan.FromMinutes(1);

        PostureManager postureManager = PostureManager.Instance;
        UserManager userManager = UserManager.Instance;

        public Overview()
        {
            InitializeComponent();

            postureManager.OnDataUpdateEvent += HandleDataUpdate;

            userManager.PropertyChanged += HandleUserManagerPropertyChange;
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            // Draw chart
            DrawChart();
        }

        protected void HandleDataUpdate()
        {
            // Queues no drawing once the dispatcher is shutting down.
            if (IsVisible && Dispatcher.HasShutdownStarted == false)
            {
                DrawChart();
            }
        }

        private void HandleUserManagerPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            if (!IsVisible) { return; }

            if (e.PropertyName == nameof(userManager.LastRecognizedUser))
            {
                // Routed through HandleDataUpdate so a user change gets the same shutdown check as
                // a data update.
                HandleDataUpdate();
            }
        }

        protected void DrawChart()
        {
            Chart.Dispatcher.InvokeAsync(
                () =>
                {
                    // This method clears the 'Chart' series and concurrently draws a new series, causing interleaved invalidations of the same vertices, leading to subtle Tessellator exceptions. The lock() solves this issue.
                    lock (Chart)
                    {
                        Chart.Series.Clear();

                        // Now is read once so every limit uses the same instant. The earliest time
                        // starts one minute back, giving the axis a nonzero span even with no
                        // series, and is pulled back to the start of each drawn series.
                        DateTime latestAllowableSeriesTime = DateTime.Now;
                        DateTime earliestAllowableSeriesTime = latestAllowableSeriesTime.AddMinutes(-1);
                        DateTime earliestAllowableSeriesStartTime = latestAllowableSeriesTime - MAX_SERIES_AGE;
                        foreach (IPostureStateSeries postureStateHistorySeries in postureManager.GetCurrentUserStateSeriesArchive())
                        {
                            if (postureStateHistorySeries.IsEmpty) { continue; }

                            var postureStateHistorySeriesStartTime = postureStateHistorySeries.StartTime.Value;
                            // Only the start time is tested, so a series that began within the
                            // window is included whatever its end.
                            if (postureStateHistorySeriesStartTime > earliestAllowableSeriesStartTime)
                            {
                                LineSeries postureSeries = CreatePostureLineSeries(postureStateHistorySeries, MIN_SERIES_TIME);
                                if (postureSeries != null)
                                {
                                    Chart.Series.Add(postureSeries);
                                    // Only series that produce a line widen the range, so skipped
                                    // short series do not stretch it.
                                    if (postureStateHistorySeriesStartTime < earliestAllowableSeriesTime) { earliestAllowableSeriesTime = postureStateHistorySeriesStartTime; }
                                }
                            }
                        }

                        IPostureStateSeries postureStateSeries = postureManager.GetCurrentSeries();
                        LineSeries currentPostureSeries = CreatePostureLineSeries(postureStateSeries, TimeSpan.Zero);
                        if (currentPostureSeries != null)
                        {
                            Chart.Series.Add(currentPostureSeries);
                            // StartTime has a value here because a non-null line implies a
                            // non-empty series.
                            if (postureStateSeries.StartTime < earliestAllowableSeriesTime) { earliestAllowableSeriesTime = postureStateSeries.StartTime.Value; }
                        }

                        double min = DateTimeAxis.ToDouble(earliestAllowableSeriesTime);
                        double max = DateTimeAxis.ToDouble(latestAllowableSeriesTime);

                        TimeAxis.AbsoluteMinimum = min;
                        TimeAxis.AbsoluteMaximum = max;

                        // The initial view shows the last two hours, or less when the data is
                        // younger. Example: an earliest start 5 hours ago gives AbsoluteMinimum
                        // now-5h and Minimum now-2h; an earliest start 30 minutes ago puts both at
                        // now-30min.
                        var defaultMin = DateTimeAxis.ToDouble(latestAllowableSeriesTime - TimeSpan.FromHours(2));
                        TimeAxis.Minimum = Math.Max(TimeAxis.AbsoluteMinimum, defaultMin);

                        TimeAxis.Maximum = TimeAxis.AbsoluteMaximum;

                        Chart.InvalidatePlot(true);
                    }
                }
            );
        }

        /// <summary>
        /// This must be called in a Dispatcher.InvokeAsync callback!
        /// </summary>
        protected LineSeries CreatePostureLineSeries(IPostureStateSeries postureStateSeries, TimeSpan minSeriesTime)
        {
            // Returns null for an empty series or one shorter than minSeriesTime. The color is
            // fixed from the duration at creation, while ItemsSource takes the series' data points
            // directly.
            if (postureStateSeries.IsEmpty) { return null; }

            TimeSpan originalDuration = postureStateSeries.Duration.Value;
            if (originalDuration < minSeriesTime) { return null; }

            // Convert TimeSpan -in-> Color using durationColorValueConverter.
            LineSeries result = new LineSeries()
            {
                ItemsSource = postureStateSeries.OxyPlotDataPoints,

                YAxisKey = "PostureQuality",

                Color = durationColorValueConverter.ConvertToColor(originalDuration),
                Smooth = true,
            };

            return result;
        }
    }
}
