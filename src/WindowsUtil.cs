using Microsoft.Win32;

namespace PostureMonitor
{
    static class WindowsUtil
    {
        /// <summary>
        /// The value under the key of baseKey, or null when the key or the value is missing.
        /// </summary>
        public static object ReadValueFromRegistry(RegistryKey baseKey, string keyName, string valueName)
        {
            using (RegistryKey key = baseKey.OpenSubKey(keyName))
            {
                return key?.GetValue(valueName);
            }
        }
    }
}
