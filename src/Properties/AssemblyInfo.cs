using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("TormeDor")]
[assembly: AssemblyProduct("Calmezo Connector")]
[assembly: AssemblyVersion(AssemblyVersionConstants.FullVersion)]
[assembly: AssemblyFileVersion(AssemblyVersionConstants.FullVersion)]
[assembly: InternalsVisibleTo("TormeDor.Tests")]
