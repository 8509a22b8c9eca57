using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using static GARDAFEN.Protocol;

namespace GARDAFEN;

public sealed partial class StorageService : IDisposable
{
    /// <summary>
    /// Отбор записей узлов из полученного списка: записи без адресов, с HWID собственного узла
    /// и повторы игнорируются; собственный адрес в IPex сбрасывается.
    /// </summary>
    private List<HostInfo> FilterHosts(IEnumerable<string> entries, out int rejected)
    {
        var result = new List<HostInfo>();
        var seen = new HashSet<string>();
        HashSet<string> ownIps = GetOwnIps();
        rejected = 0;
        foreach (string entry in entries)
        {
            HostInfo? h = ParseHostEntry(entry);
            // The own address is cleared before the rejection check, so an entry whose IpEx is
            // ours survives through its IpInt; an entry with no other address is rejected below.
            if (h?.IpEx is { } e && IsOwnIp(e, ownIps))
                h = h.Value with { IpEx = null };
            // While Hwid is null (no login), every entry is rejected. The own-node HWID match
            // ignores case.
            if (h is not { } x || Hwid is null || string.Equals(x.Hwid, Hwid, StringComparison.OrdinalIgnoreCase)
                                   || (x.IpEx is null && x.IpInt is null))
            {
                rejected++;   // (пустой HWID, пустой IP из команды, HWID собственного узла)
                continue;     // «запись игнорируется»
            }
            if (seen.Add(h.Value.Hwid))  // повтор в одном ответе игнорируется
                result.Add(h.Value);
        }
        return result;
    }

    /// <summary>
    /// Ручное добавление хоста: сеанс с указанным адресом и обмен узлами,
    /// если узел есть в topo.
    /// </summary>
    public async Task AddHostAsync(string ipText)
    {
        _log("▶ Добавление хоста");
        string ip = ipText.Trim();
        if (!IsValidIPv4(ip))
        {
            _log($"Некорректный IPv4-адрес: «{Shorten(ip, 40)}»");
            return;
        }
        // Собственный узел не добавляется.
        if (IsOwnIp(ip, GetOwnIps()))
        {
            _log($"Адрес {ip} принадлежит этому узлу — не добавляется");
            return;
        }
        // Служебные/нулевые адреса — не адреса узла (loopback, 0.0.0.0, мультикаст, 255.255.255.255).
        if (!IsHostAddress(ip))
        {
            _log($"Адрес {ip} не может быть адресом узла (служебный, multicast или зарезервированный)");
            return;
        }
        // Серый адрес только из ЛВС этого узла.
        bool gray = IsGreyIPv4(ip);
        if (gray && !IsInLocalLan(ip))
        {
            _log($"Адрес {ip} — серый, но не из ЛВС этого узла (не совпадает по маске ни с одной сетью интерфейсов) — не добавляется");
            return;
        }
        _log($"Адрес {ip} — {(gray ? "серый, из ЛВС этого узла: колонка IPint" : "белый: колонка IPex")}");
        bool connected = false;
        // connected becomes true only when the body runs, that is, after a completed handshake.
        await RunSessionAsync(ip, "добавление хоста", async (c, ct) =>
        {
            connected = true;
            // Hosts are exchanged only with peers that are already in topo.
            if (c.PeerInTopo) await ExchangeHostsAsync(c, ct);
        });
        if (!connected)
            _log($"Узел {ip} не добавлен: соединение не установлено");
    }

    /// <summary>
    /// Доступность узла: подключение и 130 ping.
    /// </summary>
    public Task PingAsync(string ip, string? hwid = null, string? fallbackIp = null) =>
        ProbeNodeAsync(ip, hwid, "ping", exchange: false, ping: true, etalon: false, fallbackIp: fallbackIp);

    /// <summary>
    /// Эталонное задание: подключение и выполнение эталонного задания узлом.
    /// </summary>
    public Task EtalonAsync(string ip, string? hwid = null, string? fallbackIp = null) =>
        ProbeNodeAsync(ip, hwid, "эталонное задание", exchange: false, ping: false, etalon: true, fallbackIp: fallbackIp);

    // --- Репутационный индекс R ---

