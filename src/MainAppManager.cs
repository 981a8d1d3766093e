namespace Calmezo.Connector
{
    using Calmezo.Connector.AutoUpdate;
    using Calmezo.Connector.MainApp.IPC;
    using Calmezo.Connector.Properties;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    public class MainAppManager
    {
        public Task<int> WatchOrStartMainAppAsync(string[] args)
        {
            return Task.Run<int>(() => {
                int? num = this.TryWatchMainApp(args);
                if (num.HasValue)
                {
                    return num.Value;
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

        public int StartMainApp(string exeFilePath, string[] args)
        {
            if (!File.Exists(exeFilePath))
            {
                throw new MainApplicationExeFileNotFoundException(exeFilePath);
            }
            string str = "{0}".ToInvariantFormat(new object[] { Process.GetCurrentProcess().Id });
            string[] values = CmdHelper.ReplaceOrAddValue(args, "/appWatcherPid", str);
            values = CmdHelper.RemoveValue(values, "/mainAppPid");
            string cmdLine = CmdHelper.ToString(values);
            Process proc = Process.Start(exeFilePath, cmdLine);
            string str4 = Path.GetDirectoryName(exeFilePath).RemoveTrailingChars(new char[] { Path.DirectorySeparatorChar }).RemoveTrailingChars(new char[] { Path.AltDirectorySeparatorChar });
            string str5 = Program.Default.GetStartDirPath().RemoveTrailingChars(new char[] { Path.DirectorySeparatorChar }).RemoveTrailingChars(new char[] { Path.AltDirectorySeparatorChar });
            if (str4.InvariantlyEquals(str5))
            {
                return this.WatchApp(proc, args);
            }
            return 0;
        }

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
            using (IPCClientConnector connector = new IPCClientConnector())
            {
                connector.ErrorOccured += (s, e) =>
                {
                    Program.Default.Log.Error((object)e.Exception);
                };
                connector.Connect();
                connector.SendMessage("RestartApplication");
            }
        }

        private int? TryWatchMainApp(string[] args)
        {
            int num;
            string str = CmdHelper.GetValue("/mainAppPid");
            if (!int.TryParse(str, out num))
            {
                return null;
            }
            Process process = null;
            try
            {
                process = Process.GetProcessById(num);
            }
            catch (Exception e)
            {
                Program.Default.Log.Info((object)e);
                process = null;
            }
            if (Check.IsNull<Process>(process) || process.HasExited)
            {
                return null;
            }
            return new int?(this.WatchApp(process, args));
        }

        private int WatchApp(Process proc, string[] args)
        {
            proc.EnableRaisingEvents = true;
            using (ProcessWatcher watcher = new ProcessWatcher())
            {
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
                                if (proc.HasExited)
                                {
                                    return;
                                }
                                Program.Default.Log.Error((object)e);
                            }
                        }
                        Exception thrownException;
                        this.TryRequestCloseApplication(out thrownException);
                        thrownException.ForNotNull<Exception>((Action<Exception>)(exc => Program.Default.Log.Error((object)exc)));
                    }
                };
                watcher.ProcessIsRespondingAgain += (sender, eventArgs) => notRespondingCounter = 0;
                watcher.Watch(proc);
                proc.WaitForExit();
            }
            int exitCode = proc.ExitCode;
            if (exitCode == 1)
            {
                return this.StartNewestMainApp(args);
            }
            if (0 == exitCode)
            {
                return exitCode;
            }
            Program.Default.Log.Warn((object)"MainApp exited with code '{0}'.".ToInvariantFormat(new object[] { exitCode }));
            return this.StartNewestMainApp(args);
        }

        private string GetCurrentMainAppExeFilePath()
        {
            string explicitMainAppExeFilePath = this.GetExplicitMainAppExeFilePath();
            if (string.IsNullOrWhiteSpace(explicitMainAppExeFilePath))
            {
                explicitMainAppExeFilePath = this.GetImplicitMainAppExeFilePath();
            }
            return explicitMainAppExeFilePath;
        }
        private string GetNewestMainAppExeFilePath()
        {
            System.Version newestInstalledVersion = new UpdateInstaller().FindNewestInstalledVersion();
            if (Check.IsNull<System.Version>(newestInstalledVersion))
            {
                Program.Default.Log.Warn((object)"No installed version found.");
                return this.GetCurrentMainAppExeFilePath();
            }
            string path = this.GetMainAppExeFilePath(newestInstalledVersion);
            if (string.IsNullOrWhiteSpace(path))
            {
                Program.Default.Log.Warn((object)"Main app exe file was not found for newest version '{0}'.".ToInvariantFormat(new object[] { newestInstalledVersion }));
                return this.GetCurrentMainAppExeFilePath();
            }
            return path;
        }

        private string GetImplicitMainAppExeFilePath()
        {
            string startDirPath = Program.Default.GetStartDirPath();
            string path = Path.Combine(startDirPath, "CalmezoConnector.exe");
            return path;
        }

        private string GetExplicitMainAppExeFilePath()
        {
            System.Version currentVersion = Program.Default.FindCurrentVersion();
            if (Check.IsNull<System.Version>(currentVersion))
            {
                return null;
            }
            return this.GetMainAppExeFilePath(currentVersion);
        }

        private string GetMainAppExeFilePath(System.Version version)
        {
            Check.ThrowIfArgIsNull<System.Version>(version, "version");
            string applicationRootDirectory = Program.Default.GetApplicationRootDirectory();
            if (string.IsNullOrWhiteSpace(applicationRootDirectory))
            {
                return null;
            }
            string basePath = "{0}{1}".ToInvariantFormat(new object[] { "v_", version });
            string path = Path.Combine(applicationRootDirectory, basePath);
            string str4 = Path.Combine(path, "CalmezoConnector.exe");
            return str4;
        }

        private string GetAppWatcherExeFilePath(System.Version version)
        {
            Check.ThrowIfArgIsNull<System.Version>(version, "version");
            string applicationRootDirectory = Program.Default.GetApplicationRootDirectory();
            if (string.IsNullOrWhiteSpace(applicationRootDirectory))
            {
                return null;
            }
            string basePath = "{0}{1}".ToInvariantFormat(new object[] { "v_", version });
            string path = Path.Combine(applicationRootDirectory, basePath);
            string str4 = Path.Combine(path, "TormeDor.exe");
            return str4;
        }
    }
}
