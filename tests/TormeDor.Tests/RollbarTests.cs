using Xunit;

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// Errors logged by the watcher reach Rollbar's item API through the configured appender.
    /// </summary>
    public class RollbarTests
    {
        [Fact]
        public void ErrorEventIsPostedAsItemWithTokenLevelAndMessage()
        {
            using (var install = new Install())
            using (var server = install.StartStandInServer(false))
            using (var watcher = install.StartWatcher("/runSeconds=3"))
            {
                // The feed check fails against the closed platform address and is logged as an error.
                Assert.Equal(0, watcher.WaitForExit());
                // The item may be printed after the watcher has ended, so the test waits for it
                // before checking.
                server.WaitForOutput("Stand-in Rollbar item: ");
                // Only the start of the item is fixed here. The exception text after the type name
                // is left unchecked.
                Assert.Contains("Stand-in Rollbar item: {\"access_token\":\"YOUR_ROLLBAR_ACCESS_TOKEN\",\"data\":{\"environment\":null,"
                    + "\"level\":\"error\",\"body\":{\"message\":{\"body\":\"System.Net.WebException", server.Output);
            }
        }
    }
}
