/*
 * Callback signature that hands a ProcessingFrame to its handlers.
 */
namespace PostureMonitor
{
    public delegate void PostureAnalyzedEvent(ProcessingFrame processingFrame);
}
