using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Custom.Windows
{
    /// <summary>
    /// The warning window at the bottom right of the work area. Its methods may be called from any
    /// thread; they run on the window's own.
    /// </summary>
    public partial class PopUp : Window
    {
        private static readonly Duration FADE_DURATION = new Duration(TimeSpan.FromSeconds(0.5));

        public PopUp()
        {
            InitializeComponent();
        }

        public void FadeInWithText(string text, bool critical)
        {
            Dispatcher.InvokeAsync(() =>
            {
                MessageText.Text = text.TrimEnd();
                MessageText.Foreground = critical ? Brushes.Red : Brushes.White;
                Show();
                BeginAnimation(OpacityProperty, new DoubleAnimation(1, FADE_DURATION));
            });
        }

        public void FadeOut()
        {
            Dispatcher.InvokeAsync(() =>
            {
                var fadeOut = new DoubleAnimation(0, FADE_DURATION);
                // A fade-in started meanwhile keeps the window.
                fadeOut.Completed += (s, e) => { if (Opacity == 0) Hide(); };
                BeginAnimation(OpacityProperty, fadeOut);
            });
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Left = SystemParameters.WorkArea.Right - ActualWidth;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight;
        }
    }
}
