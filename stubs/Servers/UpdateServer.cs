// Stand-in for the online-update server, which isn't here: answers GET .../<component>/Version_<v>.zip
// with the folder <packagesFolder>/<component> packed as a zip, the run bits of its files kept.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Servers
{
    public static class UpdateServer
    {
        public static HttpListener Start(int port, string packagesFolder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var segments = context.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    var folder = segments.Length < 2 ? null : Path.Combine(packagesFolder, segments[^2]);
                    if (folder == null || !Directory.Exists(folder) || !segments[^1].StartsWith("Version_") || !segments[^1].EndsWith(".zip"))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        continue;
                    }

                    using var zip = new MemoryStream();
                    ZipFile.CreateFromDirectory(folder, zip);
                    context.Response.ContentType = "application/zip";
                    context.Response.Close(zip.ToArray(), false);
                }
            });
            return listener;
        }
    }
}