    /// <summary>Расчёт репутационного индекса всех узлов по топологии topo.</summary>
    public async Task CalculateReputationAsync()
    {
        // Exchange returns the old flag, so only the caller that turns 0 into 1 runs. The finally
        // always releases the flag, even on an exception.
        if (Interlocked.Exchange(ref _reputationRunning, 1) == 1)
        {
            _log("Расчёт репутационного индекса уже выполняется — повторный запуск пропущен");
            return;
        }
        try
        {
            _log("▶ Функция расчёта репутационного индекса");
            List<Database.TopoNode>? nodes = await Db.GetTopoNodesAsync();
            if (nodes is null) return;   // ошибка SQLite уже записана в журнал
            if (nodes.Count == 0)
            {
                _log("Таблица topo пуста — рассчитывать нечего");
                return;
            }
            var sw = Stopwatch.StartNew();
            // Проверки разных узлов независимы — выполняются параллельно.
            int[] indices = await RunParallelAsync(nodes, 16,
                async node =>
                {
                    var probe = await ProbeNodeAsync(node.Ip, node.Hwid, "расчёт репутации",
                        exchange: false, ping: true, etalon: true, etalonOnlyIfOnline: true, fallbackIp: node.Fallback);
                    return await UpdateReputationAsync(node, probe);
                });
            // The list is non-empty here, so Average cannot throw. "online" counts nodes with R >
            // 0, not nodes that answered ping.
            _log($"Расчёт репутационного индекса завершён за {sw.Elapsed.TotalSeconds:0} с: узлов {nodes.Count}, " +
                 $"online {indices.Count(v => v > 0)}, средний R = {indices.Average():0.#}");
        }
        finally
        {
            Volatile.Write(ref _reputationRunning, 0);
        }
    }

    /// <summary>
    /// Расчёт R узла и сохранение его в базе.
    /// </summary>
    private async Task<int> UpdateReputationAsync(Database.TopoNode node, ProbeResult probe)
    {
        int index = ReputationIndex(node.MonthlyUptime, probe.Latency, probe.Cpu);
        _log($"Узел {Label(node)}: U = {node.MonthlyUptime}, L = {FormatMs(probe.Latency)}, C = {FormatMs(probe.Cpu)}, " +
             $"SB = {(probe.Latency is not null ? 1 : 0)} → R = {index}");
        // The HWID reported by the peer in the session wins over the stored key.
        await Db.SetReputationAsync((probe.Hwid ?? node.Key), index);
        return index;
    }

    /// <summary>
    /// Репутационный индекс R:
    /// R = (0,6·min(U/30;1) + 0,25·(1 − min(L/500;1)) + 0,15·(1 − min(C/2000;1))) · 100, округление к ближайшему целому.
    /// L — латентность соединения в мс, C — время выполнения эталонного задания в мс.
    /// Неопределённое L (узел недоступен) даёт R = 0. Неопределённое C трактуется как худшее
    /// значение 2000 мс: слагаемое 0,15·(1 − 1) = 0.
    /// </summary>
    public static int ReputationIndex(long monthlyUptime, double? latencyMs, double? cpuMs)
    {
        // An unreachable node scores 0 whatever its uptime.
        if (latencyMs is null)
            return 0;
        // Negative uptime counts as 0, and uptime above the limit counts as full.
        double u = Math.Clamp(monthlyUptime, 0, UMax) / UMax;        // min(U/30;1)
        double l = Math.Min(latencyMs.Value / LMaxMs, 1.0);          // min(L/500;1)
        // Undefined C is taken as the worst value, so the CPU term adds nothing.
        double c = cpuMs is null ? 1.0 : Math.Min(cpuMs.Value / CMaxMs, 1.0); // min(C/2000;1)
        // Example with the limits and weights above: U = 30, L = 100, C = 500 gives (0.6·1 +
        // 0.25·0.8 + 0.15·0.75)·100 = 91.25, returned as 91.
        double r = (WeightUptime * u + WeightLatency * (1.0 - l) + WeightCpu * (1.0 - c)) * 100;
        // Exact halves round up rather than to the nearest even number.
        return (int)Math.Round(r, MidpointRounding.AwayFromZero);
    }

