/*
 * Holds the outcome of one install; as a struct, every holder gets its own copy.
 */
using System;

namespace Calmezo.Connector.AutoUpdate
{
	public struct UpdatePackageInstallResult
	{
		public bool Succeeded { get; set; }
		public string VersionDirectoryPath { get; set; }
		public Version PackageVersion { get; set; }
		public Exception ThrownException { get; set; }
	}
}
