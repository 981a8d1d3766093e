using System.Reflection;

[assembly: AssemblyVersion(AssemblyVersionConstants.FullVersion)]
[assembly: AssemblyFileVersion(AssemblyVersionConstants.FullVersion)]
