using System;
using System.IO;

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// A temporary install root with v_0.1.17.0 holding TormeDor.exe (built here) and the stand-in main application.
    /// The config points the update platform and Rollbar at the given addresses, by default at a closed port.
    /// </summary>
    internal sealed class Install : IDisposable
    {
        public const string ClosedAddress = "http://127.0.0.1:1";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "TormeDor.Tests", Guid.NewGuid().ToString("N"));
        public readonly string CurrentDir;

        public Install(string platformAddress = ClosedAddress, string rollbarEndpoint = ClosedAddress + "/api/1/item/")
        {
            CurrentDir = AddVersion("0.1.17.0");
            foreach (string name in new[] { "TormeDor.exe", "log4net.dll", "Newtonsoft.Json.dll" })
                File.Copy(Built(name), Path.Combine(CurrentDir, name));
            string config = File.ReadAllText(Built("TormeDor.exe.config"))
                .Replace("https://store.example/", platformAddress)
                .Replace("https://api.rollbar.com/api/1/item/", rollbarEndpoint);
            File.WriteAllText(Path.Combine(CurrentDir, "TormeDor.exe.config"), config);
        }

        public static string Built(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>Adds the folder v_&lt;version&gt; with the stand-in main application.</summary>
        public string AddVersion(string version)
        {
            string dir = Path.Combine(Root, "v_" + version);
            Directory.CreateDirectory(dir);
            File.Copy(Built("CalmezoConnector.exe"), Path.Combine(dir, "CalmezoConnector.exe"));
            return dir;
        }

        public MonoProcess StartWatcher(params string[] args)
        {
            return new MonoProcess(Path.Combine(CurrentDir, "TormeDor.exe"), args);
        }

        public static string StartedLine(string versionDir)
        {
            return "CalmezoConnector stand-in in '" + versionDir + Path.DirectorySeparatorChar + "' started with: ";
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
