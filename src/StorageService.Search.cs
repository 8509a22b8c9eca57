using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GARDAFEN;

/// <summary>Сервис работы с платформой ДСХД: кэш фрагментов, поиск внешних фрагментов,
/// восстановление исходных файлов.</summary>
public sealed partial class StorageService : IDisposable
{
    /// <summary>Повторение удаляющих запросов из файла кеша запросов, если файл не переписывался дольше
    /// QueryRetryInterval. Проходит по всем записям файла; записи других пользователей сохраняются.</summary>
    private async Task RetryQueryCacheFileAsync(string path, DateTime? created)
    {
        var name = Path.GetFileName(path);
        var now = DateTime.Now;

        // The lock covers only the checks and the read. It is released before the network requests
        // and taken again for the rewrite, so it is never held while nodes are contacted.
        await _queryCacheLock.WaitAsync();
        List<(string hwid, string line, string userId, string fragName)> records;
        try
        {
            if (!File.Exists(path)) return;

            // Запись не должна повторяться дольше месяца с момента её создания. Срок отсчитывается от
            // даты создания из имени файла, а не от его атрибутов. Некорректную дату создания и истечение
            // срока отделяем друг от друга в журнале.
            if (created == null)
            {
                File.Delete(path);
                _log($"Файл {name}: некорректная дата создания в имени — удалён");
                return;
            }
            // AddMonths clamps to the month's end. A file created on 31 January expires on 28 or
            // 29 February, not in March.
            if (now >= created.Value.AddMonths(1))
            {
                File.Delete(path);
                _log($"Файл {name} создан более месяца назад — удалён, запросы больше не повторяются");
                return;
            }

            // The rewrite at the end of each pass updates the write time, so a file is retried at
            // most once per QueryRetryInterval even when nothing gets confirmed.
            if (now - File.GetLastWriteTime(path) < QueryRetryInterval) return;

            // A file that ReadQueryCache rejects is deleted, and none of its records are sent.
            records = await Task.Run(() => ReadQueryCache(path));
            if (records == null)
            {
                File.Delete(path);
                _log($"Файл {name} не соответствует ABC_protocol — удалён, запросы пропущены");
                return;
            }
        }
        finally
        {
            _queryCacheLock.Release();
        }

        // User comparison is case-insensitive. Records of other users go back into the file
        // unchanged.
        var own = records.Where(r => string.Equals(r.userId, UserId, StringComparison.OrdinalIgnoreCase)).ToList();
        var keep = records.Where(r => !string.Equals(r.userId, UserId, StringComparison.OrdinalIgnoreCase)).ToList();
        _log($"▶ Повтор запросов на удаление из {name}: {own.Count}");

        // Адреса узлов берутся из таблицы topo заново.
        var nodes = await Db.GetTopoNodesAsync();
        var topoOf = (nodes ?? new()).Where(n => n.Hwid != null).ToDictionary(n => n.Hwid!);
        var byNode = own.GroupBy(r => r.hwid)
                        .Select(g => (hwid: g.Key, commands: g.Select(r => (r.fragName, r.line)).ToList()))
                        .ToList();
        // At most 4 nodes are contacted at once, and each node gets all of its own records in one
        // call.
        var results = await RunParallelAsync(byNode, 4, async node =>
        {
            // For a node missing from topo, an empty address and a null fallback are passed on.
            topoOf.TryGetValue(node.hwid, out var nd);
            var (failed, _) = await DeleteOnNodeAsync(node.hwid, nd?.Ip ?? "", node.commands, nd?.Fallback);
            return (node.hwid, failed);
        });

        // Неподтверждённые запросы остаются в файле кеша запросов и повторяются позже.
        var failedSet = results.SelectMany(r => r.failed.Select(f => (r.hwid, f.Line))).ToHashSet();
        var stillFailed = own.Where(r => failedSet.Contains((r.hwid, r.line))).ToList();
        keep.AddRange(stillFailed);
        _log($"Повтор запросов на удаление из {name}: подтверждено {own.Count - stillFailed.Count} из {own.Count}");

        // Перезапись делаем в конце, когда результаты запросов уже известны.
        await _queryCacheLock.WaitAsync();
        try
        {
            // With no records left for any user, the file is removed instead of being rewritten
            // empty.
            if (keep.Count == 0) File.Delete(path);
            else
            {
                // Writing to a side file and then moving it over the original means an interrupted
                // write leaves the previous query cache file in place.
                var temp = path + ".new";
                await File.WriteAllTextAsync(
                    temp, string.Concat(keep.Select(r => Protocol.QueryCacheRecord(r.hwid, r.line) + "\r\n")),
                    new UTF8Encoding(false));
                File.Move(temp, path, true);
            }
        }
        finally
        {
            _queryCacheLock.Release();
        }
    }

