/*
 * Holds one package entry from the versions feed: its version text and change log text.
 */
namespace Calmezo.Connector.AutoUpdate.Api.V1.GetVersions
{
  public class AppPackage
  {
    private string mChangeLog;
    private string mVersion;


    public string ChangeLog
    { get { return mChangeLog; } set { mChangeLog = value; } }

    public string Version
    { get { return mVersion; } set { mVersion = value; } }
  }
}
