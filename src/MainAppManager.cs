/*
 * Keeps the main application executable running under this process's supervision.
 * WatchOrStartMainAppAsync first tries to attach to an already running main app whose process id
 * is passed as /mainAppPid. Otherwise it launches the current version's executable and passes this
 * process's id as /appWatcherPid. WatchApp then blocks on the child while a ProcessWatcher reports
 * hangs, asking the app over IPC to restart and killing it after repeated hangs. Whenever the
 * child exits with a non-zero code, the newest installed version is started and watched in turn.
 * The loop ends on exit code 0, or when the launched executable sits outside this process's own
 * folder.
 */
namespace Calmezo.Connector
{
    using Calmezo.Connector.AutoUpdate;
    using Calmezo.Connector.MainApp.IPC;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;

    public class MainAppManager
    {
        /// <summary>
        /// Runs on a pool thread because watching blocks until the main app exits; the task's
        /// result is the final exit code.
        /// </summary>
        public Task<int> WatchOrStartMainAppAsync(string[] args)
        {
            return Task.Run(() => {
                // Null means no usable /mainAppPid: it is missing, not an integer, has no such
                // process, or that process has already exited. A fresh start follows.
                int? exitCode = this.TryWatchMainApp(args);
                if (exitCode.HasValue)
                {
                    return exitCode.Value;
                }
                return this.StartCurrentMainApp(args);
            });
        }

        public int StartCurrentMainApp(string[] args)
        {
            string currentMainAppExeFilePath = this.GetCurrentMainAppExeFilePath();
            return this.StartMainApp(currentMainAppExeFilePath, args);
        }

        public int StartNewestMainApp(string[] args)
        {
            string newestMainAppExeFilePath = this.GetNewestMainAppExeFilePath();
            return this.StartMainApp(newestMainAppExeFilePath, args);
        }

        /// <summary>
        /// Throws MainApplicationExeFileNotFoundException before launching when the path does not
        /// exist, so a bad version folder surfaces as an exception rather than a failed start.
        /// </summary>
        public int StartMainApp(string exeFilePath, string[] args)
        {
            if (!File.Exists(exeFilePath))
            {
                throw new MainApplicationExeFileNotFoundException(exeFilePath);
            }
            string appWatcherPid = "{0}".ToInvariantFormat(Process.GetCurrentProcess().Id);
            // The child gets this process's id as /appWatcherPid, replacing any existing value,
            // while a /mainAppPid carried in this process's own arguments is dropped.
            string[] values = CmdHelper.ReplaceOrAddValue(args, "/appWatcherPid", appWatcherPid);
            values = CmdHelper.RemoveValue(values, "/mainAppPid");
            string cmdLine = CmdHelper.ToString(values);
            Process proc = Process.Start(exeFilePath, cmdLine);
            // Trailing separators are stripped from both sides so that, for example, 'C:\app\'
            // still compares equal to 'C:\app'.
            string exeDirPath = Path.GetDirectoryName(exeFilePath).RemoveTrailingChars(Path.DirectorySeparatorChar).RemoveTrailingChars(Path.AltDirectorySeparatorChar);
            string startDirPath = Program.Default.GetStartDirPath().RemoveTrailingChars(Path.DirectorySeparatorChar).RemoveTrailingChars(Path.AltDirectorySeparatorChar);
            // Only an executable in this process's own folder is watched; one started from another
            // version folder is left running and 0 is returned at once.
            if (exeDirPath.InvariantlyEquals(startDirPath))
            {
                return this.WatchApp(proc, args);
            }
            return 0;
        }

        /// <summary>
        /// Reports failure through the out parameter instead of throwing, so the hang handler
        /// running on a timer thread can log and carry on.
        /// </summary>
        public bool TryRequestCloseApplication(out Exception thrownException)
        {
            thrownException = null;
            try
            {
                this.RequestCloseApplication();
                return true;
            }
            catch (Exception exception)
            {
                thrownException = exception;
                return false;
            }
        }

        public void RequestCloseApplication()
        {
            // Errors raised by the connector are logged rather than thrown; the connection is
            // disposed once the single message is sent.
            using (IPCClientConnector connector = new IPCClientConnector())
            {
                connector.ErrorOccured += (s, e) =>
                {
                    Program.Default.Log.Error(e.Exception);
                };
                connector.Connect();
                connector.SendMessage("RestartApplication");
            }
        }

        private int? TryWatchMainApp(string[] args)
        {
            int mainAppPid;
            string value = CmdHelper.GetValue("/mainAppPid");
            if (!int.TryParse(value, out mainAppPid))
            {
                return null;
            }
            Process process = null;
            try
            {
                process = Process.GetProcessById(mainAppPid);
            }
            catch (Exception e)
            {
                Program.Default.Log.Info(e);
                process = null;
            }
            // An id whose process has ended cannot be watched, so the caller starts a new instance
            // instead.
            if (Check.IsNull(process) || process.HasExited)
            {
                return null;
            }
            return this.WatchApp(process, args);
        }

