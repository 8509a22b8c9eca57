using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace GARDAFEN;

/// <summary>
/// Сервер ABC_protocol: принимает соединения узлов на TCP 45001 и ведёт сеансы, прямые и пришедшие через прокси.
/// </summary>
public sealed class TcpServer
{
    const int Port = 45001;

    readonly StorageService _service;
    readonly Action<string> _log;
    readonly CancellationTokenSource _stop = new();
    readonly ConcurrentDictionary<Task, byte> _sessions = new();
    TcpListener? _listener;

    /// <summary>Создаёт сервер; порт открывает только <see cref="Start"/>.</summary>
    public TcpServer(StorageService service, Action<string> log)
    {
        _service = service;
        _log = log;
    }

    /// <summary>Текст состояния сервера; «слушает» в нём означает, что порт 45001 открыт.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Число идущих сеансов, прямых и через прокси.</summary>
    public int ActiveSessions => _sessions.Count;

    /// <summary>Открывает порт 45001 и запускает приём соединений в фоне. Не бросает исключений.</summary>
    public void Start()
    {
        var listener = new TcpListener(IPAddress.Any, Port);
        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА (сервер ABC_protocol): {ex.GetType().Name}: {ex.Message}");
            StatusChanged?.Invoke($"Сервер: не запущен — порт {Port} недоступен ({ex.Message})");
            return;
        }
        _listener = listener;
        _log($"Сервер ABC_protocol слушает порт TCP {Port}");
        StatusChanged?.Invoke($"Сервер: слушает порт {Port}");
        _ = Task.Run(() => AcceptLoopAsync(listener));
    }

    /// <summary>
    /// Останавливает приём, прерывает сеансы и ждёт их не дольше <see cref="Protocol.Timeout"/>.
    /// Повторный вызов безопасен; ошибки только пишутся в журнал.
    /// </summary>
    public async Task StopAsync()
    {
        try
        {
            _stop.Cancel();
            _listener?.Stop();
            await Task.WhenAny(Task.WhenAll(_sessions.Keys), Task.Delay(Protocol.Timeout));
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА (остановка сервера ABC_protocol): {ex.GetType().Name}: {ex.Message}");
        }
        StatusChanged?.Invoke("Сервер: остановлен");
    }

    /// <summary>Ведёт сеанс на соединении, склеенном прокси; соединение закрывает сам.</summary>
    public Task ServeProxiedAsync(Protocol.Connection c) => Track(SessionAsync(c));

    async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            try
            {
                var c = new Protocol.Connection(await listener.AcceptTcpClientAsync());
                // A session of its own on the pool, so a handler that completes synchronously
                // never holds up the accept loop.
                _ = Track(Task.Run(() => SessionAsync(c)));
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log($"ОШИБКА СЕТИ (приём соединения): {ex.GetType().Name}: {ex.Message}");
                // A pause keeps a persistent accept error from flooding the log.
                await Task.Delay(1000);
            }
        }
    }

    Task Track(Task session)
    {
        _sessions.TryAdd(session, 0);
        _ = session.ContinueWith(t => _sessions.TryRemove(t, out _), TaskScheduler.Default);
        return session;
    }

    async Task SessionAsync(Protocol.Connection c)
    {
        // The service token ends relayed sessions too, since Proxy.StopAsync waits only briefly.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _service.ShutdownToken);
        var ct = cts.Token;
        // After a desync (a 202 body may still be arriving), a timeout or an error, the peer's
        // bye is not awaited: the next bytes may not be a line.
        bool inSync = true;
        try
        {
            if (await _service.ServerHandshakeAsync(c, ct))
                while (await c.ReadLineAsync(ct) is { } line)
                    if (!await _service.HandleServerCommandAsync(c, line, ct))
                    {
                        inSync = c.PeerSaidBye;
                        break;
                    }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            inSync = false;
        }
        catch (Exception ex)
        {
            inSync = false;
            _log($"ОШИБКА СЕТИ (входящее соединение, {c.Peer}): {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _service.OnServerSessionClosed(c);
            bool wasBye = c.PeerSaidBye;
            await c.SendByeAsync(_log);
            if (!wasBye && inSync)
                await c.WaitPeerByeAsync();
            await c.DisposeAsync();
        }
    }
}
