/*
 * Orders app package versions, read from JSON, against each other or against System.Version by
 * comparing Major, Minor, Patch and PreReleaseNumber in turn, where the first non-zero result
 * decides. Text and Type play no part in the ordering.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Calmezo.Connector.AutoUpdate.Api.V1.GetVersions
{
	public enum AppVersionType
	{
		Alpha = 1,
		Beta = 2,
		Release = 3,
	}

	public sealed class AppPackageVersion : IComparable<AppPackageVersion>, IComparable<Version>
	{
		/// <summary>
		/// Major version number
		/// </summary>	
		public int? Major { get; set; }

		/// <summary>
		/// Minor version number
		/// </summary>
		public int? Minor { get; set; }

		/// <summary>
		/// Patch number
		/// </summary>
		public int? Patch { get; set; }

		public int? PreReleaseNumber { get; set; }

		[JsonProperty("String")]
		public string Text { get; set; }

		
		public AppVersionType Type { get; set; }

		/// <summary>
		/// True only when a is strictly above b; a missing a is never greater, and any present a
		/// beats a missing b.
		/// </summary>
		public static bool IsGreaterThan(Version a, AppPackageVersion b)
		{
			if (Check.IsNull(a)) return false;
			if (Check.IsNull(b)) return true;

			return 0 > b.CompareTo(a);
		}

		public int CompareTo(AppPackageVersion other)
		{
			if (ReferenceEquals(other, this)) return 0;
			if (Check.IsNull(other)) return -1;

			// The default comparer ranks null below any number, so a null part sorts before 0.
			var comparer = Comparer<int?>.Default;

			int result;

			result = comparer.Compare(Major, other.Major);
			if (0 != result) return result;

			result = comparer.Compare(Minor, other.Minor);
			if (0 != result) return result;

			result = comparer.Compare(Patch, other.Patch);
			if (0 != result) return result;

			result = comparer.Compare(PreReleaseNumber, other.PreReleaseNumber);
			if (0 != result) return result;

			return 0;
		}

		public int CompareTo(Version other)
		{
			if (Check.IsNull(other)) return -1;

			var comparer = Comparer<int?>.Default;

			int result;

			result = comparer.Compare(Major, Math.Max(0, other.Major));
			if (0 != result) return result;

			result = comparer.Compare(Minor, Math.Max(0, other.Minor));
			if (0 != result) return result;

			result = comparer.Compare(Patch, Math.Max(0, other.Build));
			if (0 != result) return result;

			result = comparer.Compare(PreReleaseNumber, Math.Max(0, other.Revision));
			if (0 != result) return result;

			return 0;
		}
	}
}
