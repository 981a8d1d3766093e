/*
 * Runs feed checks one at a time and reports each result or error through events.
 * RequestCheckForUpdate sets a pending flag and then tries to become the checking thread. A caller
 * that finds a check in progress returns at once, and the running loop sees the flag and checks
 * again, so any number of requests made during one pass cause exactly one more pass. While a
 * download runs, CancelAsync invokes the cancel action stored for it.
 */
using Calmezo.Connector.AutoUpdate.Api.V1.GetVersions;
using System;
using System.IO;
using System.Threading;

namespace Calmezo.Connector.AutoUpdate
{
  public class UpdateFeedDownloader
  {
    /// <summary>
    /// Set to 1 when a check has been requested but has not started; read and reset only through
    /// atomic exchanges.
    /// </summary>
    private int checkForUpdateWasRequested;
    private bool isCheckingForUpdate;
    private readonly object syncRoot = new object();
    private Action cancelDownloadAction;

    public event EventHandler<ValueEventArgs<AppPackages>> FeedDocumentDownloaded;
    public event EventHandler<ExceptionEventArgs> DownloadErrorOccured;

    public void RequestCheckForUpdate()
    {
      Interlocked.Exchange(ref checkForUpdateWasRequested, 1);
      CheckForUpdateIfIsNotAlreadyChecking();
    }

    public void CancelAsync()
    {
      this.cancelDownloadAction.NCall();
    }

    protected virtual void OnFeedDocumentDownloaded(ValueEventArgs<AppPackages> args)
    {
      this.FeedDocumentDownloaded.Raise(this, args);
    }

    protected virtual void OnDownloadErrorOccured(ExceptionEventArgs args)
    {
      this.DownloadErrorOccured.Raise(this, args);
    }

    private bool CheckForUpdateIfIsNotAlreadyChecking()
    {
      if(isCheckingForUpdate)
      {
        return false;
      }

      bool lockTaken = false;
      try
      {
        // TryEnter does not wait: a thread that loses the race returns false and leaves its
        // pending flag for the thread holding the lock.
        Monitor.TryEnter(syncRoot, ref lockTaken);
        if(! lockTaken)
        {
          return false;
        }

        // Monitor is re-entrant, so an event handler on the checking thread that requests another
        // check reaches this point and returns, leaving its flag for the loop.
        if(isCheckingForUpdate)
        {
          return false;
        }

        try
        {
          this.isCheckingForUpdate = true;
          Interlocked.Exchange(ref checkForUpdateWasRequested, 0);

          do
          {
            // Example: one request made during this pass sets the flag to 1; the exchange reads 1
            // and resets it to 0, so the loop runs one more pass and ends when the exchange reads
            // 0.
            CheckForUpdate();
          } while(0 != Interlocked.Exchange(ref checkForUpdateWasRequested, 0));
        }
        finally
        {
          this.isCheckingForUpdate = false;
        }

        return true;
      }
      finally
      {
        if(lockTaken)
        {
          Monitor.Exit(syncRoot);
        }
      }
    }

    private void CheckForUpdate()
    {
      try
      {
        var client = ApiClient.Create();
        var cancelSource = new CancellationTokenSource();
        AppPackages feedDocument;
        try
        {
          // The action captures this pass's token source and is cleared as soon as the download
          // returns or throws.
          this.cancelDownloadAction = () => cancelSource.Cancel();
          feedDocument = client.GetVersions(cancelSource.Token);
        }
        finally
        {
          this.cancelDownloadAction = null;
        }

        // An exception thrown by a handler of this event is caught below and also reported as a
        // download error.
        OnFeedDocumentDownloaded(new ValueEventArgs<AppPackages>(feedDocument));
      }
      catch(Exception ex)
      {
        OnDownloadErrorOccured(new ExceptionEventArgs(ex));
      }
    }
  }
}
