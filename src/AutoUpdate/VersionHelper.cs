/*
 * Returns the version already in field if it is set, and otherwise parses versionString, giving
 * null when that text is blank or invalid; the parsed value is never stored back into field.
 */
using System;

namespace Calmezo.Connector.AutoUpdate
{
	internal static class VersionHelper
	{
		public static Version GetOrTryParseVersion(ref Version field, string versionString)
		{
			Version version = field;
			if (version.IsNotNull())
			{
				return version;
			}
			if (string.IsNullOrWhiteSpace(versionString))
			{
				return null;
			}
			if (Version.TryParse(versionString, out version))
			{
				return version;
			}
			return null;
		}
	}
}
