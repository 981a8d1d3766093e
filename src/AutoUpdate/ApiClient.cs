/*
 * Builds platform API URLs and fetches the list of available connector packages. Create takes the
 * base address from application settings and uses a fixed API name. GetVersions downloads the JSON
 * from {address}/{apiName}/Versions and wraps it in AppPackages. GetAppPackageDataDownloadUrl only
 * builds the URL for one version's data and does not contact the server.
 */
using System.Net.Cache;
using Calmezo.Connector.AutoUpdate.Api.V1.GetVersions;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Threading;

namespace Calmezo.Connector.AutoUpdate
{
  public class ApiClient
  {
    private string mPlatformAddress;
    private string mApiName;

    public string PlatformAddress
    { get { return mPlatformAddress; } set { mPlatformAddress = value; } }

    public string ApiName
    { get { return mApiName; } set { mApiName = value; } }


    public static ApiClient Create()
    {
      return new ApiClient
      {
        PlatformAddress = Properties.Settings.Default.PlatformAddress,
        ApiName = "Package/Connector"
      };
    }

    public AppPackages GetVersions(CancellationToken cancelToken)
    {
      var requestString = GetApiUrl("Versions");
      using (WebClient client = new WebClient())
      {
        cancelToken.Register(client.CancelAsync);
        // Bypassing the cache makes each poll reach the server, so a newly published version is
        // seen on the next check.
        client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        var str = client.DownloadString(requestString);
        var serializer = JsonSerializer.Create();
        using (var stringReader = new StringReader(str))
        {
          using (var reader = new JsonTextReader(stringReader) )
          {
            // The response body must be a bare JSON array of packages, not an object with a
            // Packages property.
            var pkgs = serializer.Deserialize<AppPackage[]>(reader);

            return new AppPackages
            {
              Packages = pkgs
            };
          }
        }
      }
    }

    public string GetAppPackageDataDownloadUrl(string version)
    {
      var url = GetApiUrl(version, "Data");
      return url;
    }

    private string GetApiUrl(params string[] path)
    {
      // Segments are joined with slashes after the base, so GetApiUrl("1.2.0", "Data") yields
      // {PlatformAddress}/Package/Connector/1.2.0/Data.
      var url = "{0}/{1}".ToInvariantFormat(PlatformAddress, ApiName);
      if(Check.IsNotNull(path))
      {
        var query = string.Join("/", path);
        url += "/{0}".ToInvariantFormat(query);
      }

      return url;
    }
  }
}
