// Stand-in for the LIS web server: serves a folder on http://127.0.0.1:<port>/.
//   /lis/report/images/<path>  the file <folder>/<path> (update/_list, rpt/, etc/, sign/, DEPT_...),
//                              with Last-Modified and Content-Length
//   /api/printagent/update     [{"name": ..., "modifyTS": ...}] for the files in <folder>/etc,
//                              modifyTS being the last write in Unix epoch milliseconds
// Usage: mono LisWebServer.exe <folder> <port>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

static class Program
{
    const string ImagesPrefix = "/lis/report/images/";

    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[1]));
        listener.Start();
        Console.WriteLine("LIS web server stand-in: {0} on port {1}", root, args[1]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Serve(root, context.Request, context.Response);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    static void Serve(string root, HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        byte[] body;
        if (path == "/api/printagent/update")
        {
            DirectoryInfo etc = new DirectoryInfo(Path.Combine(root, "etc"));
            FileInfo[] files = etc.Exists ? etc.GetFiles() : new FileInfo[0];
            body = Encoding.UTF8.GetBytes("[" + string.Join(",", files.Select(f => string.Format("{{\"name\":\"{0}\",\"modifyTS\":{1}}}",
                f.Name.Replace("\\", "\\\\").Replace("\"", "\\\""), new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds()))) + "]");
            response.ContentType = "application/json";
        }
        else
        {
            string file = path.StartsWith(ImagesPrefix) ? Path.GetFullPath(Path.Combine(root, path.Substring(ImagesPrefix.Length))) : null;
            if (file == null || !file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            body = File.ReadAllBytes(file);
            response.Headers.Set("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("R"));
        }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