    /// <summary>Выполняет <paramref name="body"/> для всех элементов, не более <paramref name="parallelism"/> одновременно.</summary>
    private static async Task<TResult[]> RunParallelAsync<T, TResult>(IEnumerable<T> items, int parallelism, Func<T, Task<TResult>> body)
    {
        // Every task is started by WhenAll before the gate is disposed, and the using ends only
        // after all of them complete. If any body throws, all the others still run and the first
        // exception is rethrown.
        using var gate = new SemaphoreSlim(parallelism);
        return await Task.WhenAll(items.Select(async item =>
        {
            await gate.WaitAsync();
            try
            {
                return await body(item);
            }
            finally
            {
                gate.Release();
            }
        }));
    }

    /// <summary>Регулярная проверка доступности всех узлов из базы.</summary>
    public Task RegularCheckAsync() => RunRegularCheckAsync(onlyDue: false);

    /// <summary>
    /// Регулярная проверка по таймеру работы программы: проверяются только узлы,
    /// у которых истёк интервал проверки (у хранящих данные — свой интервал).
    /// Повторный запуск во время выполнения пропускается.
    /// </summary>
    public Task ScheduledRegularCheckAsync() => RunRegularCheckAsync(onlyDue: true);

    private async Task RunRegularCheckAsync(bool onlyDue)
    {
        if (Interlocked.Exchange(ref _regularCheckRunning, 1) == 1)
        {
            _log("Регулярная проверка уже выполняется — повторный запуск пропущен");
            return;
        }
        try
        {
            List<Database.TopoNode>? nodes = await Db.GetTopoNodesAsync();
            if (nodes is null) return;   // ошибка SQLite уже записана в журнал
            if (nodes.Count == 0)
            {
                if (!onlyDue)
                    _log("Таблица topo пуста — проверять нечего");
                return;
            }
            if (onlyDue)
            {
                DateTime dueNow = DateTime.UtcNow;
                // Subtracting the margin lets a timer that fires slightly early still pick up a
                // node whose interval is almost over. Nodes holding data use their own interval.
                nodes = nodes.Where(n =>
                    !_regularCheckTimes.TryGetValue(n.Key, out DateTime last)
                    || dueNow - last >= (n.SavingSomething ? RegularCheckHolderInterval : RegularCheckInterval)
                                        - RegularCheckMargin).ToList();
                if (nodes.Count == 0) return;
            }
            _log(onlyDue
                ? $"▶ Функция регулярной проверки доступности (по таймеру, узлов: {nodes.Count})"
                : "▶ Функция регулярной проверки доступности");
            var sw = Stopwatch.StartNew();
            DateTime started = DateTime.UtcNow;
            ProbeResult[] results = await RunParallelAsync(nodes, RegularCheckParallelism, async n =>
            {
                // The time is written before probing and whether or not the probe succeeds, so a
                // failing node waits a full interval too. All nodes in one run share the same
                // start time.
                _regularCheckTimes[n.Key] = started;
                var probe = await ProbeNodeAsync(n.Ip, n.Hwid, "регулярная проверка", exchange: true, ping: true,
                    etalon: true, etalonOnlyIfOnline: true, fallbackIp: n.Fallback);
                await UpdateReputationAsync(n, probe);
                return probe;
            });
            _log($"Регулярная проверка завершена за {sw.Elapsed.TotalSeconds:0} с: узлов {nodes.Count}, " +
                 $"доступно {results.Count(r => r.Success)}, недоступно {results.Count(r => !r.Success)}");
        }
        finally
        {
            Volatile.Write(ref _regularCheckRunning, 0);
        }
    }

