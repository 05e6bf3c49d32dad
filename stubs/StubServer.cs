// Stand-in for the studio's servers: the crash report server and the update server. Not the real
// service; it stores each POST body as a new file in its folder and serves GET requests from it.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace TORMETRO.Stubs;

public static class StubServer
{
    /// <summary>
    /// StubServer.exe &lt;port&gt; &lt;folder&gt;: serves until stopped.
    /// </summary>
    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine($"Serving {Path.GetFullPath(args[1])} on http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string folder)
    {
        Directory.CreateDirectory(folder);
        HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Handle(context, folder);
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Handle(HttpListenerContext context, string folder)
    {
        using HttpListenerResponse response = context.Response;
        // One connection per request: under Mono, a reused keep-alive connection now and then fails.
        response.KeepAlive = false;
        if (context.Request.HttpMethod == "POST")
        {
            using FileStream file = File.Create(Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.post"));
            context.Request.InputStream.CopyTo(file);
            return;
        }
        // The URL's path is already free of dot segments, so it stays inside the folder.
        string path = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
        if (!File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }
        byte[] content = File.ReadAllBytes(path);
        response.ContentLength64 = content.Length;
        response.OutputStream.Write(content, 0, content.Length);
    }
}
