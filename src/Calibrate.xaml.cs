/*
 * A page whose button runs the shared register-and-calibrate flow without forcing the user dialog
 * or a new user, and names the calibrated user in a brief popup.
 */
using System.Windows;

namespace PostureMonitor
{
    public partial class Calibrate : System.Windows.Controls.Page
    {
        public Calibrate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The same as the tray's Quick Calibrate.
        /// </summary>
        private async void CalibrateButton_Click(object sender, RoutedEventArgs e)
        {
            User user = await PostureManager.Instance.RegisterAndCalibrate("An unrecognized face has been detected.", forceUserDialog: false, forceNewUser: false);
            // A null user means the flow returned no user, so no popup is flashed.
            if (user != null)
            {
                new FadingPopupControl().FlashPopup("Calibrated user " + user.Name);
            }
        }
    }
}
