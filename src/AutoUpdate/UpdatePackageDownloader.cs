/*
 * Downloads an update package for a given version to a file in the target directory and reports
 * the progress through events. Download wraps DownloadCore, which asks ApiClient for the package
 * URL, clears any old file at the target path, and then blocks on a WebClient download while
 * passing its progress events on. The cancel token is tied to the WebClient so that a cancel
 * request stops the transfer. Download never rethrows. Errors are reported through
 * DownloadErrorOccurred, and DownloadEnded fires in every case with the result.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Calmezo.Connector.IO;

namespace Calmezo.Connector.AutoUpdate
{
	public class UpdatePackageDownloader
	{
		public event EventHandler DownloadStarted;
		public event EventHandler<UpdatePackageDownloadEndedEventArgs> DownloadEnded;
		public event EventHandler<ExceptionEventArgs> DownloadErrorOccurred;
		public event DownloadProgressChangedEventHandler DownloadProgressChanged;

		private string _targetDirectoryPath;

		public UpdatePackageDownloader(string targetDirectoryPath)
		{
			if (string.IsNullOrWhiteSpace(targetDirectoryPath))
				throw new ArgumentException("Path must be defined.", "targetDirectoryPath");

			TargetDirectoryPath = targetDirectoryPath;
		}

		public string TargetDirectoryPath
		{
			get { return _targetDirectoryPath; }
			private set { _targetDirectoryPath = value; }
		}

		/// <summary>
		/// Returns the saved file path, or null when the download threw or did not complete. The
		/// caller gets no exception and must check the return value or the DownloadEnded arguments.
		/// </summary>
		public string Download(string version, CancellationToken cancelToken)
		{
			string filePath = null;
			Exception exception = null;
			try
			{
				OnDownloadStarted(EventArgs.Empty);
				filePath = DownloadCore(version, cancelToken);
			}
			catch (Exception ex)
			{
				X.StoreException(ref exception, ex);
				OnErrorOccurred(new ExceptionEventArgs(ex));
			}
			finally
			{
				// A null path, for example after a failed or cancelled transfer, makes hasUpdate
				// false. The caught exception, if there was one, goes into the same arguments.
				bool hasUpdate = !string.IsNullOrWhiteSpace(filePath);
				var resultArgs = new UpdatePackageDownloadEndedEventArgs(hasUpdate, filePath, exception);
				OnDownloadEnded(resultArgs);
			}
			return filePath;
		}

		protected virtual void OnDownloadStarted(EventArgs args)
		{
			DownloadStarted.Raise(this, args);
		}

		protected virtual void OnDownloadEnded(UpdatePackageDownloadEndedEventArgs args)
		{
			DownloadEnded.Raise(this, args);
		}

		protected virtual void OnErrorOccurred(ExceptionEventArgs args)
		{
			DownloadErrorOccurred.Raise(this, args);
		}

		protected virtual void OnDownloadProgressChanged(DownloadProgressChangedEventArgs args)
		{
			var eh = DownloadProgressChanged;
			if (eh.IsNotNull())
				eh(this, args);
		}

		private string DownloadCore(string version, CancellationToken cancelToken)
		{
			var client = ApiClient.Create();

			string url = client.GetAppPackageDataDownloadUrl(version);

			string targetFilePath = PrepareTargetFilePath(version);

			bool completed = false;

			using (var webClient = new WebClient())
			{
				// A cancel request calls CancelAsync, which cancels the task that waitTask.Wait is
				// blocking on.
				cancelToken.Register(webClient.CancelAsync);
				// The handler sets completed only when the transfer was neither cancelled nor
				// failed, so DownloadCore returns null in those cases.
				AsyncCompletedEventHandler handler = (sender, e) =>
				{
					if (!e.Cancelled && e.Error.IsNull())
					{
						completed = true;
					}
				};
				try
				{
					webClient.DownloadFileCompleted += handler;
					webClient.DownloadProgressChanged += DownloadClient_DownloadProgressChanged;

					Task waitTask = webClient.DownloadFileTaskAsync(url, targetFilePath);
					// This blocks the calling thread until the transfer ends. A cancelled or
					// failed transfer makes Wait throw an AggregateException, which Download
					// catches and reports.
					waitTask.Wait();
				}
				finally
				{
					// Both handlers are removed even when Wait throws, before the WebClient is
					// disposed.
					webClient.DownloadFileCompleted -= handler;
					webClient.DownloadProgressChanged -= DownloadClient_DownloadProgressChanged;
				}
			}
			if (completed)
			{
				return targetFilePath;
			}
			return null;
		}

		private void DownloadClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			OnDownloadProgressChanged(e);
		}

		private string PrepareTargetFilePath(string version)
		{
			// The version text supplies the file name. For example, "packages/1.4" gives "1.4",
			// while text that ends in a separator gives an empty name and falls back to the
			// default.
			string fileName = System.IO.Path.GetFileName(version);
			if (string.IsNullOrWhiteSpace(fileName))
			{
				fileName = "UpdatePackage.zip";
			}
			string dirPath = TargetDirectoryPath;
			string filePath = System.IO.Path.Combine(dirPath, fileName);

			IOHelper.EnsureDirectoryForFile(filePath);

			// An existing file at the same path is deleted first, so the download always writes a
			// fresh file.
			IOHelper.DeleteFileIfExists(filePath);

			return filePath;
		}
	}
}
