// Stand-in for the outside relay server (proxy) on TCP 45002: registration, port probe, host lists and glued sessions.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using static GARDAFEN.Protocol;

namespace GARDAFEN;

/// <summary>Прокси на TCP 45002: регистрирует узлы, проверяет их порт 45001, обменивается узлами и склеивает сеансы.</summary>
public sealed class Relay
{
    sealed record Node(Connection C, SemaphoreSlim Lock, string Ip, string? Grey);

    readonly TcpListener _listener;
    readonly Action<string> _log;
    readonly ConcurrentDictionary<string, Node> _nodes = new();
    readonly ConcurrentDictionary<string, HostInfo> _learned = new();
    readonly ConcurrentDictionary<string, (string Hwid, TaskCompletionSource<(Connection, TcpClient)> Glued)> _waiting = new();

    /// <summary>Прокси на адресе ip, порт 45002.</summary>
    public Relay(IPAddress ip, Action<string> log)
    {
        _listener = new TcpListener(ip, 45002);
        _log = log;
    }

    /// <summary>Запуск: relay.exe [адрес], по умолчанию 0.0.0.0.</summary>
    static void Main(string[] args)
    {
        new Relay(IPAddress.Parse(args.Length > 0 ? args[0] : "0.0.0.0"), s => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {s}")).Start();
        Task.Delay(-1).Wait();
    }

    /// <summary>Открывает порт и принимает соединения в фоне.</summary>
    public void Start()
    {
        _listener.Start();
        _log($"Прокси слушает {_listener.LocalEndpoint}");
        _ = Task.Run(async () =>
        {
            // Stop ends the loop with an exception.
            try { while (true) { var client = await _listener.AcceptTcpClientAsync(); _ = Task.Run(() => ServeAsync(client)); } }
            catch (Exception) { }
        });
    }

    /// <summary>Закрывает порт; идущие соединения не прерываются.</summary>
    public void Stop() => _listener.Stop();

    async Task ServeAsync(TcpClient client)
    {
        var c = new Connection(client);
        bool glued = false;
        try
        {
            var line = await c.ReadLineAsync(default);
            if (line == null || IsBye(line)) return;
            switch (CodeOf(line))
            {
                case "001": await ListenAsync(c, line); break;
                case "003": await ProbeAsync(c); break;
                case "010": glued = await OpenSessionAsync(c, client, line); break;
                // Only the sid and the target's HWID are checked here; the initiator's side answers 022 and splices.
                case "021" when Args(line, "021 data:") is [var sid, var hwid] && _waiting.TryRemove(sid, out var w)
                                && w.Hwid == hwid && w.Glued.TrySetResult((c, client)):
                    glued = true;
                    break;
                case "021": await c.WriteLineAsync("500;unknown_session", default, false); break;
                default: await c.WriteLineAsync("500;unknown_command", default, false); break;
            }
        }
        catch (Exception ex) { _log($"ОШИБКА СЕТИ ({c.RemoteIp}): {ex.GetType().Name}: {ex.Message}"); }
        finally
        {
            // Every bye is answered with a bye, after the peer's own.
            if (!glued)
            {
                if (!c.PeerSaidBye) await c.WaitPeerByeAsync();
                await c.SendByeAsync(null);
                await c.DisposeAsync();
            }
        }
    }

    // Fields after head, separated by ';'; null when the line has another head.
    static string[]? Args(string line, string head) =>
        line.StartsWith(head, StringComparison.Ordinal) ? line.Substring(head.Length).Split(';') : null;

    // The control connection: 002, then pongs and host lists until bye or ProxyPingInterval + Timeout of silence.
    async Task ListenAsync(Connection c, string line)
    {
        var f = Args(line, "001 listen:");
        if (f is not { Length: 2 or 3 } || !IsValidHwid(f[0]))
        {
            await c.WriteLineAsync("500;bad_format", default, false);
            return;
        }
        var hwid = f[0];
        var node = new Node(c, new SemaphoreSlim(1, 1), c.RemoteIp, f.ElementAtOrDefault(2));
        if (!_nodes.TryAdd(hwid, node))
        {
            await c.WriteLineAsync("500;already_connected", default, false);
            return;
        }
        try
        {
            await SendAsync(node, "002 listening:2");
            _log($"Узел {ShortHwid(hwid)} ({c.RemoteIp}) зарегистрирован");
            while (await c.ReadLineAsync(ProxyPingInterval + Protocol.Timeout, default) is { } l && !IsBye(l))
                switch (CodeOf(l))
                {
                    case "130": await SendAsync(node, "131 pong"); break;
                    case "120" or "129":
                        var hosts = _nodes.Select(n => new HostInfo(n.Key, n.Value.Ip, n.Value.Grey))
                            .Concat(_learned.Values.Where(h => !_nodes.ContainsKey(h.Hwid))).ToList();
                        await SendAsync(node, IKnow(hosts).Item1);
                        break;
                    case "122":
                        foreach (var e in ParseHostList(l, false) ?? new List<string>())
                            if (ParseHostEntry(e) is { } h) _learned[h.Hwid] = h;
                        break;
                }
        }
        finally
        {
            _nodes.TryRemove(hwid, out _);
            _log($"Узел {ShortHwid(hwid)} ({c.RemoteIp}): управляющее соединение закрыто");
        }
    }

    // Control lines come from the control loop and from 010 handlers at the same time.
    static async Task SendAsync(Node n, string line)
    {
        await n.Lock.WaitAsync();
        try { await n.C.WriteLineAsync(line, default, false); }
        finally { n.Lock.Release(); }
    }

    // 003: is the source address reachable on 45001.
    async Task ProbeAsync(Connection c)
    {
        bool open = false;
        try
        {
            // The node waits Timeout for 004: a connect that is silently dropped must be given up well before that.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var p = await Connection.ConnectAsync(c.RemoteIp, cts.Token);
            open = true;
            await p.SendByeAsync(null);
            await p.DisposeAsync();
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException or OperationCanceledException) { }
        await c.WriteLineAsync($"004 probe_result:{(open ? "open" : "closed")};{c.RemoteIp}", default, false);
    }

    // 010: 020 to the target, wait for its 021, then 022 and 011 and a transparent pipe.
    async Task<bool> OpenSessionAsync(Connection c, TcpClient client, string line)
    {
        if (Args(line, "010 connect:") is not [var target, var from] || !_nodes.TryGetValue(target, out var node))
        {
            await c.WriteLineAsync("500;not_registered", default, false);
            return false;
        }
        var sid = Guid.NewGuid().ToString("N");
        var glued = new TaskCompletionSource<(Connection, TcpClient)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[sid] = (target, glued);
        try
        {
            await SendAsync(node, $"020 incoming:{sid};{from};ip={c.RemoteIp}");
            await Task.WhenAny(glued.Task, Task.Delay(Protocol.Timeout));
        }
        finally { _waiting.TryRemove(sid, out _); }
        // Cancelling fails only when the target glued in the meantime.
        if (glued.TrySetCanceled())
        {
            await c.WriteLineAsync("500;timeout", default, false);
            return false;
        }
        var (d, data) = glued.Task.Result;
        // Neither side sends before its answer, so no bytes wait in the line buffers.
        await d.WriteLineAsync("022 glued", default, false);
        await c.WriteLineAsync("011 connected", default, false);
        _log($"Сеанс {sid}: {ShortHwid(from)} ({c.RemoteIp}) → {ShortHwid(target)} склеен");
        _ = Task.WhenAll(CopyAsync(client, data), CopyAsync(data, client)).ContinueWith(_ => { client.Dispose(); data.Dispose(); });
        return true;
    }

    // A close is passed on as a half-close; a failure ends both directions.
    static async Task CopyAsync(TcpClient from, TcpClient to)
    {
        try
        {
            await from.GetStream().CopyToAsync(to.GetStream());
            to.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
            from.Close();
            to.Close();
        }
    }
}
