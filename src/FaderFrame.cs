/*
 * A navigation frame that fades its opacity from 0 to 1 over 0.4 seconds each time its content
 * changes.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PostureMonitor
{
    /// <summary>
    /// A Frame that fades each new page in.
    /// </summary>
    public class FaderFrame : Frame
    {
        private readonly DoubleAnimation fadeInAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4));

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            // Each change restarts the one animation from 0 and replaces any fade still running.
            BeginAnimation(OpacityProperty, fadeInAnimation);
        }
    }
}
