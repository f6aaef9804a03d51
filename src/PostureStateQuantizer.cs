using System;
using System.Collections.Generic;
using System.Linq;

namespace PostureMonitor
{
    /// <summary>
    /// Gathers posture states into slots of minGranularity, aligned on the clock, and gives one
    /// averaged state a slot, timed at the slot's start. Safe to use from several threads.
    /// </summary>
    public class PostureStateQuantizer
    {
        private class Slot
        {
            public PostureState First;
            public double QualitySum;
            public int Count;
        }

        private readonly TimeSpan minGranularity;
        private readonly SortedDictionary<DateTime, Slot> slots = new SortedDictionary<DateTime, Slot>();

        public PostureStateQuantizer(int? userId = null, TimeSpan minGranularity = default(TimeSpan))
        {
            UserId = userId;
            this.minGranularity = minGranularity;
        }

        public int? UserId { get; }

        public bool IsEmpty
        {
            get { lock (slots) return slots.Count == 0; }
        }

        public void Add(PostureState state)
        {
            DateTime slotStart = new DateTime(state.Time.Ticks - state.Time.Ticks % minGranularity.Ticks, state.Time.Kind);
            lock (slots)
            {
                Slot slot;
                if (!slots.TryGetValue(slotStart, out slot))
                {
                    slot = new Slot { First = state };
                    slots.Add(slotStart, slot);
                }
                slot.QualitySum += state.PostureQuality;
                slot.Count++;
            }
        }

        public void AddAll(IEnumerable<PostureState> states)
        {
            foreach (PostureState state in states) Add(state);
        }

        public PostureStateSeries<PostureState> GetCurrentSeries()
        {
            lock (slots)
            {
                return new PostureStateSeries<PostureState>(UserId, slots.Select(s =>
                    new PostureState(s.Key, s.Value.First.UserId, s.Value.First.FaceId, s.Value.QualitySum / s.Value.Count)));
            }
        }

        /// <summary>
        /// Hands out the series and empties the quantizer; null when it is empty.
        /// </summary>
        public PostureStateSeries<PostureState> ArchiveSeries()
        {
            lock (slots)
            {
                if (slots.Count == 0) return null;
                PostureStateSeries<PostureState> series = GetCurrentSeries();
                slots.Clear();
                return series;
            }
        }

        /// <summary>
        /// The start of the slot still filling, null when empty: the states before it are final.
        /// </summary>
        public DateTime? LastOpenStateTime()
        {
            lock (slots)
            {
                return slots.Count == 0 ? (DateTime?)null : slots.Keys.Last();
            }
        }
    }
}