    /// <summary>
    /// Периодический обмен узлами с узлами из topo; повторный запуск пропускается.
    /// </summary>
    public async Task HostExchangeAsync()
    {
        if (Interlocked.Exchange(ref _hostExchangeRunning, 1) == 1) return;
        try
        {
            List<Database.TopoNode>? nodes = await Db.GetTopoNodesAsync();
            if (nodes is null || nodes.Count == 0) return;   // ошибка SQLite уже записана в журнал
            var now = DateTime.UtcNow;
            var limit = Protocol.HostExchangeInterval + HostExchangeMargin;
            // This filters on the regular-check times: a node probed recently already swapped
            // hosts there, because that probe runs with exchange: true. A node dialled for an
            // exchange less than the limit ago is skipped too, or the peer answers 123.
            var toCheck = nodes.Where(n => (!_regularCheckTimes.TryGetValue(n.Key, out DateTime last)
                                           || now - last >= limit)
                                           && (!_hostExchangeAttempts.TryGetValue(n.Key, out DateTime tried) || now - tried >= limit)).ToList();
            if (toCheck.Count == 0) return;
            foreach (Database.TopoNode n in toCheck)
                _hostExchangeAttempts[n.Key] = now;
            await RunParallelAsync(toCheck, 16, async n =>
            {
                await RunSessionAsync(n.Ip, "периодический обмен узлами", ExchangeHostsAsync, expectedHwid: n.Hwid, fallbackIp: n.Fallback);
                return 0;
            });
        }
        finally
        {
            Volatile.Write(ref _hostExchangeRunning, 0);
        }
    }

    /// <summary>
    /// Контроль таблиц узла:
    /// — устаревшие файлы-фрагменты в actual_files: файл удаляется из incoming_data, запись — из actual_files;
    /// — удаление узлов-мусора с репутацией 0 и uptime 0;
    /// — удаление записей topo без подтверждения.
    /// </summary>
    public async Task ControlAsync()
    {
        if (Interlocked.Exchange(ref _controlRunning, 1) == 1) return;
        try
        {
            await CleanupActualFilesAsync();
            await CleanupGarbageNodesAsync();
            // Uses the local date, not UTC.
            int? deleted = await Db.DeleteUnconfirmedNodesAsync(DateTime.Today);
            if (deleted is > 0)
                _log($"Удалено записей topo без подтверждения старше 30 суток: {deleted}");
        }
        finally
        {
            Volatile.Write(ref _controlRunning, 0);
        }
    }

    private async Task CleanupActualFilesAsync()
    {
        _log("▶ Функция контроля: устаревшие файлы-фрагменты");
        Database.ExpiredFiles? expired = await Db.GetExpiredActualFilesAsync(DateTime.Today);
        if (expired is null) return;   // ошибка SQLite уже записана в журнал
        if (expired.Malformed > 0)
            _log($"ПРЕДУПРЕЖДЕНИЕ: в actual_files записей без корректного last_access: {expired.Malformed} — пропущены");
        int deleted = 0, busy = 0;
        foreach (string name in expired.Names)
        {
            string? path = IncomingPath(name);
            // A name that gives no path has no file to remove, so only its record goes.
            if (path is null)
            {
                _log($"ПРЕДУПРЕЖДЕНИЕ: некорректное имя «{Shorten(name, 80)}» в actual_files — удалена только запись");
                await Db.DeleteActualFileAsync(name);
                continue;
            }
            // Если файл удалить не удалось, запись остаётся — контроль повторится.
            try
            {
                // A file that is already missing still lets the record be deleted.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                busy++;
                _log($"ОШИБКА (удаление {name} из incoming_data): {ex.GetType().Name}: {ex.Message}");
                continue;
            }
            await Db.DeleteActualFileAsync(name);
            deleted++;
        }
        _log(expired.Names.Count == 0
            ? "Устаревших файлов-фрагментов (last_access старше 3 месяцев) нет"
            : $"Удалено устаревших файлов-фрагментов: {deleted}; не удалось удалить: {busy}");
    }

    private async Task CleanupGarbageNodesAsync()
    {
        _log("▶ Функция контроля: удаление узлов-мусора");
        Database.GarbageNodes? garbage = await Db.DeleteGarbageNodesAsync();
        if (garbage is null) return;   // ошибка SQLite уже записана в журнал
        _log(garbage.Ips.Count == 0
            ? "Узлов с репутацией 0 и uptime 0 для удаления нет"
            : $"Удалено узлов с репутацией 0 и uptime 0: {garbage.Ips.Count} " +
              $"({Shorten(string.Join(", ", garbage.Ips), 300)}); " +
              $"удалено записей uptime: {garbage.UptimeRows}, saved_data: {garbage.SavedRows}");
        if (garbage.SavedRows > 0)
            _log($"ПРЕДУПРЕЖДЕНИЕ: удалённые узлы хранили {garbage.SavedRows} фрагментов; записи о них удалены, " +
                 "при наличии копий в cache они будут размещены заново");
    }

