/*
 * Runs the download and installation of an update package on one background task, relaying the
 * start, progress, end and error events of UpdatePackageDownloader and UpdatePackageInstaller to
 * this class's own events. RequestDownloadAndInstall records the wanted version and starts a
 * worker only when no worker is running. A running worker picks up the newest request after its
 * current job, because its loop rereads requestedVersion on each pass. On exit the worker sets
 * worker to null and raises IsRunningChanged. Installed versions are found by scanning the
 * application root directory for subfolders named "v_" followed by a version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Calmezo.Connector.Threading;

namespace Calmezo.Connector.AutoUpdate
{
    public class UpdateInstaller
    {
        public event EventHandler IsRunningChanged;

        public event EventHandler<ExceptionEventArgs> ErrorOccured;

        public event EventHandler DownloadStarted;
        public event EventHandler<UpdatePackageDownloadEndedEventArgs> DownloadEnded;
        public event EventHandler<ExceptionEventArgs> DownloadErrorOccurred;
        public event DownloadProgressChangedEventHandler DownloadProgressChanged;

        public event EventHandler InstallStarted;
        public event EventHandler<UpdatePackageInstallResultEventArgs> InstallEnded;
        public event EventHandler<ExceptionEventArgs> InstallErrorOccurred;

        /// <summary>
        /// Recursion is supported because the Worker setter holds the write lock while calling
        /// CancelWorkerIfCan, which takes the read lock on the same thread.
        /// </summary>
        protected readonly ReaderWriterLockSlim Locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Replaced by the source of each new worker, so Cancel on it affects only the current
        /// task's token.
        /// </summary>
        private CancellationTokenSource workerCancellationSource = new CancellationTokenSource();
        private Task worker;
        /// <summary>
        /// Newest version asked for. The worker loop clears it before each job and keeps looping
        /// while it is non-blank, so requests made during a job collapse into one follow-up for the
        /// latest version.
        /// </summary>
        private string requestedVersion;

        public string DownloadDirectoryPath { get; set; }
        /// <summary>
        /// When blank, GetApplicationRootDirectory falls back to Program.Default.
        /// </summary>
        public string ApplicationRootDirectoryPath { get; set; }

        public UpdateInstaller()
        {

        }



        /// <summary>
        /// Versions compare component by component, so "v_1.10" ranks above "v_1.9". The result is
        /// null when no folder matches.
        /// </summary>
        public System.Version FindNewestInstalledVersion()
        {
            return FindInstalledVersions().OrderByDescending(x => x).FirstOrDefault();
        }

        public IEnumerable<System.Version> FindInstalledVersions()
        {
            var version_prefix = "v_";
            var directory = GetApplicationRootDirectory();
            if (string.IsNullOrWhiteSpace(directory))
            {
                // A blank root gives an empty sequence instead of a failing directory scan.
                yield break;
            }

            // For example, "v_2.3.1" yields 2.3.1, "v_beta" is skipped because TryParse fails, and
            // "current" is skipped for lacking the prefix.
            var directories = Directory.GetDirectories(directory);
            foreach (var d in directories)
            {
                var dn = Path.GetFileName(d);
                if (!dn.InvariantlyStartsWith(version_prefix))
                    continue;
                var sv = dn.Substring(version_prefix.Length);
                if (System.Version.TryParse(sv, out var v))
                    yield return v;
            }
        }

        public void RequestDownloadAndInstall(string version)
        {
            // Set before the worker check so that an already running loop sees the new version on
            // its next pass.
            requestedVersion = version;
            Locker.Read(() =>
            {
                Task w = worker;
                // A new worker is started only when there is none or the existing task has ended.
                if (Check.IsNull(w) || !w.IsNotEnded())
                {
                    // Worker is not yet started or already stopped. Start again.
                    DownloadAndInstallAsync(version);
                }
                else
                {
                    // Worker is running, thanks to latest requested version it will continue after current work
                }
            });
        }

        public void CancelAsync()
        {
            CancelWorkerIfCan();
        }

        protected virtual void OnIsRunningChangedEvent(EventArgs args)
        {
            IsRunningChanged.Raise(this, args);
        }

        protected virtual void OnIsRunningChangedEventAsync(EventArgs args)
        {
            IsRunningChanged.RaiseAsync(this, args);
        }

        protected virtual void OnErrorOccured(ExceptionEventArgs args)
        {
            ErrorOccured.Raise(this, args);
        }





        protected virtual void OnDownloadStarted(EventArgs args)
        {
            DownloadStarted.Raise(this, args);
        }

        protected virtual void OnDownloadEnded(UpdatePackageDownloadEndedEventArgs args)
        {
            DownloadEnded.Raise(this, args);
        }

        protected virtual void OnDownloadErrorOccurred(ExceptionEventArgs args)
        {
            DownloadErrorOccurred.Raise(this, args);
        }

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot leave a null delegate to invoke.
        /// </summary>
        protected virtual void OnDownloadProgressChanged(DownloadProgressChangedEventArgs args)
        {
            var eh = DownloadProgressChanged;
            if (Check.IsNotNull(eh))
                eh(this, args);
        }



        protected virtual void OnInstallStarted(EventArgs args)
        {
            InstallStarted.Raise(this, args);
        }

        protected virtual void OnInstallEnded(UpdatePackageInstallResultEventArgs args)
        {
            InstallEnded.Raise(this, args);
        }

        protected virtual void OnInstallErrorOccurred(ExceptionEventArgs args)
        {
            InstallErrorOccurred.Raise(this, args);
        }

        protected Task Worker
        {
            get { return worker; }
            // Takes the write lock and cancels any still-running previous task before storing the
            // new one.
            private set
            {
                Locker.Write(() =>
                {
                    CancelWorkerIfCan();
                    worker = value;
                });
            }
        }

        public bool IsRunning
        {
            get
            {
                // Reads the field once without the lock. It becomes null when the worker loop
                // exits.
                Task w = worker;
                if (Check.IsNull(w))
                    return false;

                var running = w.IsNotEnded();
                return running;
            }
        }





        private Task DownloadAndInstallAsync(string version)
        {
            var cancelSource = new CancellationTokenSource();
            var ctoken = cancelSource.Token;

            // The task is created unstarted so it can be stored in Worker, with its source, before
            // Start. The token is also given to the Task constructor, so a task cancelled before
            // it starts never runs its body.
            var task = new Task(() => DownloadAndInstallWorker(ctoken), ctoken);

            X.CriticalAction(() =>
            {
                Worker = task;
                workerCancellationSource = cancelSource;
                task.Start();
            });
            return task;
        }

        private void DownloadAndInstallWorker(CancellationToken cancelToken)
        {
            try
            {
                OnIsRunningChangedEventAsync(EventArgs.Empty);
                for (;;)
                {
                    // Example: "1.2" is requested while "1.1" installs. After "1.1" finishes, req
                    // reads "1.2" and the field is cleared before that job runs. The next pass
                    // reads null and the loop ends.
                    var req = requestedVersion;
                    if (string.IsNullOrWhiteSpace(req))
                    {
                        break;
                    }
                    // Clears the field only if it still holds req, so a request arriving between
                    // the read and the clear is kept for the next pass.
                    Interlocked.CompareExchange(ref requestedVersion, null, req);

                    try
                    {
                        DownloadAndInstallCore(req, cancelToken);
                    }
                    catch (Exception ex)
                    {
                        // A failed job is reported but does not end the loop, so a newer queued
                        // version still gets its turn.
                        OnErrorOccured(new ExceptionEventArgs(ex));
                    }
                }
            }
            finally
            {
                // Runs even when the loop exits by exception, so IsRunning turns false and a later
                // RequestDownloadAndInstall starts a fresh worker.
                worker = null;
                OnIsRunningChangedEventAsync(EventArgs.Empty);
            }
        }

        private void DownloadAndInstallCore(string version, CancellationToken cancelToken)
        {
            var downloader = new UpdatePackageDownloader(this.DownloadDirectoryPath);
            var downloadedFilePath = DownloadCore(version, cancelToken);

            // A blank path from the downloader means there is nothing to install, so installation
            // is skipped.
            if (string.IsNullOrWhiteSpace(downloadedFilePath))
            {
                return;
            }
            else
            {
                InstallCore(downloadedFilePath, cancelToken);
            }
        }

        private void InstallCore(string filePath, CancellationToken cancelToken)
        {
            var installatonRootFolder = GetApplicationRootDirectory();

            var installer = new UpdatePackageInstaller(installatonRootFolder);
            try
            {
                // Handlers are attached only for this call and detached in finally, so the
                // short-lived installer keeps no reference to this instance.
                installer.InstallStarted += Installer_InstallStarted;
                installer.InstallEnded += Installer_InstallEnded;
                installer.InstallErrorOccurred += Installer_InstallErrorOccurred;

                installer.Install(filePath, cancelToken);
            }
            finally
            {
                installer.InstallStarted -= Installer_InstallStarted;
                installer.InstallEnded -= Installer_InstallEnded;
                installer.InstallErrorOccurred -= Installer_InstallErrorOccurred;
            }
        }

        private void Installer_InstallErrorOccurred(object sender, ExceptionEventArgs e)
        {
            // Installer errors are raised on the install-specific event and also on the general
            // ErrorOccured event.
            OnInstallErrorOccurred(e);
            OnErrorOccured(e);
        }

        private void Installer_InstallEnded(object sender, UpdatePackageInstallResultEventArgs e)
        {
            OnInstallEnded(e);
        }

        private void Installer_InstallStarted(object sender, EventArgs e)
        {
            OnInstallStarted(e);
        }

        /// <summary>
        /// An explicitly set ApplicationRootDirectoryPath takes precedence over the program's own
        /// root.
        /// </summary>
        private string GetApplicationRootDirectory()
        {
            var arpath = this.ApplicationRootDirectoryPath;
            if (!string.IsNullOrWhiteSpace(arpath))
            {
                return arpath;
            }
            else
            {
                // program was released with sub-folder structure
                // "current_version" - beside the executable we find sub-folder(s) of main applications version(s)
                var rootpath = Program.Default.GetApplicationRootDirectory();
                return rootpath;
            }
        }

        private string DownloadCore(string version, CancellationToken cancelToken)
        {
            var downloader = new UpdatePackageDownloader(this.DownloadDirectoryPath);

            try
            {
                // Same attach-and-detach pattern as InstallCore, scoped to this one download.
                downloader.DownloadErrorOccurred += Downloader_ErrorOccurred;
                downloader.DownloadStarted += Downloader_DownloadStarted;
                downloader.DownloadEnded += Downloader_DownloadEnded;
                downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;

                // The downloaded file path, or a blank value, is returned unchanged for
                // DownloadAndInstallCore to inspect.
                return downloader.Download(version, cancelToken);
            }
            finally
            {
                downloader.DownloadErrorOccurred -= Downloader_ErrorOccurred;
                downloader.DownloadStarted -= Downloader_DownloadStarted;
                downloader.DownloadEnded -= Downloader_DownloadEnded;
                downloader.DownloadProgressChanged -= Downloader_DownloadProgressChanged;
            }
        }

        private void Downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            OnDownloadProgressChanged(e);
        }

        private void Downloader_DownloadEnded(object sender, UpdatePackageDownloadEndedEventArgs e)
        {
            OnDownloadEnded(e);
        }

        private void Downloader_ErrorOccurred(object sender, ExceptionEventArgs e)
        {
            // Download errors are raised on the download-specific event and also on ErrorOccured.
            OnDownloadErrorOccurred(e);
            OnErrorOccured(e);
        }

        private void Downloader_DownloadStarted(object sender, EventArgs e)
        {
            OnDownloadStarted(e);
        }

        private bool CancelWorkerIfCan()
        {
            // A cheap unlocked check avoids taking the lock when no worker is running. The check
            // is repeated under the read lock because the field may change in between.
            var worker = this.worker;
            if (Check.IsNull(worker))
                return false;
            if (!worker.IsNotEnded())
                return false;

            return Locker.Read(() =>
            {
                worker = this.worker;
                if (Check.IsNull(worker))
                    return false;
                if (!worker.IsNotEnded())
                    return false;

                // Returns true only when Cancel was actually requested. The worker stops only
                // where code given the token observes it.
                workerCancellationSource.Cancel();
                return true;
            });
        }
    }
}
