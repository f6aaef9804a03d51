/*
 * Holds one user's posture states sorted by time and offers summaries over them, OxyPlot points
 * for charting, and a split into continuous runs. The constructor copies and sorts the given
 * states once. Every member that uses time relies on that sort: states[0] is the earliest and the
 * last element is the latest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;

namespace PostureMonitor
{
    /// <summary>
    /// Posture states ordered by time.
    /// </summary>
    public class PostureStateSeries<T> : IPostureStateSeries where T : PostureState
    {
        private readonly List<T> states;

        public PostureStateSeries(int? userId, IEnumerable<T> states)
        {
            UserId = userId;
            this.states = states.OrderBy(s => s.Time).ToList();
        }

        public int? UserId { get; }
        public bool IsEmpty => states.Count == 0;
        public DateTime? StartTime => IsEmpty ? (DateTime?)null : states[0].Time;
        public DateTime? EndTime => IsEmpty ? (DateTime?)null : states[states.Count - 1].Time;
        /// <summary>
        /// Null when the series is empty, because subtracting null nullable times gives null.
        /// </summary>
        public TimeSpan? Duration => EndTime - StartTime;
        public DateTime? StartDate => StartTime?.Date;

        public double CalcAverageQuality()
        {
            return IsEmpty ? double.NaN : states.Average(s => s.PostureQuality);
        }

        public double CalcRecentAverageQuality(TimeSpan timeSpan)
        {
            if (IsEmpty) return double.NaN;
            // Only states at or after the series' end minus timeSpan count. For example, an end of
            // 10:05 and a 1-minute span average the states from 10:04 on, the end state included.
            DateTime from = EndTime.Value - timeSpan;
            return states.Where(s => s.Time >= from).Average(s => s.PostureQuality);
        }

        public IEnumerable<DataPoint> OxyPlotDataPoints => states.Select(s => new DataPoint(DateTimeAxis.ToDouble(s.Time), s.PostureQuality));

        /// <summary>
        /// Splits the series wherever two states are further apart than minBreakTime or the user
        /// changes; each part carries its states' user.
        /// </summary>
        public List<IPostureStateSeries> BreakIntoContinuousSeries(TimeSpan minBreakTime)
        {
            var result = new List<IPostureStateSeries>();
            int start = 0;
            // Letting i reach Count lets the same branch close the final run.
            for (int i = 1; i <= states.Count; i++)
            {
                if (i == states.Count || states[i].Time - states[i - 1].Time > minBreakTime || states[i].UserId != states[i - 1].UserId)
                {
                    // For example, states at 10:00, 10:01 and 10:10 with a 5-minute break: at i=2
                    // the 9-minute gap closes the range [0,2), and at i=3 the end closes [2,3).
                    result.Add(new PostureStateSeries<T>(states[start].UserId, states.GetRange(start, i - start)));
                    start = i;
                }
            }
            return result;
        }

        public IEnumerator<PostureState> GetEnumerator()
        {
            return states.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
