/*
 * Shows the about page and fills its version text after the XAML loads.
 */
namespace PostureMonitor
{
    public partial class About : System.Windows.Controls.Page
    {
        public About()
        {
            InitializeComponent();
            VersionText.Text = "Version " + ApplicationManager.Instance.GetCurrentVersion();
        }
    }
}
