/*
 * Polls the update feed on a timer and starts an install when the feed offers a version newer than
 * the installed one. Each timer tick asks UpdateFeedDownloader for a check. A downloaded non-null
 * feed is stored in FeedDocument, whose setter raises FeedDocumentChanged, and the manager's own
 * handler for that event calls InstallNewestVersionIfCan. The constructor creates the timer and
 * starts it at once with a one-hour default interval, and a new timer is built whenever a hooked
 * timer is disposed. StopTasks halts the timer and cancels both feed and installer work.
 */
using System.Runtime.CompilerServices;
using Calmezo.Connector.AutoUpdate.Api.V1.GetVersions;
using System;
using System.Threading;
using System.Timers;
using Calmezo.Connector.Linq;
using System.Linq;

namespace Calmezo.Connector.AutoUpdate
{
  public class AutoUpdateManager : IDisposable
  {
    /// <summary>
    /// This interval is used only for the first timer; a recreated timer copies the previous
    /// timer's interval instead.
    /// </summary>
    public static readonly TimeSpan DefaulPollingInterval = TimeSpan.FromHours(1);
    private System.Timers.Timer pollingTimer;
    private AppPackages feedDocument;

    protected readonly ReaderWriterLockSlim Locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
    private readonly UpdateFeedDownloader feedDownloader = new UpdateFeedDownloader();
    private readonly UpdateInstaller installer = new UpdateInstaller();

    public event EventHandler FeedDocumentChanged;


    public AutoUpdateManager()
    {
      this.feedDownloader.FeedDocumentDownloaded += FeedDownloader_FeedDocumentDownloaded;
      this.feedDownloader.DownloadErrorOccured += FeedDownloader_DownloadErrorOccured;
      RecreatePollingTimer();
      // Subscribing to its own event ties every feed change to an install attempt, including an
      // assignment to FeedDocument made from outside.
      FeedDocumentChanged += AutoUpdateManager_FeedDocumentChanged;
    }


    public System.Timers.Timer PollingTimer
    {
      get { return this.pollingTimer; }
    }

    public UpdateFeedDownloader FeedDownloader
    {
      get { return this.feedDownloader; }
    }

    public UpdateInstaller Installer
    {
      get { return installer; }
    }

    public AppPackages FeedDocument
    {
      get { return this.feedDocument; }
      // The event is raised on every assignment, even when the same document is assigned again.
      set
      {
        this.feedDocument = value;
        OnFeedDocumentChanged(EventArgs.Empty);
      }
    }


    void IDisposable.Dispose()
    {
      Dispose();
    }

    /// <summary>
    /// Returns true only after a download and install has been requested. Example: feed versions
    /// "1.2", "1.10" and "beta" give 1.2, 1.10 and a parse failure; "beta" is dropped, and 1.10
    /// sorts above 1.2 because Version compares numerically, so 1.10 is chosen unless 1.10 or
    /// higher is already installed.
    /// </summary>
    public bool InstallNewestVersionIfCan()
    {
      var feedDocument = FeedDocument;
      if(Check.IsNull(feedDocument))
      {
        return false;
      }

      var areBetaVersionsAllowed = AreBetaVersionsAllowed();
      var areAlphaVersionsAllowed = AreAlphaVersionsAllowed();

      // TryParse leaves the result null on failure, so unparsable version strings are removed by
      // the Where step.
      Func<string, Version> getVersion = str =>
                                         {
                                           Version version;
                                           Version.TryParse(str, out version);
                                           return version;
                                         };
      var newest = feedDocument.Packages
        .IgnoreNulls()
        .Select(item => new
                        {
                          item = item,
                          version = getVersion(item.Version)
                        })
        .Where(a => Check.IsNotNull(a.version))
        .OrderByDescending(a => a.version)
        .Select(a => new
                     {
                       item = a.item,
                       version = a.version
                     })
        .FirstOrDefault();
      
      if(Check.IsNull(newest))
      {
        return false;
      }

      var version = Installer.FindNewestInstalledVersion();
      // When no installed version is found, any parsed feed version counts as newer and is
      // installed.
      if(Check.IsNotNull(version) && version >= newest.version)
      {
        return false;
      }

      // The feed's original text is passed on, not the parsed Version, so "1.02" reaches the
      // installer as "1.02" even though it compared as 1.2.
      Installer.RequestDownloadAndInstall(newest.item.Version);
      return true;
    }

