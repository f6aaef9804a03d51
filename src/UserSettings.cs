using System;

namespace PostureMonitor
{
    /// <summary>
    /// A user's intervals for the break and posture warnings.
    /// </summary>
    public class UserSettings
    {
        /// <summary>Sitting longer than this without a break warns.</summary>
        public TimeSpan BreakWarnInterval { get; set; } = TimeSpan.FromMinutes(50);
        /// <summary>Sitting longer than this without a break warns critically.</summary>
        public TimeSpan BreakCriticalInterval { get; set; } = TimeSpan.FromMinutes(90);
        /// <summary>The span whose average posture decides a posture warning.</summary>
        public TimeSpan SlouchWarnTime { get; set; } = TimeSpan.FromMinutes(1);
        /// <summary>Away at least this long counts as a break.</summary>
        public TimeSpan MinBreakTime { get; set; } = TimeSpan.FromMinutes(5);
    }
}