    /// Остаток локальных данных удалённого/переданного файла источника <paramref name="sourceName"/> — его
    /// фрагментов всех версий во входящем кэше и оригинала в исходящем каталоге (каждый обрабатывается только
    /// при наличии). Фрагменты удаляются, оригинал перемещается в корзину.
    private void RemoveLocalFiles(string sourceName)
    {
        foreach (var f in ScanOwnCache().Where(f => string.Equals(f.SourceName, sourceName, StringComparison.OrdinalIgnoreCase)))
        {
            try { File.Delete(f.Path); }
            catch (Exception e) { _log($"ОШИБКА (удаление {f.Name} из cache): {e.GetType().Name}: {e.Message}"); }
        }

        // Исходный файл перемещают в корзину Windows (не в безвозвратное удаление). Имя проверяется как
        // имя файла (Path.Combine не защищает от sourceName вида ..\ и абсолютного пути).
        var original = Path.Combine(OutcomingDir, sourceName);
        // An empty name is rejected first because Path.Combine would otherwise yield the outgoing
        // directory itself.
        if (sourceName.Length == 0 || !IsSafeFileName(sourceName) || !File.Exists(original)) return;
        try
        {
            // The file is sent to the recycle bin. Only error dialogs are shown, and any exception
            // is logged rather than propagated.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                original,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            _log("Исходный файл " + sourceName + " перемещён в корзину");
        }
        catch (Exception e) { _log($"ОШИБКА (удаление исходного файла {sourceName}): {e.GetType().Name}: {e.Message}"); }
    }

    /// Убирает из истории поисковых запросов устаревшие записи, а IP-адреса без оставшихся обращений
    /// удаляет. Вызывается перед проверкой лимита.
    private void PurgeSearchReq()
    {
        var now = DateTime.UtcNow;
        lock (_searchReqLock)
        {
            foreach (var ip in _searchReq.Keys.ToList())
            {
                var list = _searchReq[ip];
                // An entry exactly SearchInterval old is already removed, so its slot becomes free
                // again at that moment.
                list.RemoveAll(t => now - t >= Protocol.SearchInterval);
                if (list.Count == 0)
                {
                    _searchReq.Remove(ip);
                    _log($"SearchReq: узел {ip} удалён — прошли сутки с его поисковых запросов");
                }
            }
        }
    }

    /// Учитывает поисковый запрос с ключа <paramref name="ip"/>. Возвращает false — дневной лимит
    /// (16 запросов) исчерпан.
    private bool TryTakeSearchSlot(string ip)
    {
        PurgeSearchReq();
        lock (_searchReqLock)
        {
            // The window slides per key. With 16 timestamps stored, the 17th search is refused
            // until the oldest one is SearchInterval old and gets purged.
            if (!_searchReq.TryGetValue(ip, out var times)) _searchReq[ip] = times = new List<DateTime>();
            if (times.Count >= 16) return false;
            times.Add(DateTime.UtcNow);
            return true;
        }
    }

    /// <summary>Поиск файлов-фрагментов пользователя на узлах из таблицы topo. Узлы опрашиваются
    /// параллельно; найденное добавляется в saved_data для последующего восстановления.</summary>
    public async Task SearchAsync()
    {
        if (!IsAuthenticated) return;
        // Only one search runs at a time. A second call returns at once, and the flag is cleared
        // in finally even after an exception.
        if (Interlocked.Exchange(ref _searchRunning, 1) == 1)
        {
            _log("Поиск файлов-фрагментов уже выполняется — повторный запуск пропущен");
            return;
        }

        try
        {
            _log("▶ Функция поиска файлов-фрагментов в ДСХД");
            var nodes = await Db.GetTopoNodesAsync();
            if (nodes == null) return;
            if (nodes.Count == 0) { _log("Таблица topo пуста — искать негде"); return; }

            // Опрос нескольких узлов одновременно.
            var found = await RunParallelAsync(nodes, SearchParallelism, SearchOnNodeAsync);

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var added = 0;
            foreach (var (hwid, items) in found)
            {
                // A null HWID means the session never reported a peer. Nodes with no results are
                // not marked as saving anything.
                if (hwid == null || items.Count == 0) continue;
                foreach (var (name, number) in items)
                {
                    names.Add(name);
                    // The null-forgiving access holds because SearchOnNodeAsync keeps only names
                    // that ParseFragmentName accepted and whose user and number match the
                    // response.
                    if (await Db.AddSavedDataAsync(hwid, name, number, null, ParseFragmentName(name)!.Value.Source, recoverable: true)) added++;
                }
                await Db.SetSavingSomethingAsync(hwid, true);
            }
            _log($"Поиск: узлов опрошено {nodes.Count}, ответили положительно {found.Count(f => f.items.Count > 0)}, " +
                 $"найдено файлов-фрагментов {names.Count}, добавлено записей в saved_data {added}");
        }
        catch (Exception e) { _log("ОШИБКА (поиск файлов-фрагментов): " + e.GetType().Name + ": " + e.Message); }
        finally { Volatile.Write(ref _searchRunning, 0); }
    }

