using System.IO;
using System.Threading;
using Calmezo.Connector.AutoUpdate;
using Calmezo.Connector.AutoUpdate.Api.V1.GetVersions;
using Xunit;

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// Keeping the installation up to date from the update platform.
    /// </summary>
    public class AutoUpdateTests
    {
        [Fact]
        public void NewerVersionOnPlatformIsInstalledAndStartedOnRestart()
        {
            using (var install = new Install())
            {
                install.MakePackage("0.1.18.0", true);
                string newestDir = Path.Combine(install.Root, "v_0.1.18.0");
                // The server acts as the update platform, so the watcher's feed check at start can
                // find and install 0.1.18.0. Five seconds of runtime lets the download and install
                // end before the main application exits with 1, a restart request.
                using (var server = install.StartStandInServer(true))
                using (var watcher = install.StartWatcher("/runSeconds=5", "/exitCode=1"))
                {
                    Assert.Equal(0, watcher.WaitForExit());
                    // Both outputs go into the failure message, since either the server or the
                    // watcher may show why nothing was installed.
                    Assert.True(File.Exists(Path.Combine(newestDir, "TormeDor.exe")), server.Output + watcher.Output);
                    // After the exit with 1, the main application must be started from the new
                    // folder, not from v_0.1.17.0.
                    Assert.Contains(Install.StartedLine(newestDir), watcher.Output);
                }
            }
        }

        [Fact]
        public void ExistingVersionFolderIsKeptAsBackup()
        {
            using (var install = new Install())
            {
                // A folder for the same version already exists, with a file the package does not
                // hold.
                string versionDir = install.AddVersion("0.1.18.0");
                File.WriteAllText(Path.Combine(versionDir, "old.txt"), "old");

                var result = new UpdatePackageInstaller(install.Root).Install(install.MakePackage("0.1.18.0", true), CancellationToken.None);

                Assert.True(result.Succeeded, result.ThrownException?.ToString());
                // The installer reuses the original path for the new files.
                Assert.Equal(versionDir, result.VersionDirectoryPath);
                Assert.True(File.Exists(Path.Combine(versionDir, "TormeDor.exe")));
                Assert.False(File.Exists(Path.Combine(versionDir, "old.txt")));
                // The old content is moved aside under the suffix _backup0 rather than deleted or
                // merged.
                Assert.True(File.Exists(Path.Combine(install.Root, "v_0.1.18.0_backup0", "old.txt")));
            }
        }

        [Fact]
        public void PackageWithoutWatcherExeInstallsNothing()
        {
            using (var install = new Install())
            {
                // Without TormeDor.exe the zip yields no version, so installing fails.
                var result = new UpdatePackageInstaller(install.Root).Install(install.MakePackage("0.1.18.0", false), CancellationToken.None);

                Assert.False(result.Succeeded);
                // A failed install must leave no version folder behind.
                Assert.False(Directory.Exists(Path.Combine(install.Root, "v_0.1.18.0")));
            }
        }

        [Fact]
        public void FeedWithoutNewerVersionDownloadsNothing()
        {
            using (var install = new Install())
            using (var manager = new AutoUpdateManager())
            {
                manager.Installer.ApplicationRootDirectoryPath = install.Root;
                manager.FeedDocument = new AppPackages
                {
                    // 0.1.9.0 sorts after 0.1.17.0 as text, but not as a version.
                    Packages = new[] { new AppPackage { Version = "0.1.9.0" }, null, new AppPackage { Version = "0.1.17.0" } },
                };

                Assert.False(manager.InstallNewestVersionIfCan());
                Assert.False(manager.Installer.IsRunning);
            }
        }

        [Fact]
        public void DownloadAfterStoppedOneStarts()
        {
            using (var install = new Install())
            using (var manager = new AutoUpdateManager())
            using (var ended = new SemaphoreSlim(0))
            {
                manager.Installer.ApplicationRootDirectoryPath = install.Root;
                manager.Installer.DownloadDirectoryPath = Path.Combine(install.Root, "Download");
                // Stopping from inside DownloadStarted halts the first download right after it
                // begins.
                manager.Installer.DownloadStarted += (sender, e) => manager.StopTasks();
                manager.Installer.DownloadEnded += (sender, e) => ended.Release();
                manager.FeedDocument = new AppPackages { Packages = new[] { new AppPackage { Version = "0.1.18.0" } } };

                Assert.True(manager.InstallNewestVersionIfCan());
                // DownloadEnded must still be raised for a download that was stopped.
                Assert.True(ended.Wait(10000));
                Assert.True(SpinWait.SpinUntil(() => !manager.Installer.IsRunning, 10000));
                // The second call runs only once IsRunning is false, so it checks that a stopped
                // download does not block later ones.
                Assert.True(manager.InstallNewestVersionIfCan());
                Assert.True(ended.Wait(10000));
            }
        }
    }
}
