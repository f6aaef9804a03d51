/*
 * Builds the two daily history charts on this page. ComputeDailyData groups the current user's
 * posture state series by start date into DailyData records. Each record sums the time sat beyond
 * the warn and critical break intervals and averages quality through its own quantizer. DrawCharts
 * then posts one dispatcher callback per chart, and each callback builds a fresh PlotModel with a
 * day-based time axis and a value axis. CreateDailyDataSeries turns the sorted records into one
 * stem point per day. Charts are drawn when the page initializes, and redrawn while visible when
 * LastRecognizedUser changes.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;
using StemSeries = OxyPlot.Series.StemSeries;

namespace PostureMonitor
{
    public partial class History : System.Windows.Controls.Page
    {
        /// <summary>
        /// Per-day aggregate keyed by a series start date; it is created the first time that date
        /// is seen, and every later series with the same start date adds to it.
        /// </summary>
        public class DailyData
        {
            public DateTime Date;
            /// <summary>
            /// Both oversit totals accumulate over all series of the day; the oversit chart plots
            /// their sum in hours.
            /// </summary>
            public TimeSpan OversitWarn = TimeSpan.Zero;
            public TimeSpan OversitCritical = TimeSpan.Zero;
            /// <summary>
            /// Stays NaN until ComputeDailyData fills it from the quantizer after all of the day's
            /// series have been added.
            /// </summary>
            public double averageQuality = double.NaN;

            /// <summary>
            /// Each day owns a separate quantizer, so series from different days are never averaged
            /// together.
            /// </summary>
            public PostureStateQuantizer Quantizer = new PostureStateQuantizer(minGranularity: TimeSpan.FromMinutes(1));

            public DailyData(DateTime date)
            {
                Date = date;
            }
        }


        PostureManager postureManager = PostureManager.Instance;
        UserManager userManager = UserManager.Instance;

        public History()
        {
            InitializeComponent();

            // Register event handlers.
            userManager.PropertyChanged += HandleUserManagerPropertyChange;
        }

        /// <summary>
        /// Draws the first version of both charts; later redraws in this class come from the user
        /// change handler.
        /// </summary>
        private void Page_Initialized(object sender, EventArgs e)
        {
            DrawCharts();
        }

        private void HandleUserManagerPropertyChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A hidden page skips the redraw, so its charts keep the previous user's data until a
            // change arrives while it is visible.
            if (!IsVisible) { return; }

            if (e.PropertyName == nameof(userManager.LastRecognizedUser))
            {
                DrawCharts();
            }
        }

        /// <summary>
        /// The daily data is computed on the calling thread and captured by both callbacks, which
        /// run later on the charts' dispatchers. With no data the method returns early and both
        /// charts keep the model they already show.
        /// </summary>
        protected void DrawCharts()
        {
            var dailyData = ComputeDailyData();
            if (dailyData.Count == 0) { return; }

            QualityHistoryChart.Dispatcher.InvokeAsync(
                () =>
                {
                    lock (QualityHistoryChart)
                    {
                        var model = new PlotModel
                        {
                            PlotAreaBackground = OxyColors.White,
                            PlotAreaBorderColor = OxyColors.Silver,
                            TextColor = OxyColor.FromUInt32(0xFF606060)
                        };

                        double xStart = DateTimeAxis.ToDouble(dailyData.First().Date);
                        double xEnd = DateTimeAxis.ToDouble(dailyData.Last().Date);

                        // Initial view example: with data from day 0 to day 30, Minimum is max(day
                        // 0, day 15) - 1 = day 14 and Maximum is day 31, while panning reaches day
                        // -1 to day 31. With only 3 days of data, Minimum becomes day -1, so the
                        // whole range is visible.
                        var xAxis = new DateTimeAxis()
                        {
                            Position = AxisPosition.Bottom,
                            IntervalType = DateTimeIntervalType.Days,

                            // AbsoluteMinimum/Maximum constraint pan and zoom beyond specified values.
                            AbsoluteMinimum = xStart - 1,  // Minus 1-day to show dayBar entirely.
                            AbsoluteMaximum = xEnd + 1,  // Plus 1-day to allow entire endDayBar to show.

                            // Minimum/Maximum specify the initial view.
                            Minimum = Math.Max(xStart, DateTimeAxis.ToDouble(dailyData.Last().Date.AddDays(-15))) - 1,  // Minus 1-day to show dayBar entirely.
                            Maximum = xEnd + 1,

                            MinimumRange = 7,  // Zoom-in limit.

                            MinimumPadding = 0.1,
                            MaximumPadding = 0.1,

                            MajorStep = 1,  // One tick-mark every 1 days.
                            MajorGridlineStyle = LineStyle.None,
                            MajorGridlineColor = OxyColors.WhiteSmoke,
                            MajorGridlineThickness = 1,

                            AxislineColor = OxyColors.Silver,

                            IntervalLength = 7 * 4,  // Less-dense tick-marks.. This value is in device-independent pixels.

                            MinorStep = 1,
                            MinorIntervalType = DateTimeIntervalType.Days,
                            MinorGridlineStyle = LineStyle.None,
                            MinorGridlineColor = OxyColors.WhiteSmoke,
                            MinorGridlineThickness = 0.5,

                            StringFormat = "M/dd",

                            IsPanEnabled = true,
                            IsZoomEnabled = false
                        };
                        model.Axes.Add(xAxis);

                        // Quality uses a fixed -3 to 100 percent scale with pan and zoom off, so a
                        // day whose quality is 0 is drawn above the bottom edge.
                        var yAxisPostureQuality = new OxyPlot.Axes.LinearAxis()
                        {
                            Key = "PostureQuality",
                            Position = AxisPosition.Left,

                            Minimum = -3,
                            Maximum = 100,
                            AbsoluteMinimum = -3,
                            AbsoluteMaximum = 100,

                            AxislineColor = OxyColors.Silver,

                            MajorStep = 50,
                            MinorStep = 10,
                            IntervalLength = 20,  // In device-independent pixels.

                            MinimumPadding = 0.3,
                            MaximumPadding = 0.3,

                            MajorGridlineStyle = LineStyle.None,
                            MajorGridlineColor = OxyColors.WhiteSmoke,
                            MajorGridlineThickness = 1.0,

                            MinorGridlineStyle = LineStyle.None,
                            MinorGridlineColor = OxyColors.WhiteSmoke,
                            MinorGridlineThickness = 0.5,

                            Unit = "%",

                            IsZoomEnabled = false,
                            IsPanEnabled = false
                        };
                        model.Axes.Add(yAxisPostureQuality);

                        // The key must equal the axis Key above for the stems to use the quality
                        // axis. CreateDailyDataSeries returns null only for empty input, which
                        // DrawCharts already excluded.
                        var postureSeriesAvg = CreateDailyDataSeries("PostureQuality", dailyData, (dd) => dd.averageQuality, Colors.MediumSeaGreen);
                        if (postureSeriesAvg != null) { model.Series.Add(postureSeriesAvg); }
                        

                        // The new model replaces the old one entirely; InvalidatePlot(true) makes
                        // the view refresh its data before redrawing.
                        QualityHistoryChart.Model = model;
                        QualityHistoryChart.InvalidatePlot(true);
                    }
                }
            );

            // Same construction as the quality chart, from the same captured dailyData and with
            // identical time-axis settings, but with a value axis in hours.
            OversitHistoryChart.Dispatcher.InvokeAsync(
                () => {
                    lock (OversitHistoryChart)
                    {
                        var model = new PlotModel
                        {
                            PlotAreaBackground = OxyColors.White,
                            PlotAreaBorderColor = OxyColors.Silver,
                            TextColor = OxyColor.FromUInt32(0xFF606060)
                        };

                        double xStart = DateTimeAxis.ToDouble(dailyData.First().Date);
                        double xEnd = DateTimeAxis.ToDouble(dailyData.Last().Date);

                        var xAxis = new DateTimeAxis()
                        {
                            Position = AxisPosition.Bottom,
                            IntervalType = DateTimeIntervalType.Days,

                            // AbsoluteMinimum/Maximum constraint pan and zoom beyond specified values.
                            AbsoluteMinimum = xStart - 1,  // Minus 1-day to show dayBar entirely.
                            AbsoluteMaximum = xEnd + 1,  // Plus 1-day to allow entire endDayBar to show.

                            // Minimum/Maximum specify the initial view.
                            Minimum = Math.Max(xStart, DateTimeAxis.ToDouble(dailyData.Last().Date.AddDays(-15))) - 1,  // Minus 1-day to show dayBar entirely.
                            Maximum = xEnd + 1,

                            MinimumRange = 7,  // Zoom-in limit.

                            MinimumPadding = 0.1,
                            MaximumPadding = 0.1,

                            MajorStep = 1,  // One tick-mark every 1 days.
                            MajorGridlineStyle = LineStyle.None,
                            MajorGridlineColor = OxyColors.WhiteSmoke,
                            MajorGridlineThickness = 1,

                            AxislineColor = OxyColors.Silver,

                            IntervalLength = 7 * 4,  // Less-dense tick-marks.. This value is in device-independent pixels.

                            MinorStep = 1,
                            MinorIntervalType = DateTimeIntervalType.Days,
                            MinorGridlineStyle = LineStyle.None,
                            MinorGridlineColor = OxyColors.WhiteSmoke,
                            MinorGridlineThickness = 0.5,

                            StringFormat = "M/dd",

                            IsPanEnabled = true,
                            IsZoomEnabled = false
                        };
                        model.Axes.Add(xAxis);

                        // The initial view spans -0.3 to 8.3 hours; unlike the quality axis, only
                        // the lower bound is absolute.
                        var yAxisOversitTime = new OxyPlot.Axes.LinearAxis()
                        {
                            Key = "OversitTime",
                            Position = AxisPosition.Left,

                            Minimum = -0.3,
                            Maximum = 8.3,
                            AbsoluteMinimum = -1,

                            AxislineColor = OxyColors.Silver,

                            MajorStep = 4,
                            MinorStep = 1,
                            IntervalLength = 20,  // In device-independent pixels.

                            MinimumPadding = 0.3,
                            MaximumPadding = 0.3,

                            MajorGridlineStyle = LineStyle.None,
                            MajorGridlineColor = OxyColors.WhiteSmoke,
                            MajorGridlineThickness = 1.0,

                            MinorGridlineStyle = LineStyle.None,
                            MinorGridlineColor = OxyColors.WhiteSmoke,
                            MinorGridlineThickness = 0.5,

                            Unit = "hr",

                            IsZoomEnabled = false,
                            IsPanEnabled = false
                        };
                        model.Axes.Add(yAxisOversitTime);

                        // Plots the day's total oversit in hours. Example: 40 minutes critical
                        // plus 30 minutes warn gives 70/60 ≈ 1.17.
                        var oversitTimeSeries = CreateDailyDataSeries("OversitTime", dailyData, (dd) => dd.OversitWarn.TotalHours + dd.OversitCritical.TotalHours, Color.Multiply(Colors.Red, 0.6f));
                        if (oversitTimeSeries != null) { model.Series.Add(oversitTimeSeries); }

                        OversitHistoryChart.Model = model;
                        OversitHistoryChart.InvalidatePlot(true);
                    }
                }
            );
        }

        /// <summary>
        /// Series are booked wholly under their StartDate. The current user's warn and critical
        /// intervals are read on every call, so changing them reshapes the whole history on the
        /// next redraw.
        /// </summary>
        private ICollection<DailyData> ComputeDailyData()
        {
            TimeSpan warnDuration = userManager.CurrentUserSettings.BreakWarnInterval;
            TimeSpan critDuration = userManager.CurrentUserSettings.BreakCriticalInterval;

            var dailyDataMap = new SortedDictionary<DateTime, DailyData>();
            foreach (IPostureStateSeries dailyPostureSeries in postureManager.GetAllCurrentUserStateSeries())
            {
                // Empty series are skipped because their StartDate and Duration carry no value.
                if (dailyPostureSeries.IsEmpty) { continue; }

                DateTime startDate = dailyPostureSeries.StartDate.Value;
                TimeSpan remainder = dailyPostureSeries.Duration.Value;

                DailyData dailyData;
                if (!dailyDataMap.TryGetValue(startDate, out dailyData))
                {
                    dailyData = new DailyData(startDate);
                    dailyDataMap.Add(startDate, dailyData);
                }

                // The excess over critical is booked as critical and the remainder clamped to
                // critical; then any excess over warn is booked as warn. With warn 30 and critical
                // 60 minutes: 100 min gives 40 critical plus 30 warn, 45 min gives 15 warn, and 20
                // min gives nothing. If critical were shorter than warn, the clamp leaves nothing
                // above warn.
                if (remainder > critDuration)
                {
                    dailyData.OversitCritical += (remainder - critDuration);
                    remainder = critDuration;
                }
                if (remainder > warnDuration) { dailyData.OversitWarn += (remainder - warnDuration); }

                // The average is taken only after the loop, once every series of the day has been
                // added.
                dailyData.Quantizer.AddAll(dailyPostureSeries);
            }

            foreach (DailyData dailyData in dailyDataMap.Values)
            {
                dailyData.averageQuality = dailyData.Quantizer.GetCurrentSeries().CalcAverageQuality();
            }

            // SortedDictionary values enumerate by ascending date. DrawCharts relies on that order
            // for First and Last, and CreateDailyDataSeries for point order.
            return dailyDataMap.Values;
        }

        protected StemSeries CreateDailyDataSeries(string yAxisKey, ICollection<DailyData> dailyData, Func<DailyData, double> valueFunc, Color color)
        {
            if (dailyData.Count == 0) { return null; }

            var result = new StemSeries()
            {
                YAxisKey = yAxisKey,

                Color = color.ToOxyColor(),
                MarkerFill = color.ToOxyColor(),
                MarkerSize = 4,
                MarkerStroke = OxyColors.White,
                MarkerStrokeThickness = 1.5,
                MarkerType = MarkerType.Circle,
            };

            foreach (DailyData dd in dailyData)
            {
                double outputValue = valueFunc(dd);

                result.Points.Add(
                    new DataPoint(
                        DateTimeAxis.ToDouble(dd.Date),
                        outputValue
                    )
                );
            }

            return result;
        }
    }
}
