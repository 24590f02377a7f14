// Stand-in for the launcher's update, self-update, core-repair and test-server file servers, which
// cannot be had here. `UpdateServer.exe ROOT` listens on 127.0.0.1 on every port that ROOT has a
// folder for and serves that folder:
//   GET FILE                 the file, or 404;
//   GET DIR/manifest.txt     the file when it exists, else "path|size|md5" for every file under
//                            DIR/files/ (backslash paths);
//   GET t/NAME/...           403 when the folder t/NAME does not exist (a wrong test password).
// A port's folder with no files still accepts connections (the game port only needs that).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        using (Serve(args[0]))
        {
            Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " on 127.0.0.1; Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>Starts one listener per numeric folder of root; disposing stops them all.</summary>
    public static IDisposable Serve(string root)
    {
        var listeners = new List<HttpListener>();
        foreach (var dir in Directory.GetDirectories(root))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var port)) continue;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listeners.Add(listener);
            Task.Run(() => Loop(listener, dir));
        }
        return new Stopper(listeners);
    }

    sealed class Stopper : IDisposable
    {
        readonly List<HttpListener> listeners;
        public Stopper(List<HttpListener> listeners) { this.listeners = listeners; }
        public void Dispose() { foreach (var l in listeners) l.Close(); }
    }

    static async Task Loop(HttpListener listener, string dir)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context, dir); }
            catch (Exception) { context.Response.StatusCode = 500; }
            try { context.Response.Close(); } catch (Exception) { }
        }
    }

    static void Answer(HttpListenerContext context, string dir)
    {
        var parts = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        if (parts.Length >= 2 && parts[0] == "t" && !Directory.Exists(Path.Combine(dir, "t", parts[1])))
        {
            context.Response.StatusCode = 403;
            return;
        }
        var path = Path.Combine(new[] { dir }.Concat(parts).ToArray());
        byte[] body;
        if (File.Exists(path)) body = File.ReadAllBytes(path);
        else if (parts.Length > 0 && parts[parts.Length - 1] == "manifest.txt") body = Manifest(Path.Combine(Path.GetDirectoryName(path), "files"));
        else { context.Response.StatusCode = 404; return; }
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
    }

    static byte[] Manifest(string files)
    {
        var text = new StringBuilder();
        if (Directory.Exists(files))
            foreach (var file in Directory.GetFiles(files, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                using (var md5 = MD5.Create())
                    text.Append(file.Substring(files.Length + 1).Replace('/', '\\')).Append('|')
                        .Append(new FileInfo(file).Length).Append('|')
                        .Append(BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant())
                        .Append('\n');
        return Encoding.UTF8.GetBytes(text.ToString());
    }
}
