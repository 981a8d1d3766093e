using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// A temporary install root with v_0.1.17.0 holding TormeDor.exe (built here) and the stand-in main application.
    /// The config points the update platform and Rollbar at a closed port, or at the stand-in server.
    /// Tests let the main application run 3 s or more, so that the watcher's feed check at start has ended
    /// when the watcher ends: Mono can hang at exit while that check closes its socket.
    /// </summary>
    internal sealed class Install : IDisposable
    {
        /// <summary>
        /// Port 1 on loopback is assumed closed, so feed checks and log posts sent there fail with
        /// a WebException.
        /// </summary>
        public const string ClosedAddress = "http://127.0.0.1:1";

        /// <summary>
        /// A fresh folder per instance keeps tests apart. Dispose removes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "TormeDor.Tests", Guid.NewGuid().ToString("N"));
        public readonly string CurrentDir;

        public Install()
        {
            CurrentDir = AddVersion("0.1.17.0");
            Directory.CreateDirectory(Packages);
            // TormeDor.exe is copied together with the libraries it loads from its own folder.
            foreach (string name in new[] { "TormeDor.exe", "log4net.dll", "Newtonsoft.Json.dll" })
                File.Copy(Built(name), Path.Combine(CurrentDir, name));
            WriteConfig(ClosedAddress, ClosedAddress + "/api/1/item/");
        }

        /// <summary>The folder of update packages that the stand-in platform serves.</summary>
        public string Packages
        {
            get { return Path.Combine(Root, "packages"); }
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

        /// <summary>
        /// Starts the stand-in server on a free port and points Rollbar, and the update platform when asked, at it.
        /// </summary>
        public MonoProcess StartStandInServer(bool asPlatform)
        {
            // Port 0 lets the system pick a free port. The probe is stopped so that the server can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string address = "http://127.0.0.1:" + port;
            // With asPlatform false, feed checks still fail and only log posts reach the server.
            WriteConfig(asPlatform ? address : ClosedAddress, address + "/api/1/item/");
            var server = new MonoProcess(Built("StandInServer.exe"), port.ToString(), Packages);
            // Waits until the server listens, so the watcher's first requests find it.
            server.WaitForOutput("listening on");
            return server;
        }

        /// <summary>
        /// Writes the package &lt;version&gt;.zip with the stand-in main application and, when asked, a copy of it
        /// as TormeDor.exe, whose file version 0.1.18.0 is the package's version.
        /// </summary>
        public string MakePackage(string version, bool withWatcherExe)
        {
            // Packages are named "<version>.zip", for example packages/0.1.18.0.zip, which is the
            // name the server is given the folder for.
            string zipPath = Path.Combine(Packages, version + ".zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(Built("CalmezoConnector.exe"), "CalmezoConnector.exe");
                if (withWatcherExe)
                    zip.CreateEntryFromFile(Built("CalmezoConnector.exe"), "TormeDor.exe");
            }
            return zipPath;
        }

        public static string StartedLine(string versionDir)
        {
            // The trailing separator matches AppDomain BaseDirectory, which the printed folder
            // comes from and which ends with one.
            return "CalmezoConnector stand-in in '" + versionDir + Path.DirectorySeparatorChar + "' started with: ";
        }

        private void WriteConfig(string platformAddress, string rollbarEndpoint)
        {
            // These literals must match the built config exactly. Otherwise the config keeps its
            // defaults and the tests reach outside.
            string config = File.ReadAllText(Built("TormeDor.exe.config"))
                .Replace("https://store.example/", platformAddress)
                .Replace("https://api.rollbar.com/api/1/item/", rollbarEndpoint);
            File.WriteAllText(Path.Combine(CurrentDir, "TormeDor.exe.config"), config);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