    /// Опрос одного узла в одной сессии: возвращает HWID узла (даже при пустом ответе) и найденные
    /// файлы-фрагменты. Ответ 253 и «файлы не найдены» только записываются в журнал.
    private async Task<(string? hwid, List<(string name, int number)> items)> SearchOnNodeAsync(Database.TopoNode node)
    {
        var items = new List<(string name, int number)>();
        string? hwid = null;
        await RunSessionAsync(node.Ip, "поиск файлов-фрагментов", async (c, ct) =>
        {
            // The HWID is taken before any request, so the caller gets it even when the node
            // answers not_found or 253.
            hwid = c.PeerHwid;
            var ip = c.Peer;
            await c.WriteLineAsync(Protocol.SearchRequest(UserId), ct);
            while (true)
            {
                var line = await ReadResponseAsync(c, ct);
                if (line == "253 search_rate_limited")
                {
                    _log($"Узел {ip}: 253 search_rate_limited — поиск на этом узле возможен не более 16 раз в сутки");
                    return;
                }
                if (line == "251 search_result:not_found")
                {
                    _log($"Узел {ip}: файлов-фрагментов пользователя нет");
                    return;
                }
                if (line == "251 search_result:end") break;

                var parsed = Protocol.ParseSearchResult(line);
                if (parsed is null) throw new Protocol.ProtocolException($"Ожидался ответ 251, получено: {Protocol.Shorten(line)}");
                (string name, int number) item = parsed.Value;
                // Результат поиска — данные удалённого узла, их проверяют до попадания в БД (и до сборки
                // путей локально): имя берётся только формата фрагмента этого пользователя с номером,
                // совпадающим с номером в ответе.
                var p = ParseFragmentName(item.name);
                if (!IsSafeFileName(item.name) || p == null || p.Value.Owner != UserId || p.Value.No != item.number)
                    _log($"Узел {ip}: некорректный результат поиска отброшен: {Protocol.Shorten(line)}");
                else if (items.Count < MaxSearchResults) items.Add(item);
            }
            _log($"Узел {ip}: найдено файлов-фрагментов {items.Count}");
        }, connectAttempts: 1, expectedHwid: node.Hwid, fallbackIp: node.Fallback);
        return (hwid, items);
    }

    /// Ответ узла на входящий запрос поиска: перечисляет файлы входящего кэша с префиксом
    /// <c>UserId_</c>. Каждый файл — ответ <c>{имя_файла};{номер_фрагмента}</c>, затем терминатор
    /// <c>251 search_result:end</c>. Если файлов нет — <c>251 search_result:not_found</c> без терминатора.
    private async Task HandleSearchAsync(Protocol.Connection c, string line, CancellationToken ct)
    {
        var uid = Protocol.ParseSearchRequest(line);
        if (uid == null)
        {
            // A malformed request is answered before the limit check, so it never uses up one of
            // the 16 slots.
            await c.WriteLineAsync("500;bad_format", ct);
            return;
        }

        // Лимит — 16 поисков с одного ключа за сутки, независимо от наличия файлов.
        if (!TryTakeSearchSlot(c.LimitKey))
        {
            _log($"Узел {c.Peer}: превышен лимит 16 поисков в сутки — 253 search_rate_limited");
            await c.WriteLineAsync("253 search_rate_limited", ct);
            return;
        }

        var matches = await Task.Run(() =>
        {
            var result = new List<(string name, int number)>();
            if (!Directory.Exists(IncomingDir)) return result;
            // Временные (недокачанные) файлы и слишком короткие файлы ответом поиска не объявляются;
            // остальные проверяются по метаданным.
            foreach (var fi in new DirectoryInfo(IncomingDir).EnumerateFiles(uid + "_*"))
            {
                if (fi.Name.EndsWith(PartialExtension, StringComparison.OrdinalIgnoreCase) ||
                    fi.Length < MinFragmentFileSize) continue;
                FragmentMeta? meta;
                // A file that cannot be read, for example because it is still locked, is skipped.
                // Other exceptions end the whole reply.
                try { meta = ReadFragmentMeta(fi.FullName); }
                catch (IOException) { continue; }
                if (meta is not null && meta.UserId == uid && FragmentMetaProblem(meta, fi.Name) is null)
                    result.Add((fi.Name, meta.Number));
            }
            return result;
        }, ct);

        _log($"Узел {c.Peer}: поиск файлов-фрагментов пользователя {uid} — найдено {matches.Count}");
        if (matches.Count == 0)
        {
            await c.WriteLineAsync("251 search_result:not_found", ct);
            return;
        }
        foreach (var (name, number) in matches)
            await c.WriteLineAsync(Protocol.SearchResult(name, number), ct);
        await c.WriteLineAsync("251 search_result:end", ct);
    }

