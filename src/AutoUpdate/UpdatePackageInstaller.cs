/*
 * Installs a downloaded zip package. It extracts the package into an emptied temp directory, reads
 * the product version of one known executable inside, and moves the extracted tree to a directory
 * named after that version under the application root. A directory of that name that already
 * exists is first renamed to the first free backup name. Install raises InstallStarted, then
 * InstallErrorOccurred if anything throws, and InstallEnded in every case. It never rethrows.
 * Cancellation is checked only between steps, not during extraction or the move.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Calmezo.Connector.IO;

namespace Calmezo.Connector.AutoUpdate
{
	public class UpdatePackageInstaller
	{
		public const string VersionDirPrefix = "v_";

		public event EventHandler InstallStarted;
		public event EventHandler<UpdatePackageInstallResultEventArgs> InstallEnded;
		public event EventHandler<ExceptionEventArgs> InstallErrorOccurred;

		private string _applicationRootDirectoryPath;

		public UpdatePackageInstaller(string applicationRootDirectoryPath)
		{
			if (string.IsNullOrWhiteSpace(applicationRootDirectoryPath))
				throw new ArgumentException("Path must be defined.", "applicationRootDirectoryPath");

			ApplicationRootDirectoryPath = applicationRootDirectoryPath;
		}

		public string ApplicationRootDirectoryPath
		{
			get { return _applicationRootDirectoryPath; }
			private set { _applicationRootDirectoryPath = value; }
		}

		/// <summary>
		/// Succeeded is true only after the move finishes. A package with no readable version gives
		/// false with no exception, and a failure gives false with ThrownException set.
		/// </summary>
		public UpdatePackageInstallResult Install(string filePath, CancellationToken cancelToken)
		{
			var result = new UpdatePackageInstallResult();

			Exception exception = null;
			try
			{
				OnInstallStarted(EventArgs.Empty);

				// A cancel request throws OperationCanceledException here, which is caught below
				// and reported like any other error.
				cancelToken.ThrowIfCancellationRequested();

				string tempDirPath = IOHelper.GetTempPath("Calmezo.Connector", "Install");
				cancelToken.ThrowIfCancellationRequested();

				// Emptying the directory first matters because extracting into it would fail on
				// files left over from an earlier run.
				IOHelper.EnsureEmptyDirectory(tempDirPath);
				cancelToken.ThrowIfCancellationRequested();

				using (var archive = ZipFile.Open(filePath, ZipArchiveMode.Read))
				{
					ZipFileExtensions.ExtractToDirectory(archive, tempDirPath);
				}
				cancelToken.ThrowIfCancellationRequested();

				Version updateVersion = FindUpdateVersion(tempDirPath);
				// This return still runs the finally block, so InstallEnded fires with Succeeded
				// false and a null exception, and the extracted files stay in the temp directory.
				if (updateVersion.IsNull())
				{
					result.Succeeded = false;
					return result;
				}
				result.PackageVersion = updateVersion;

				string targetVersionDirName = "{0}{1}".ToInvariantFormat(VersionDirPrefix, updateVersion);
				string targetVersionDirPath = Path.Combine(ApplicationRootDirectoryPath, targetVersionDirName);
				result.VersionDirectoryPath = targetVersionDirPath;

				// Any existing directory at the target path is moved aside first so the move below
				// has a free destination.
				PrepareTargetDirPath(targetVersionDirPath);

				IOHelper.MoveDirectory(tempDirPath, targetVersionDirPath);

				result.Succeeded = true;
			}
			catch (Exception ex)
			{
				X.StoreException(ref exception, ex);
				OnInstallErrorOccurred(new ExceptionEventArgs(ex));
			}
			finally
			{
				result.ThrownException = exception;

				OnInstallEnded(new UpdatePackageInstallResultEventArgs(result));
			}
			return result;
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

		private void PrepareTargetDirPath(string dirPath)
		{
			// The parent of the version directory is the application root, and it is created if
			// missing.
			string root = Path.GetDirectoryName(dirPath);

			IOHelper.EnsureExistingDirectory(root);

			if (!Directory.Exists(dirPath))
			{
				return;
			}
			string dirName = Path.GetFileName(dirPath);
			for (int i = 0; i < int.MaxValue; i++)
			{
				string backupDirName = "{0}{1}{2}".ToInvariantFormat(dirName, "_backup", i);

				string backupDirPath = Path.Combine(root, backupDirName);
				if (Directory.Exists(backupDirPath))
				{
					continue;
				}
				Directory.Move(dirPath, backupDirPath);
				break;
			}
		}

		/// <summary>
		/// Returns null when the executable is missing or when its ProductVersion does not parse as
		/// a Version; for example, "2.1.0-beta" fails to parse.
		/// </summary>
		private Version FindUpdateVersion(string dirPath)
		{
			string exePath = Path.Combine(dirPath, "TormeDor.exe");
			if (!File.Exists(exePath))
			{
				return null;
			}
			var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
			string versionString = fileInfo.ProductVersion;
			if (string.IsNullOrWhiteSpace(exePath))
			{
				return null;
			}
			Version version;
			if (Version.TryParse(versionString, out version))
			{
				return version;
			}
			return null;
		}
	}
}
