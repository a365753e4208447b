// Stand-in for the web services that the plug-in calls: the update repository, the licence service and the partners
// page. RepositoryServer.exe [folder] [port] listens on 127.0.0.1 only (port 5055 by default): GET serves the files
// of the folder (www beside the program by default), GET ?crmId=N answers the partners page partners/N.html (404 when
// absent), and every other request, a licence request, is refused with 403.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace RepositoryServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
            var port = args.Length > 1 ? int.Parse(args[1]) : 5055;
            using (Start(folder, port))
            {
                Console.WriteLine($"Serving '{Path.GetFullPath(folder)}' on http://127.0.0.1:{port}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static HttpListener Start(string folder, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext(), Path.GetFullPath(folder));
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                    {
                        // The listener is stopped.
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            var request = context.Request;
            var crmId = request.QueryString["crmId"];
            var file = Path.Combine(folder, crmId != null ? $"partners/{crmId}.html" : request.Url.AbsolutePath.TrimStart('/'));
            var response = context.Response;
            response.StatusCode = request.HttpMethod != "GET" ? 403 : File.Exists(file) ? 200 : 404;
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {response.StatusCode}");
            if (response.StatusCode == 200)
            {
                var content = File.ReadAllBytes(file);
                response.OutputStream.Write(content, 0, content.Length);
            }
            response.Close();
        }
    }
}
