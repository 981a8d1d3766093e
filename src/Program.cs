namespace Calmezo.Connector
{
    using global::log4net;
    using Calmezo.Connector.AutoUpdate;
    using Calmezo.Connector.IO;
    using Calmezo.Connector.log4net.RestRollbar;
    using Calmezo.Connector.RestRollbar;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    internal class Program
    {
        public ILog Log
        {
            get{ return LogManager.GetLogger(base.GetType());}
        }

        public static int Main(string[] args)
        {
            if (CmdHelper.HasFlag("/debug") && !Debugger.IsAttached)
            {
                Debugger.Launch();
            }
            InitializeLoging();
            int num = Default.Run(args);
            return num;
        }

        public Version FindCurrentVersion()
        {
            AssemblyFileVersionAttribute attribute = base.GetType().Assembly.GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().FirstOrDefault<AssemblyFileVersionAttribute>();
            if (Check.IsNull<AssemblyFileVersionAttribute>(attribute))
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
            if (Check.IsNull<Assembly>(entryAssembly))
            {
                return null;
            }
            string location = entryAssembly.Location;
            string directoryName = Path.GetDirectoryName(location);
            return directoryName;
        }

        /// <summary>
        /// The folder above the watcher's own folder: it holds the v_&lt;version&gt; folders.
        /// </summary>
        public string GetApplicationRootDirectory()
        {
            return Path.GetDirectoryName(this.GetStartDirPath());
        }

        private static void InitializeLoging()
        {
            Type type = typeof(RestRollbarAppender);
            RestRollbarClient.InitDefaults("YOUR_ROLLBAR_ACCESS_TOKEN", null);
            global::log4net.Config.XmlConfigurator.Configure();
        }

        private int Run(string[] args)
        {
            using (AutoUpdateManager autoUpdate = new AutoUpdateManager())
            {
                autoUpdate.Installer.DownloadDirectoryPath = IOHelper.GetTempPath("Calmezo.Connector", "Download");
                Task.Run(() => autoUpdate.FeedDownloader.RequestCheckForUpdate());
                Task<int> task = this.WatchOrStartMainApp(args);
                int result = task.Result;
                return result;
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