    /// <summary>
    /// Анализ журнала uptime: по записям за завершённые сутки monthly_uptime
    /// узлов изменяется на ±1, учтённые записи удаляются.
    /// </summary>
    public async Task AnalyzeUptimeAsync()
    {
        _log("▶ Функция анализа доступности узлов");
        Database.UptimeAnalysis? result = await Db.AnalyzeUptimeAsync(DateTime.Today);
        if (result is null) return;   // ошибка SQLite уже записана в журнал
        _log(result.Days == 0
            ? "В uptime нет записей за завершённые сутки"
            : $"Проанализировано суток: {result.Days}; monthly_uptime +1: {result.Increased}, −1: {result.Decreased}, " +
              $"без изменений (< 2 проверок): {result.Unchanged}; удалено записей uptime: {result.DeletedRows}");
    }

    /// <summary>
    /// Сеанс с узлом: при необходимости обмен узлами, проверка латентности (130 ping) и эталонное
    /// задание. Результат ping записывается в uptime.
    /// </summary>
    private async Task<ProbeResult> ProbeNodeAsync(string ip, string? hwid, string operation,
        bool exchange, bool ping, bool etalon, bool etalonOnlyIfOnline = false, string? fallbackIp = null)
    {
        bool pingRecorded = false, success = false;
        // Set only after address, network-block and login checks pass, so a purely local refusal
        // is never written to uptime as the node being down.
        bool started = false;   // сеанс запускался — иначе недоступность не записывается
        double? latency = null, cpu = null;
        string? peer = null;
        // A one-element array serves as a shared counter because lambdas and async methods cannot
        // capture a ref. The same array goes to the primary and fallback connect loops, so
        // failures on both addresses add up.
        var connectFailures = new[] { 0 };   // неудачных попыток подключения → убавляет попытки ping
        await RunSessionAsync(ip, operation, async (c, ct) =>
        {
            peer = c.PeerHwid;
            if (exchange)
                await ExchangeHostsAsync(c, ct);
            if (ping)
            {
                // Неудачные попытки подключения уменьшают число попыток ping.
                latency = await PingProbeAsync(c, ct,
                    Math.Max(1, 3 - connectFailures[0]));
                await RecordPingAsync(c.Peer, c.PeerHwid, latency is not null);
                pingRecorded = true;
                success = latency is not null;
            }
            // With etalonOnlyIfOnline, a node that failed ping is not given the etalon task, so
            // its C stays null.
            if (etalon && (!etalonOnlyIfOnline || latency is not null))
            {
                cpu = await EtalonProbeAsync(c, ct);
                // Without ping, success means the etalon exchange finished, even if the result was
                // wrong and cpu is null.
                if (!ping) success = true;
            }
        }, connectAttempts: ping ? 3 : 1, expectedHwid: hwid, onStart: () => started = true,
            fallbackIp: fallbackIp, connectFailures: connectFailures);
        // Сеанс запускался, но ping не выполнен — узел недоступен.
        if (ping && !pingRecorded && started)
            await RecordPingAsync(Label(ip, hwid), hwid ?? ip, available: false);
        // peer stays null when no session body ran; UpdateReputationAsync then keys the record by
        // node.Key.
        return new ProbeResult(success, latency, cpu, peer);
    }

    /// <summary>
    /// Журналирует недоступность узла по <c>130 ping</c> и сохраняет
    /// факт попытки в uptime.
    /// </summary>
    private async Task RecordPingAsync(string label, string node, bool available)
    {
        if (!available)
            _log($"Узел {label} недоступен: «131 pong» не получен ни в одной из 3 попыток");
        await Db.AddUptimeAsync(node, DateTime.Today, available);
    }