        private int WatchApp(Process proc, string[] args)
        {
            proc.EnableRaisingEvents = true;
            using (ProcessWatcher watcher = new ProcessWatcher())
            {
                // Counts consecutive hang reports. ProcessWatcher raises one about every five
                // seconds of continued unresponsiveness, so the eleventh report, roughly a minute
                // in, triggers Kill.
                int notRespondingCounter = 0;
                watcher.ProcessWasNotRespondingTooLong += (sender, eventArgs) =>
                {
                    if (!proc.HasExited)
                    {
                        notRespondingCounter++;
                        if (notRespondingCounter > 10)
                        {
                            try
                            {
                                proc.Kill();
                            }
                            catch (Exception e)
                            {
                                // Kill can fail because the process exited in the meantime; then
                                // there is nothing left to ask to restart.
                                if (proc.HasExited)
                                {
                                    return;
                                }
                                Program.Default.Log.Error(e);
                            }
                        }
                        Exception thrownException;
                        // Every hang report, whether or not Kill was tried, also sends the restart
                        // request over IPC; a failure there is only logged.
                        this.TryRequestCloseApplication(out thrownException);
                        thrownException.ForNotNull(exc => Program.Default.Log.Error(exc));
                    }
                };
                // Any sign of life resets the count, so only an unbroken run of hangs leads to
                // Kill.
                watcher.ProcessIsRespondingAgain += (sender, eventArgs) => notRespondingCounter = 0;
                watcher.Watch(proc);
                // Blocks this thread until the main app ends; the watcher is disposed before the
                // exit code is read.
                proc.WaitForExit();
            }
            int exitCode = proc.ExitCode;
            // Exit code 1 restarts the newest installed version without a warning, and 0 ends
            // supervision. Any other code is logged and also restarts the newest version. This
            // method therefore recurses through StartMainApp for as long as the app keeps exiting
            // non-zero.
            if (exitCode == 1)
            {
                return this.StartNewestMainApp(args);
            }
            if (0 == exitCode)
            {
                return exitCode;
            }
            Program.Default.Log.Warn("MainApp exited with code '{0}'.".ToInvariantFormat(exitCode));
            return this.StartNewestMainApp(args);
        }

        /// <summary>
        /// Prefers the folder for this process's own file version. It falls back to the executable
        /// beside this process when no version or root folder is known; StartMainApp checks later
        /// that the file exists.
        /// </summary>
        private string GetCurrentMainAppExeFilePath()
        {
            string explicitMainAppExeFilePath = this.GetExplicitMainAppExeFilePath();
            if (string.IsNullOrWhiteSpace(explicitMainAppExeFilePath))
            {
                explicitMainAppExeFilePath = this.GetImplicitMainAppExeFilePath();
            }
            return explicitMainAppExeFilePath;
        }
        /// <summary>
        /// Falls back to the current executable, with a warning, when no installed version is found
        /// or its path cannot be built.
        /// </summary>
        private string GetNewestMainAppExeFilePath()
        {
            Version newestInstalledVersion = new UpdateInstaller().FindNewestInstalledVersion();
            if (Check.IsNull(newestInstalledVersion))
            {
                Program.Default.Log.Warn("No installed version found.");
                return this.GetCurrentMainAppExeFilePath();
            }
            string path = this.GetMainAppExeFilePath(newestInstalledVersion);
            if (string.IsNullOrWhiteSpace(path))
            {
                Program.Default.Log.Warn("Main app exe file was not found for newest version '{0}'.".ToInvariantFormat(newestInstalledVersion));
                return this.GetCurrentMainAppExeFilePath();
            }
            return path;
        }

        private string GetImplicitMainAppExeFilePath()
        {
            string startDirPath = Program.Default.GetStartDirPath();
            return Path.Combine(startDirPath, "CalmezoConnector.exe");
        }

        private string GetExplicitMainAppExeFilePath()
        {
            Version currentVersion = Program.Default.FindCurrentVersion();
            if (Check.IsNull(currentVersion))
            {
                return null;
            }
            return this.GetMainAppExeFilePath(currentVersion);
        }

        /// <summary>
        /// Joins the root, then the prefix plus the version, then the file name; root R and version
        /// 0.1.18 give R\&lt;prefix&gt;0.1.18\ followed by the exe name. Returns null when the root
        /// folder is unknown.
        /// </summary>
        private string GetMainAppExeFilePath(Version version)
        {
            Check.ThrowIfArgIsNull(version, "version");
            string applicationRootDirectory = Program.Default.GetApplicationRootDirectory();
            if (string.IsNullOrWhiteSpace(applicationRootDirectory))
            {
                return null;
            }
            string basePath = "{0}{1}".ToInvariantFormat(UpdatePackageInstaller.VersionDirPrefix, version);
            string path = Path.Combine(applicationRootDirectory, basePath);
            return Path.Combine(path, "CalmezoConnector.exe");
        }

        private string GetAppWatcherExeFilePath(Version version)
        {
            Check.ThrowIfArgIsNull(version, "version");
            string applicationRootDirectory = Program.Default.GetApplicationRootDirectory();
            if (string.IsNullOrWhiteSpace(applicationRootDirectory))
            {
                return null;
            }
            string basePath = "{0}{1}".ToInvariantFormat(UpdatePackageInstaller.VersionDirPrefix, version);
            string path = Path.Combine(applicationRootDirectory, basePath);
            return Path.Combine(path, "TormeDor.exe");
        }
    }
}
