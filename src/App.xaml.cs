using System.Windows;

namespace PostureMonitor
{
    public partial class App : Application
    {
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Stops the camera and saves the open posture history before the database closes.
            PostureManager.Instance.Shutdown();
            PostureMonitor.Properties.Settings.Default.Save();
        }
    }
}
