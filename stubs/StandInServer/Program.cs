// Stand-in for the update platform and for Rollbar's item API, both servers that are not rebuilt here.
//   mono StandInServer.exe <port> <packages folder>
// listens on http://127.0.0.1:<port>/ and answers
//   GET  .../Package/Connector/Versions        the <version>.zip files of the folder as [{"Version","ChangeLog"}]
//   GET  .../Package/Connector/<version>/Data  that <version>.zip, 404 when there is none
//   POST .../api/1/item/                       prints the item and answers as Rollbar's API does
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

internal static class Program
{
    private static void Main(string[] args)
    {
        string packagesDir = args[1];
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Stand-in platform and Rollbar listening on {0}", listener.Prefixes.First());
        for (;;)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Answer(context.Request, context.Response, packagesDir);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Stand-in failed to answer: {0}", ex.Message);
            }
            context.Response.Close();
        }
    }

    private static void Answer(HttpListenerRequest request, HttpListenerResponse response, string packagesDir)
    {
        string path = request.Url.AbsolutePath.TrimEnd('/');
        Console.WriteLine("Stand-in got {0} {1}", request.HttpMethod, path);
        Match data = Regex.Match(path, "/Package/Connector/([^/]+)/Data$");
        string zipPath = Path.Combine(packagesDir, data.Groups[1].Value + ".zip");
        if (path.EndsWith("/Package/Connector/Versions"))
        {
            var versions = Directory.GetFiles(packagesDir, "*.zip")
                .Select(file => "{\"Version\":\"" + Path.GetFileNameWithoutExtension(file) + "\",\"ChangeLog\":\"\"}");
            Write(response, "application/json", Encoding.UTF8.GetBytes("[" + string.Join(",", versions) + "]"));
        }
        else if (data.Success && File.Exists(zipPath))
        {
            Write(response, "application/zip", File.ReadAllBytes(zipPath));
        }
        else if (request.HttpMethod == "POST" && path.EndsWith("/api/1/item"))
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                Console.WriteLine("Stand-in Rollbar item: {0}", reader.ReadToEnd());
            }
            // Every posted item gets this success answer with a fresh uuid, whatever its access
            // token or body holds, whereas Rollbar's API answers a missing or invalid access token
            // with an error.
            Write(response, "application/json", Encoding.UTF8.GetBytes("{\"err\":0,\"result\":{\"id\":null,\"uuid\":\"" + Guid.NewGuid().ToString("N") + "\"}}"));
        }
        else
        {
            response.StatusCode = 404;
        }
    }

    private static void Write(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
