/*
 * Event data for InstallEnded, carrying a copy of the install result that is set once.
 */
using System;

namespace Calmezo.Connector.AutoUpdate
{
	public class UpdatePackageInstallResultEventArgs : EventArgs
	{
		public UpdatePackageInstallResultEventArgs(UpdatePackageInstallResult result)
		{
			Result = result;
		}

		public UpdatePackageInstallResult Result { get; private set; }
	}
}
