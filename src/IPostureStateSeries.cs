/*
 * Read-only contract for an enumerable sequence of PostureState values tied to an optional user,
 * exposing nullable time bounds, whole and recent quality averages, and OxyPlot data points.
 */
using OxyPlot;
using System;
using System.Collections.Generic;

namespace PostureMonitor
{
    public interface IPostureStateSeries : IEnumerable<PostureState>
    {
        int? UserId { get; }
        bool IsEmpty { get; }
        DateTime? StartTime { get; }
        DateTime? EndTime { get; }
        TimeSpan? Duration { get; }
        DateTime? StartDate { get; }
        double CalcAverageQuality();
        double CalcRecentAverageQuality(TimeSpan timeSpan);
        IEnumerable<DataPoint> OxyPlotDataPoints { get; }
    }
}
