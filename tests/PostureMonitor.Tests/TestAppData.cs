using System;
using System.IO;
using Xunit;

namespace PostureMonitor.Tests
{
    /// <summary>
    /// Points the program's ApplicationData folder at a new temporary one, before Db or the face
    /// database first use it.
    /// </summary>
    static class TestAppData
    {
        public static readonly string Folder = Create();

        private static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), "PostureMonitorTests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Assert.Equal(folder, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            return folder;
        }
    }
}
