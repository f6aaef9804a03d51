/*
 * A page that shows the current user's four warning intervals as minutes. On save it parses all
 * four boxes, writes them into that user's settings and stores the user. No setting changes unless
 * every box parses.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PostureMonitor
{
    /// <summary>
    /// The current user's warning intervals, in minutes.
    /// </summary>
    public partial class Settings : Page
    {
        private readonly UserManager userManager = UserManager.Instance;

        public Settings()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            UserSettings settings = userManager.CurrentUserSettings;
            // TotalMinutes can be fractional. For example, 90 seconds shows as 1.5.
            BreakWarnTextBox.Text = settings.BreakWarnInterval.TotalMinutes.ToString();
            BreakCriticalTextBox.Text = settings.BreakCriticalInterval.TotalMinutes.ToString();
            SlouchWarnTextBox.Text = settings.SlouchWarnTime.TotalMinutes.ToString();
            MinBreakTextBox.Text = settings.MinBreakTime.TotalMinutes.ToString();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            double breakWarn, breakCritical, slouchWarn, minBreak;
            // Display and parsing both use the current culture, so the decimal separator shown
            // here is the one accepted on save.
            if (!double.TryParse(BreakWarnTextBox.Text, out breakWarn) || !double.TryParse(BreakCriticalTextBox.Text, out breakCritical) ||
                !double.TryParse(SlouchWarnTextBox.Text, out slouchWarn) || !double.TryParse(MinBreakTextBox.Text, out minBreak))
            {
                MessageBox.Show("Please enter each interval as a number of minutes.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The values go into the object that CurrentUserSettings returns and are stored
            // through SaveCurrentUser.
            UserSettings settings = userManager.CurrentUserSettings;
            settings.BreakWarnInterval = TimeSpan.FromMinutes(breakWarn);
            settings.BreakCriticalInterval = TimeSpan.FromMinutes(breakCritical);
            settings.SlouchWarnTime = TimeSpan.FromMinutes(slouchWarn);
            settings.MinBreakTime = TimeSpan.FromMinutes(minBreak);
            userManager.SaveCurrentUser();
            new FadingPopupControl().FlashPopup("Settings saved");
        }
    }
}
