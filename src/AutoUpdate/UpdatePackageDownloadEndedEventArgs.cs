/*
 * Carries the outcome of a package download: a success flag, the path of the saved package file
 * and any exception thrown. All three values are set once in the constructor.
 */
using System;

namespace Calmezo.Connector.AutoUpdate
{
  public class UpdatePackageDownloadEndedEventArgs : EventArgs
  {
    public UpdatePackageDownloadEndedEventArgs(bool succeeded, string packageFilePath, Exception thrownException)
    {
      this.Succeeded = succeeded;
      this.PackageFilePath = packageFilePath;
      this.ThrownException = thrownException;
    }

    public bool Succeeded { get; private set; }
    public string PackageFilePath { get; private set; }
    public Exception ThrownException { get; private set; }
  }
}
