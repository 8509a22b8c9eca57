// Stand-in for ДСХД's update server: serves a manifest and a zip package built from the given files.
// Start: mono UpdateServer.exe http://127.0.0.1:8093/ <version> <min_supported_version> <file|folder>...
// The program then reads GARDAFEN_UPDATE_URL=http://127.0.0.1:8093/manifest.json.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace GARDAFEN;

/// <summary>Заглушка сервера обновлений: манифест по любому адресу, кроме *.zip, и пакет по package.zip.</summary>
public sealed class UpdateServer : IDisposable
{
    readonly HttpListener _http = new();
    readonly byte[] _manifest, _package;

    /// <summary>Собирает пакет из файлов и папок (папка — своим содержимым) и начинает слушать <paramref name="prefix"/>.</summary>
    public UpdateServer(string prefix, string version, string minVersion, params string[] paths)
    {
        using (var ms = new MemoryStream())
        {
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                foreach (var p in paths.Select(Path.GetFullPath))
                    foreach (var f in Directory.Exists(p) ? Directory.GetFiles(p, "*", SearchOption.AllDirectories) : [p])
                        zip.CreateEntryFromFile(f, f == p ? Path.GetFileName(p) : f.Substring(p.Length + 1).Replace('\\', '/'));
            _package = ms.ToArray();
        }
        _manifest = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"min_supported_version\":\"{minVersion}\"," +
            $"\"url\":\"package.zip\"}}");
        _http.Prefixes.Add(prefix);
        _http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _http.GetContext(); }
            catch (Exception) { return; }   // the listener was stopped
            var body = ctx.Request.Url.AbsolutePath.EndsWith(".zip") ? _package : _manifest;
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} → {body.Length} байт");
            ctx.Response.ContentLength64 = body.Length;
            try { ctx.Response.OutputStream.Write(body, 0, body.Length); ctx.Response.Close(); }
            catch (Exception ex) { Console.WriteLine("ОШИБКА: " + ex.Message); }
        }
    }

    /// <summary>Перестаёт слушать.</summary>
    public void Dispose() => _http.Close();

    static void Main(string[] args)
    {
        using var server = new UpdateServer(args[0], args[1], args[2], args.Skip(3).ToArray());
        Console.WriteLine($"Сервер обновлений {args[0]}: версия {args[1]}, минимальная {args[2]}");
        Thread.Sleep(Timeout.Infinite);
    }
}