    public void StopTasks()
    {
      this.PollingTimer.Stop();
      this.FeedDownloader.CancelAsync();
      Installer.CancelAsync();
    }

    protected virtual void OnFeedDocumentChanged(EventArgs args)
    {
      this.FeedDocumentChanged.Raise(this, args);
    }

    protected virtual void Dispose()
    {
      var timer = pollingTimer;
      if(Check.IsNotNull(timer))
      {
        // Unhooking before disposing keeps PollingTimer_Disposed from firing and building a
        // replacement timer.
        UnhookPollingTimer(timer);
        pollingTimer = null;
        timer.Dispose();
      }
    }


    private void FeedDownloader_FeedDocumentDownloaded(object sender, ValueEventArgs<AppPackages> e)
    {
      var value = e.Value;
      // A null feed is ignored, so FeedDocument keeps the last list that was received.
      if(Check.IsNull(value))
      {
        return;
      }

      this.FeedDocument = e.Value;
    }

    private void FeedDownloader_DownloadErrorOccured(object sender, ExceptionEventArgs e)
    {
      Program.Default.Log.Error(e.Exception);
    }

    /// <summary>
    /// Synchronized locks on the instance, so two Disposed callbacks cannot build timers at the
    /// same time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void RecreatePollingTimer()
    {
      bool allowStart = false;
      double pollingInterval = DefaulPollingInterval.TotalMilliseconds;
      var timer = this.pollingTimer;
      if(Check.IsNotNull(timer))
      {
        pollingInterval = timer.Interval;
        allowStart = timer.Enabled;
        // Unhooking first stops the old timer's Disposed event from calling back into this method
        // while it runs.
        UnhookPollingTimer(timer);
        timer.Dispose();
      }

      var newTimer = new System.Timers.Timer(pollingInterval);

      HookPollingTimer(newTimer);
      this.pollingTimer = newTimer;
      newTimer.Enabled = true;
    }

    private void HookPollingTimer(System.Timers.Timer timer)
    {
      Check.ThrowIfArgIsNull(timer, "timer");
      timer.Disposed += PollingTimer_Disposed;
      timer.Elapsed += PollingTimer_Elapsed;
    }

    private void UnhookPollingTimer(System.Timers.Timer timer)
    {
      Check.ThrowIfArgIsNull(timer, "timer");
      timer.Disposed -= PollingTimer_Disposed;
      timer.Elapsed -= PollingTimer_Elapsed;
    }

    private void PollingTimer_Disposed(object sender, EventArgs e)
    {
      var timer = sender as System.Timers.Timer;
      if(Check.IsNull(timer))
      {
        return;
      }

      // A timer that is no longer current is detached here. The current one is detached inside
      // RecreatePollingTimer, which then builds its replacement.
      if(! ReferenceEquals(timer, pollingTimer))
      {
        UnhookPollingTimer(timer);
      }

      RecreatePollingTimer();
    }

    private void PollingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      var timer = sender as System.Timers.Timer;
      if(Check.IsNull(timer))
      {
        return;
      }

      if(! ReferenceEquals(timer, pollingTimer))
      {
        UnhookPollingTimer(timer);
      }

      // This runs on the timer's callback thread and blocks there for the whole download; ticks
      // that overlap a running check are merged by the downloader.
      FeedDownloader.RequestCheckForUpdate();
    }

    private void AutoUpdateManager_FeedDocumentChanged(object sender, EventArgs e)
    {
      InstallNewestVersionIfCan();
    }

    private bool AreAlphaVersionsAllowed()
    {
      var any = Environment.GetCommandLineArgs().Any(arg => arg.InvariantlyEquals("/allowAlphaVersions"));
      return any;
    }

    private bool AreBetaVersionsAllowed()
    {
      var any = Environment.GetCommandLineArgs().Any(arg => arg.InvariantlyEquals("/allowBetaVersions"));
      return any;
    }
  }
}
