using System;
using System.Windows;

namespace PostureMonitor
{
    public partial class Welcome : System.Windows.Controls.Page
    {
        public Welcome()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates and calibrates the first user, then shows the overview.
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            User user = await PostureManager.Instance.RegisterAndCalibrate("Welcome! Please enter your name.", forceUserDialog: true, forceNewUser: true);
            if (user != null)
            {
                // Set on the frame itself, so its Navigating handler sees the overview and shows the menu.
                ((MainWindow)Application.Current.MainWindow).frame.Source = new Uri("/Overview.xaml", UriKind.Relative);
            }
        }
    }
}
