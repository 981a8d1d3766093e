/*
 * Wraps the array of package entries parsed from one versions feed response.
 */
namespace Calmezo.Connector.AutoUpdate.Api.V1.GetVersions
{
  public class AppPackages
  {
    private AppPackage[] mPackages;


    public AppPackage[] Packages
    { get { return mPackages; } set { mPackages = value; } }
  }
}
