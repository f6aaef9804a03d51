/*
 * Main window code-behind that ties startup, the tray icon and the menu to the shared singleton
 * managers. On load it shows the version, runs the install and update checks and subscribes to
 * user changes. It then opens either the overview page or, when there are no users, the welcome
 * wizard. PostureManager is initialised after that, and monitoring starts at once only if users
 * exist. Closing the window hides it to the tray once the analyzer is calibrated and otherwise
 * shuts the application down, while the start, stop and calibration menu items hand off to
 * PostureManager.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Media.Animation;

namespace PostureMonitor
{
    public partial class MainWindow
    {
        private ApplicationManager applicationManager = ApplicationManager.Instance;
        private PostureManager postureManager = PostureManager.Instance;
        private PostureAnalyzer postureAnalyzer = PostureAnalyzer.Instance;
        private UserManager userManager = UserManager.Instance;

        private readonly DoubleAnimation fadeInAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1));

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            VersionLabel.Content = "v" + applicationManager.GetCurrentVersion();
            applicationManager.CheckInstall();
            applicationManager.CheckUpdate(false);

            // Subscribing before Init means any LastUser change raised during Init already reaches
            // the user panel.
            userManager.PropertyChanged += HandleUserManagerPropertyChange;
            userManager.Init();
            if (userManager.HasUsers)
            {
                frame.Source = new Uri("/Overview.xaml", UriKind.Relative);
                // Contains matches anywhere in the full command line, including the executable
                // path. With "-start" the window goes straight to the tray.
                if (Environment.CommandLine.Contains("-start"))
                {
                    MinimizeWindow();
                }
            }
            else
            {
                RunWelcomeWizard();
            }

            // Init runs in both branches, so the frame and timer handlers and the popups exist
            // even while the welcome wizard is showing.
            postureManager.Init();

            if (userManager.HasUsers)
            {
                await postureManager.Start();
            }
        }

        private void HandleUserManagerPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "LastUser")
            {
                User user = userManager.LastUser;
                // PropertyChanged may arrive off the UI thread, so the controls are updated
                // through the Dispatcher. The user is read first so the panel shows the value from
                // this change. A null user shows "unrecognized user" and clears the picture.
                Dispatcher.InvokeAsync(() =>
                {
                    UserNameTextBlock.Text = user?.Name ?? "unrecognized user";
                    UserImage.Source = user?.Picture?.ToBitmapSource();
                    UserPanel.Visibility = Visibility.Visible;
                });
            }
        }

        public void RunWelcomeWizard()
        {
            frame.Source = new Uri("/Welcome.xaml", UriKind.Relative);
            // The user panel stays collapsed until a LastUser change makes it visible again.
            UserPanel.Visibility = Visibility.Collapsed;
        }

        private async void ActiveMonitoringToggle_Checked(object sender, RoutedEventArgs e)
        {
            await postureManager.Start();
        }

        private async void ActiveMonitoringToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            await postureManager.Stop();
        }

        public void RestoreWindow()
        {
            // Undoes MinimizeWindow: the window is shown again, returns to the taskbar and is
            // brought to the front.
            Show();
            ShowInTaskbar = true;
            Activate();
        }

        public void MinimizeWindow()
        {
            // Hiding from the taskbar as well leaves only the tray icon as the way back to the
            // window.
            ShowInTaskbar = false;
            Hide();
        }

        private void TaskbarIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            RestoreWindow();
        }

        private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RestoreWindow();
        }

        private async void StartMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await postureManager.Start();
        }

        private async void StopMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await postureManager.Stop();
        }

        private void CalibrationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Navigate, unlike setting Source, raises frame_Navigating, which keeps the menu
            // visible for the calibration page.
            frame.Navigate(new Uri("/Calibrate.xaml", UriKind.Relative));
            RestoreWindow();
        }

        private async void QuickCalibrateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The selection dialog opens only for an unknown face, and the user is calibrated from
            // the analyzer's last frame. The popup appears only when a user comes back.
            User user = await postureManager.RegisterAndCalibrate("An unrecognized face has been detected.", forceUserDialog: false, forceNewUser: false);
            if (user != null)
            {
                new FadingPopupControl((Window)null).FlashPopup("Calibrated user " + user.Name);
            }
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Once calibrated, the close button cancels the close and hides the window to the
            // tray. Monitoring keeps running until Exit is used.
            if (postureAnalyzer.IsCalibrated)
            {
                e.Cancel = true;
                MinimizeWindow();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        private void frame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Convert.ToString turns a null Source into an empty string, so the menu is shown in
            // that case.
            if (Convert.ToString(frame.Source).EndsWith("Welcome.xaml"))
            {
                Menu.Visibility = Visibility.Hidden;
            }
            else
            {
                Menu.Visibility = Visibility.Visible;
            }
        }

        private async void UserPanel_Click(object sender, RoutedEventArgs e)
        {
            // forceUserDialog opens the selection dialog even for a recognized face, and calibrate
            // false only switches the user without recalibrating.
            User user = await postureManager.RegisterAndCalibrate(null, forceUserDialog: true, forceNewUser: false, calibrate: false);
            if (user != null)
            {
                new FadingPopupControl().FlashPopup("Selected user " + user.Name);
            }
        }

        private void UpdateCheckMenuItem_Click(object sender, RoutedEventArgs e)
        {
            applicationManager.CheckUpdate(true);
        }
    }
}
