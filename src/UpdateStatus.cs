/*
 * Internal enum of three states; its default value is current, the first member.
 */
namespace PostureMonitor
{
    internal enum UpdateStatus
    {
        current,
        old,
        expired
    }
}
