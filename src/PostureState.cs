using System;
using SQLite.Net.Attributes;

namespace PostureMonitor
{
    /// <summary>
    /// One rating of a user's posture; the time is the key, so saving a state again replaces it.
    /// </summary>
    public class PostureState
    {
        private DateTime time;

        /// <summary>
        /// Local time; the database gives its ticks back without a kind.
        /// </summary>
        [PrimaryKey]
        public DateTime Time
        {
            get { return time; }
            set { time = DateTime.SpecifyKind(value, DateTimeKind.Local); }
        }

        public int? UserId { get; set; }
        public int? FaceId { get; set; }
        public double PostureQuality { get; set; }

        public PostureState() { }

        public PostureState(DateTime time, int? userId, int? faceId, double postureQuality)
        {
            Time = time;
            UserId = userId;
            FaceId = faceId;
            PostureQuality = postureQuality;
        }
    }
}
