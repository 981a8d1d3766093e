/*
 * Entry point of the supervising process. Main may launch a debugger on /debug, sets up logging,
 * and runs the shared Default instance. Its Run starts a background update check, then blocks
 * until MainAppManager finishes and returns that result as the exit code. The instance also
 * provides the version and folder helpers MainAppManager uses to locate executables.
 */
namespace Calmezo.Connector
{
    using global::log4net;
    using Calmezo.Connector.AutoUpdate;
    using Calmezo.Connector.IO;
    using Calmezo.Connector.RestRollbar;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    internal class Program
    {
        public ILog Log
        {
            // A logger is fetched on each access, keyed by the runtime type.
            get{ return LogManager.GetLogger(GetType());}
        }

        public static int Main(string[] args)
        {
            if (CmdHelper.HasFlag("/debug") && !Debugger.IsAttached)
            {
                Debugger.Launch();
            }
            InitializeLoging();
            return Default.Run(args);
        }

        public Version FindCurrentVersion()
        {
            // Reads the file version attribute of the assembly declaring this type. Returns null
            // when the attribute is missing or does not parse, since TryParse leaves result null
            // on failure.
            AssemblyFileVersionAttribute attribute = GetType().Assembly.GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().FirstOrDefault();
            if (Check.IsNull(attribute))
            {
                return null;
            }
            Version result;
            Version.TryParse(attribute.Version, out result);
            return result;
        }

        public string GetStartDirPath()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (Check.IsNull(entryAssembly))
            {
                return null;
            }
            string location = entryAssembly.Location;
            return Path.GetDirectoryName(location);
        }

        /// <summary>
        /// The folder above the watcher's own folder: it holds the v_&lt;version&gt; folders.
        /// </summary>
        public string GetApplicationRootDirectory()
        {
            // Path.GetDirectoryName returns null for a null input or a drive root, which
            // MainAppManager treats as no root folder.
            return Path.GetDirectoryName(this.GetStartDirPath());
        }

        private static void InitializeLoging()
        {
            RestRollbarClient.InitDefaults("YOUR_ROLLBAR_ACCESS_TOKEN", null);
            global::log4net.Config.XmlConfigurator.Configure();
        }

        private int Run(string[] args)
        {
            using (AutoUpdateManager autoUpdate = new AutoUpdateManager())
            {
                autoUpdate.Installer.DownloadDirectoryPath = IOHelper.GetTempPath("Calmezo.Connector", "Download");
                // The update check runs on a pool thread and is not awaited, so starting the main
                // app does not wait for it.
                Task.Run(() => autoUpdate.FeedDownloader.RequestCheckForUpdate());
                // Result blocks until supervision ends; the update manager is disposed only
                // afterwards.
                return this.WatchOrStartMainApp(args).Result;
            }
        }

        private Task<int> WatchOrStartMainApp(string[] args)
        {
            return mainApp.WatchOrStartMainAppAsync(args);
        }

        private readonly MainAppManager mainApp = new MainAppManager();
        internal static readonly Program Default = new Program();
    }
}