    /// <summary>
    /// Обмен 130 ping / 131 pong: ответ ждётся в пределах <see cref="Protocol.PingTimeout"/>,
    /// между попытками — пауза до <see cref="Protocol.PingRetryInterval"/> от начала попытки.
    /// Посторонние и запоздавшие ответы отбрасываются.
    /// </summary>
    private async Task<double?> PingProbeAsync(Connection c, CancellationToken ct, int attempts = 3)
    {
        _log("▶ Функция проверки сетевой латентности (ping)");
        string ip = c.Peer;
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            // Timing starts before the send, so latency includes writing the request.
            var sw = Stopwatch.StartNew();
            await c.WriteLineAsync("130 ping", ct);
            // В пределах Protocol.PingTimeout ждём ответ; посторонние ответы отбрасываются,
            // пока не придёт 131 pong или не истечёт оставшийся лимит.
            while (Protocol.PingTimeout - sw.Elapsed is { } budget && budget > TimeSpan.Zero)
            {
                string reply;
                try
                {
                    reply = EnsureAlive(await c.ReadLineAsync(budget, ct));
                }
                catch (TimeoutException)
                {
                    break;
                }
                if (reply == "131 pong")
                {
                    double ms = sw.Elapsed.TotalMilliseconds;   // Latency
                    _log($"Узел {ip}: Latency = {ms:0.###} мс (попытка {attempt} из {attempts})");
                    return ms;
                }
                _log($"Узел {ip}: неожиданный ответ на ping: {Shorten(reply)}"); // неверный поток отбрасывается
            }
            _log($"Узел {ip}: нет «131 pong» за {Protocol.PingTimeout.TotalMilliseconds:0} мс " +
                 $"(попытка {attempt} из {attempts})");
            // No pause after the last attempt.
            if (attempt == attempts) break;
            // Пауза перед следующей попыткой; пришедшие за это время ответы отбрасываются.
            while (Protocol.PingRetryInterval - sw.Elapsed is { } backoff && backoff > TimeSpan.Zero)
            {
                try
                {
                    string late = EnsureAlive(await c.ReadLineAsync(backoff, ct));
                    _log($"Узел {ip}: запоздавший ответ отброшен: {Shorten(late)}");
                }
                catch (TimeoutException)
                {
                    break;
                }
            }
        }
        return null;   // uptime 0, cpu не считать
    }

    /// <summary>
    /// Эталонное задание: случайная строка R длиной 1024 символа,
    /// ожидаемый результат вычисляется параллельно отправке задания.
    /// Возвращает C в мс; null — узел вернул неверный результат.
    /// </summary>
    private async Task<double?> EtalonProbeAsync(Connection c, CancellationToken ct)
    {
        _log("▶ Функция выполнения эталонного задания");
        string ip = c.Peer;
        // R генерируется криптостойким источником случайных чисел.
        string payload = RandomNumberGenerator.GetString(ChallengeAlphabet, 1024);
        // Ожидаемый результат вычисляется параллельно отправке задания.
        Task<string> expectedTask = Task.Run(() => ComputeChallenge(payload));
        string cmd = c.SignRequest(CpuRequest(payload));
        // Started after signing, so C covers transfer plus the peer's work, not our signature.
        var sw = Stopwatch.StartNew();
        await c.WriteLineAsync(cmd, ct, true);
        string reply = await ReadResponseAsync(c, ct);
        double ms = sw.Elapsed.TotalMilliseconds;   // C
        // A reply other than 141 throws. RunSessionOnAsync logs it, and cpu stays null.
        string actual = ParseCpuResponse(reply) ?? throw new ProtocolException(
            $"Ожидался ответ 141, получено: {Shorten(reply)}");
        string expected = await expectedTask;
        if (actual != expected)
        {
            _log($"ПРЕДУПРЕЖДЕНИЕ: узел {ip} вернул неверный результат эталонного задания (время {ms:0.###} мс)");
            return null;
        }
        _log($"Узел {ip}: CPU_Latency = {ms:0.###} мс");
        return ms;
    }

    // ------------------------------------------------------------------
    // Общая обвязка: подключение, рукопожатие, обмен узлами
    // ------------------------------------------------------------------

    private async Task RunSessionAsync(
        string ip,
        string operation,
        Func<Connection, CancellationToken, Task> body,
        int connectAttempts = 1,
        string? expectedHwid = null,
        Action? onStart = null,
        string? fallbackIp = null,
        int[]? connectFailures = null)
    {
        string label = Label(ip, expectedHwid);
        if (!IsHostAddress(ip))
        {
            _log($"Некорректный адрес узла: «{Shorten(ip, 40)}»");
            return;
        }
        if (NetworkBlocked)   // сетевые операции заблокированы
        {
            _log($"Сетевая операция «{operation}» ({label}) заблокирована: версия ПО не поддерживается, требуется обновление");
            return;
        }
        // Без входа пользователя нет HWID и ключа подписи.
        if (Hwid is null || _signKey is null)
        {
            _log($"Сетевая операция «{operation}» ({label}) невозможна: вход пользователя не выполнен (нет HWID и ключа подписи)");
            return;
        }
        // Called only after all preconditions pass; ProbeNodeAsync relies on this to decide
        // whether to record unavailability.
        onStart?.Invoke();
        // The fallback is used only if it differs from ip and is a valid host address.
        bool canFallback = fallbackIp is not null && fallbackIp != ip && IsHostAddress(fallbackIp);
        if (await RunSessionOnAsync(ip, label, operation, body, connectAttempts, expectedHwid, canFallback, connectFailures))
            return;
        // По IPex недоступен — попытка по внутреннему адресу.
        _log($"Узел {label}: по адресу {ip} сеанс не установлен — попытка по IPint {fallbackIp}");
        // retryable is false, so this second address never triggers a further attempt.
        // connectFailures carries over from the first address.
        await RunSessionOnAsync(fallbackIp!, Label(fallbackIp!, expectedHwid), operation, body, connectAttempts, expectedHwid, retryable: false, connectFailures);
    }

    /// <summary>
    /// Сеанс с узлом по данному адресу; возвращает true, если дальнейшие попытки не нужны.
    /// Любая ошибка записывается в журнал. Попытка по резервному адресу нужна
    /// только при ошибке до завершения рукопожатия.
    /// </summary>
    /// <remarks>
    /// <c>connectFailures</c> — счётчик неудачных попыток подключения; по резервному адресу не
    /// сбрасывается, а позволяет проверке ping учесть пропущенные подключения.
    /// </remarks>
    private async Task<bool> RunSessionOnAsync(
        string ip, string label, string operation, Func<Connection, CancellationToken, Task> body,
        int connectAttempts, string? expectedHwid, bool retryable, int[]? connectFailures = null)
    {
        _log($"Соединение с {label}:45001 ({operation})");
        Connection? conn = null;
        bool established = false;
        try
        {
            conn = await ConnectNodeAsync(ip, label, connectAttempts, expectedHwid, connectFailures);
            // No cancellation is passed, so nothing here can abort a running session.
            await ClientHandshakeAsync(conn, expectedHwid, CancellationToken.None);
            established = true;
            // Only peers already in topo with a known HWID get their LAN type updated.
            if (expectedHwid is not null && conn.PeerInTopo)   // 1 — серый адрес, 2 — белый
                await Db.SetLanAsync(expectedHwid, IsGreyIPv4(ip) ? 1 : 2);
            await AnnounceProxyAsync(conn, CancellationToken.None);   // обход фаервола, команда 116
            await body(conn, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА СЕТИ ({operation}, {conn?.Peer ?? label}): {ex.GetType().Name}: {ex.Message}");
            // After the handshake the body may have partly run, so the error ends the session
            // instead of trying the fallback. Every other error is swallowed and reported as done.
            if (retryable && !established) return false;
        }
        finally
        {
            if (conn is not null)
            {
                // bye отправляется перед каждым закрытием;
                // если узел ещё не прислал свой bye — он ожидается.
                bool wasBye = conn.PeerSaidBye;
                await conn.SendByeAsync(_log);
                if (!wasBye)
                    await conn.WaitPeerByeAsync();
                await conn.DisposeAsync();
                _log($"Соединение с {conn.Peer} закрыто");
            }
        }
        return true;
    }

    /// <summary>
    /// Подключение к адресу: через прокси, если адрес известен как прокси; иначе напрямую на порт 45001
    /// с повторами, а если порт закрыт — проверка прокси на 45002 (обход фаервола).
    /// </summary>
    private async Task<Connection> ConnectNodeAsync(string ip, string label, int connectAttempts, string? expectedHwid, int[]? connectFailures = null)
    {
        // A known proxy address is never dialled directly; that needs the target HWID.
        if (await Proxy.IsProxyAddressAsync(ip))
        {
            if (expectedHwid is null)
                throw new NodeUnavailableException($"адрес {ip} — прокси, а HWID узла неизвестен: подключение через прокси невозможно");
            _log($"Узел {label}: адрес {ip} — прокси, соединение через {ip}:45002");
            return await Proxy.ConnectViaProxyAsync(ip, expectedHwid);
        }
        Connection conn;
        int attempt = 1;
        while (true)   // повтор подключения тем же адресом (повторов может быть несколько)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                conn = await Connection.ConnectAsync(ip);
                break;
            }
            catch (Exception ex) when (ex is SocketException or TimeoutException)
            {
                if (attempt < connectAttempts)
                {
                    // Only failures that will be retried are counted; the final failure is not.
                    if (connectFailures is not null) connectFailures[0]++;
                    _log($"ОШИБКА СЕТИ (подключение, {label}): {ex.GetType().Name}: {ex.Message} — попытка {attempt} из {connectAttempts}");
                    // пауза до PingRetryInterval от начала попытки
                    if (Protocol.PingRetryInterval - sw.Elapsed is { } backoff && backoff > TimeSpan.Zero)
                        await Task.Delay(backoff);
                    attempt++;
                    continue;
                }
                // Порт закрыт: узел с известным HWID по белому адресу может быть доступен через прокси.
                if (expectedHwid is null || IsGreyIPv4(ip) || !Proxy.MayBeProxy(ip))
                    throw;
                _log($"Узел {label}: порт 45001 недоступен ({ex.GetType().Name}: {ex.Message}) — " +
                     $"проверка, не прокси ли {ip}:45002");
                Connection? viaProxy = await Proxy.ConnectViaProxyAsync(ip, expectedHwid, true);
                if (viaProxy is not null)
                    return viaProxy;
                _log($"Узел {label}: по адресу {ip}:45002 прокси нет");
                // Rethrows the original connect exception, not a proxy error.
                throw;
            }
        }
        return conn;
    }

    /// <summary>
    /// Обход фаервола: узлу сообщается адрес активного прокси командой 116 via_proxy.
    /// Не выполняется, если прокси нет, соединение идёт через прокси или адрес узла серый.
    /// </summary>
    private async Task AnnounceProxyAsync(Connection c, CancellationToken ct)
    {
        string? proxyIp = Proxy.ActiveProxyIp;
        // The proxy is announced only on direct connections to white addresses.
        if (proxyIp is null || c.ViaProxy || IsGreyIPv4(c.RemoteIp)) return;
        await c.WriteLineAsync(Protocol.ViaProxy(proxyIp), ct);
        string reply = await ReadResponseAsync(c, ct);
        if (reply == "117 via_proxy_ok")
            _log($"Узлу {c.Peer} сообщён адрес прокси {proxyIp}");
        else if (reply == "500;unknown_command")
            _log($"Узел {c.Peer} не поддерживает 116 via_proxy (версия до 1.4.0)");
        else
            _log($"Узел {c.Peer}: неожиданный ответ на 116 via_proxy: {Shorten(reply)}");
    }

    /// <summary>
    /// Ответ прокси на присланный список узлов: полученные узлы
    /// добавляются в базу, в ответ передаются известные узлы, которых не было в списке.
    /// </summary>
    internal async Task ReplyProxyHostsAsync(Connection c, string line, string proxyLabel, CancellationToken ct)
    {
        List<string> entries = ParseHostList(line, true)
            ?? throw new ProtocolException($"Ожидался ответ 121, получено: {Shorten(line)}");
        await AddReceivedHostsAsync(entries, proxyLabel);
        // Built from every parseable entry, including rejected ones such as our own HWID, so none
        // of them is sent back.
        var received = entries.Select(ParseHostEntry).Where(h => h.HasValue).Select(h => h!.Value.Hwid).ToHashSet();
        // On a database error (null) an empty list is used and nothing is sent.
        List<HostInfo> toSend = (await Db.GetKnownHostsAsync(false)
                                 ?? new List<HostInfo>()).Where(h => !received.Contains(h.Hwid)).ToList();
        (string idLine, int sent) = ThxIKnow(toSend);
        await c.WriteLineAsync(idLine, ct);
        // ThxIKnow may drop entries to fit the command length; sent then falls below toSend.Count.
        _log($"Прокси {proxyLabel} передано узлов: {sent}{(sent < toSend.Count ? $" из {toSend.Count} (ограничение длины команды)" : "")}");
    }
}
