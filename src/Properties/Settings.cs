using System.Configuration;

namespace PostureMonitor.Properties
{
    /// <summary>
    /// The user's settings, saved on exit (App.Application_Exit).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The last recognised user, restored at the next start.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int LastUserId
        {
            get { return (int)this["LastUserId"]; }
            set { this["LastUserId"] = value; }
        }
    }
}
