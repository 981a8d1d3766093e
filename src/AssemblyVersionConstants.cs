/// <summary>
/// These constants are used to properly set the version number
/// </summary>
class AssemblyVersionConstants
{
    public const string ManualVersion = "0.1.17";
    public const string BuildServerVersion = "0";
    public const string FullVersion = ManualVersion + "." + BuildServerVersion;
}
