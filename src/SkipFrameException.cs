using System;

namespace PostureMonitor
{
    /// <summary>
    /// A camera frame that can't be processed, such as an expired sample; the stream goes on.
    /// </summary>
    public class SkipFrameException : Exception
    {
        public SkipFrameException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
