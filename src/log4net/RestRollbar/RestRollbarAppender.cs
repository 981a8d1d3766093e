using System;
using Calmezo.Connector.RestRollbar;
using log4net.Appender;
using log4net.Core;

namespace Calmezo.Connector.log4net.RestRollbar
{
    /// <summary>
    /// Sends each event it gets to Rollbar's item API through <see cref="RestRollbarClient"/>.
    /// A failed post goes to the appender's error handler.
    /// </summary>
    public class RestRollbarAppender : AppenderSkeleton
    {
        public string Endpoint { get; set; } = RestRollbarClient.DefaultEndpoint;

        protected override void Append(LoggingEvent loggingEvent)
        {
            try
            {
                new RestRollbarClient { Endpoint = Endpoint }.PostItem(GetRollbarLevel(loggingEvent.Level), loggingEvent.RenderedMessage);
            }
            catch (Exception ex)
            {
                ErrorHandler.Error("Posting the event to Rollbar failed.", ex);
            }
        }

        private static string GetRollbarLevel(Level level)
        {
            if (level >= Level.Fatal) return "critical";
            if (level >= Level.Error) return "error";
            if (level >= Level.Warn) return "warning";
            if (level >= Level.Info) return "info";
            return "debug";
        }
    }
}
