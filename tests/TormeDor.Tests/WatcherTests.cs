using System.Diagnostics;
using System.IO;
using Xunit;

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// Starting, watching and restarting the main application: TormeDor.exe run under Mono in a temporary install root with the stand-in main application.
    /// </summary>
    public class WatcherTests
    {
        [Fact]
        public void StartsOwnVersionsMainApplicationWithArgumentsAndEndsWithItsExitCode()
        {
            using (var install = new Install())
            using (var watcher = install.StartWatcher("/runSeconds=3", "/name=a b"))
            {
                Assert.Equal(0, watcher.WaitForExit());
                // Arguments reach the main application in order, "/name=a b" stays one argument,
                // and /appWatcherPid= is appended last.
                Assert.Contains(Install.StartedLine(install.CurrentDir) + "/runSeconds=3 /name=a b /appWatcherPid=", watcher.Output);
                // The failed feed check went as an error to an unreachable Rollbar endpoint without harm.
                Assert.Contains(" ERROR Calmezo.Connector.Program - System.Net.WebException", watcher.Output);
            }
        }

        [Fact]
        public void MissingMainApplicationEndsInExeFileNotFound()
        {
            using (var install = new Install())
            {
                string exePath = Path.Combine(install.CurrentDir, "CalmezoConnector.exe");
                // With the executable gone, starting must fail with a non-zero exit and a message
                // naming the full missing path.
                File.Delete(exePath);
                using (var watcher = install.StartWatcher())
                {
                    Assert.NotEqual(0, watcher.WaitForExit());
                    Assert.Contains("MainApplicationExeFileNotFoundException: Main application executable file was not found on path '" + exePath + "'", watcher.Output);
                }
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        public void FailureOrRestartRequestStartsNewestVersionAndHandsOver(int exitCode)
        {
            using (var install = new Install())
            {
                // A newer folder the watcher should switch to once the first main application
                // ends.
                string newestDir = install.AddVersion("0.1.18.0");
                using (var watcher = install.StartWatcher("/runSeconds=3", "/exitCode=" + exitCode))
                {
                    Assert.Equal(0, watcher.WaitForExit());
                    Assert.Contains(Install.StartedLine(newestDir), watcher.Output);
                    // With 3 the exit must be logged as a warning; with 1 the check only asserts
                    // that a line naming code 3 is absent.
                    Assert.Equal(exitCode != 1, watcher.Output.Contains("WARN  Calmezo.Connector.Program - MainApp exited with code '3'."));
                }
            }
        }

        [Fact]
        public void MainAppPidThatIsNotRunningFallsBackToStartingMainApplication()
        {
            int endedPid;
            // Running a short-lived process yields a PID that no longer belongs to a running
            // process.
            using (var ended = Process.Start("true"))
            {
                ended.WaitForExit();
                endedPid = ended.Id;
            }
            using (var install = new Install())
            using (var watcher = install.StartWatcher("/mainAppPid=" + endedPid, "/runSeconds=3"))
            {
                Assert.Equal(0, watcher.WaitForExit());
                // /runSeconds=3 directly after the folder shows that /mainAppPid is not forwarded.
                Assert.Contains(Install.StartedLine(install.CurrentDir) + "/runSeconds=3 /appWatcherPid=", watcher.Output);
            }
        }

        [Fact]
        public void HungMainApplicationIsAskedToRestartAndNewestVersionFollows()
        {
            // Under Mono every process reports Responding = false, so the watcher asks for a restart after about 10 s.
            using (var install = new Install())
            {
                string newestDir = install.AddVersion("0.1.18.0");
                // Fifteen seconds keeps the main application alive past the roughly 10 s check, so
                // the request arrives over the pipe first.
                using (var watcher = install.StartWatcher("/runSeconds=15"))
                {
                    Assert.Equal(0, watcher.WaitForExit());
                    Assert.Contains("CalmezoConnector stand-in received: RestartApplication", watcher.Output);
                    Assert.Contains(Install.StartedLine(newestDir), watcher.Output);
                }
            }
        }
    }
}