    /// Ошибки восстановления исходных файлов — окружение показывает их пользователю.
    public event Action<string>? RestoreErrors;

    /// <summary>Восстановление исходных файлов из фрагментов cache: недостающие фрагменты докачиваются,
    /// исходные файлы, которых нет в исходящем каталоге, собираются из фрагментов. Ошибки передаются
    /// через <see cref="RestoreErrors"/>.</summary>
    public async Task RestoreAsync()
    {
        if (!IsAuthenticated) return;
        // Unlike search, an overlapping restore is skipped without a log entry.
        if (Interlocked.Exchange(ref _restoreRunning, 1) == 1) return;

        try
        {
            var saved = await Db.GetSavedDataAsync();
            if (saved == null) return;
            // Cancellation through ShutdownToken is caught below and logged as a shutdown
            // interruption.
            var ct = ShutdownToken;

            // Рабочие каталоги создаются и cache обходится в фоновом потоке.
            var cache = await Task.Run(() =>
            {
                Directory.CreateDirectory(CacheDir);
                Directory.CreateDirectory(OutcomingDir);
                return ScanOwnCache();
            }, ct);
            // Версии фрагментов в cache по имени исходного файла.
            var cachedVersions = cache
                .GroupBy(f => f.SourceName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(f => f.Version).ToHashSet(), StringComparer.OrdinalIgnoreCase);
            // A source is downloaded only when no version of it is in cache at all. Having any
            // version is enough to skip the download.
            var missingSources = MissingFragments(saved, cache)
                .Where(n => !cachedVersions.TryGetValue(n, out var versions) || versions.Count == 0)
                .ToList();
            // Cache is scanned again only when the download reports a change. Otherwise the
            // earlier scan is reused.
            if (missingSources.Count > 0 && await DownloadMissingAsync(saved, missingSources))
                // Фрагменты докачаны — состав cache изменился.
                cache = await Task.Run(ScanOwnCache, ct);

            // Исходные файлы, которых нет в исходящем каталоге: имена из saved_data и cache, кроме
            // ожидающих удаления. Пути собираются через IsSafeFileName/Path.Combine по базовому каталогу.
            var sourceNames = saved.Select(s => s.IshodFileName)
                .Concat(cache.Select(f => f.SourceName))
                .Where(n => n.Length > 0 && IsSafeFileName(n) && !_pendingDelete.ContainsKey(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => !File.Exists(Path.Combine(OutcomingDir, n)))
                .ToList();

            var errors = new List<string>();
            foreach (var name in sourceNames)
            {
                ct.ThrowIfCancellationRequested();
                var frags = cache.Where(f => string.Equals(f.SourceName, name, StringComparison.OrdinalIgnoreCase)).ToList();

                // Неуспешная попытка повторяется только при изменении состава фрагментов — журнал не
                // переполняется каждую проверку.
                var state = string.Join("|", frags.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                                                  .Select(f => $"{f.Name}:{f.Size}:{f.Written.Ticks}"));
                // Example state: "a_1:2048:638400000000000000|a_2:2048:…". Any change in a
                // fragment's name, size or write time makes the state differ, so the source is
                // tried again.
                if (_restoreFailedState.TryGetValue(name, out var lastState) && lastState == state) continue;

                var error = await Task.Run(() => RestoreSource(name, frags, ct), ct);
                // Success forgets the remembered state, so a later failure for this source is
                // reported again.
                if (error == null) _restoreFailedState.TryRemove(name, out _);
                else
                {
                    _restoreFailedState[name] = state;
                    errors.Add(name + ": " + error);
                }
            }

            // All failures from one pass are delivered as a single newline-joined message. No
            // message is raised when there are none.
            if (errors.Count > 0) RestoreErrors?.Invoke(string.Join(Environment.NewLine, errors));
        }
        catch (OperationCanceledException) { _log("Восстановление прервано: завершение работы"); }
        catch (Exception e) { _log("ОШИБКА (восстановление исходных файлов): " + e.GetType().Name + ": " + e.Message); }
        finally { Volatile.Write(ref _restoreRunning, 0); }
    }
}
