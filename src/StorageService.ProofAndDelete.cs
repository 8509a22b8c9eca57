using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using static GARDAFEN.Protocol;

namespace GARDAFEN;

public sealed partial class StorageService : IDisposable
{
    /// <summary>
    /// Доказательство хранения: в сессии с узлом по каждому файлу-фрагменту запрашивает SHA-512 участков
    /// по случайным смещениям и сверяет ответ с расчётом по локальной копии; результат учитывается в БД.
    /// </summary>
    private async Task<(int Ok, int Bad)> VerifyNodeAsync(Database.TopoNode node, List<(Database.SavedFragment Rec, LocalFragment File)> fragments)
    {
        var answers = new List<(ProofChallenge Challenge, string Hash)>();
        // These are placeholders for logging and scoring if no session is established; a connected
        // session replaces them with the peer's actual address and hardware key.
        var ip = Label(node);
        var key = node.Key;
        await RunSessionAsync(node.Ip, "доказательство хранения", async (c, ct) =>
        {
            ip = c.Peer; key = c.PeerHwid;
            foreach (var (r, f) in fragments)
            {
                var size = new FileInfo(f.Path).Length;
                var ch = MakeChallenge(r, f.Path, size);
                await c.WriteLineAsync(Verification(r.FragName, ch.S, ch.Positions), ct);
                var line = await ReadResponseAsync(c, ct);
                var hash = ParseVerificationResult(line) ?? throw new ProtocolException("Ожидался ответ 301, получено: " + Shorten(line, 200));
                answers.Add((ch, hash));
            }
        }, 1, node.Hwid, null, node.Fallback);
        // Fragments without an answer are counted neither as confirmed nor as bad.
        if (answers.Count < fragments.Count)
            _log.Invoke($"Узел {ip}: получено ответов {answers.Count} из {fragments.Count} — остальные фрагменты не проверены");
        int ok = 0, bad = 0;
        foreach (var (ch, hash) in answers)
        {
            // Local hashes are computed after the session ends, so disk reads do not hold the
            // connection open.
            var mine = await Task.Run(() => ProofHash(ch.LocalPath, ch.S, ch.Positions));
            // Comparison is byte-wise on the hex text, so any difference in length or letter case
            // counts as not confirmed.
            var confirmed = CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(mine), Encoding.ASCII.GetBytes(hash));
            await Db.RecordProofAsync(key, ch.Record.FragName, confirmed); // учёт качества владельца
            if (confirmed) ok++;
            else { bad++; _log.Invoke($"Узел {ip}: хранение файла-фрагмента {ch.Record.FragName} НЕ подтверждено"); }
        }
        if (answers.Count > 0) _log.Invoke($"Узел {ip}: хранение подтверждено {ok} из {answers.Count}");
        return (ok, bad);
    }

    /// <summary>
    /// Составляет вызов доказательства хранения: 8..32 случайных смещения в пределах файла, а также
    /// начало файла и его последний байт; длина участка S — 8..32 байта.
    /// </summary>
    private static ProofChallenge MakeChallenge(Database.SavedFragment rec, string path, long size)
    {
        var count = RandomNumberGenerator.GetInt32(8, 33);          // число случайных смещений — 8..32
        var sliceLength = RandomNumberGenerator.GetInt32(8, 33);    // длина участка S — 8..32 байта
        // An empty file gives lastByte 0 and all offsets 0. The hasher then skips them all and hashes
        // empty input.
        var lastByte = Math.Max(size - 1, 0);
        var positions = new long[count + 2];                        // count случайных смещений, начало и конец файла
        for (int i = 0; i < count; i++)
            positions[i] = size > 0 ? RandomNumberGenerator.GetInt32((int)Math.Min(size, int.MaxValue)) : 0;
        positions[count] = 0;                                       // начало файла
        positions[count + 1] = lastByte;                            // последний байт файла
        return new ProofChallenge(rec, path, sliceLength, positions);
    }

    /// <summary>SHA-512 участков файла-фрагмента по его S и смещениям — так же считает владелец фрагментов.</summary>
    public static string ProofHash(string path, int s, long[] positions)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, RsHeaderReserve, FileOptions.RandomAccess);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        var buf = new byte[s];
        var len = f.Length;
        foreach (var pos in positions)
        {
            // Both sides skip the same out-of-range offsets, so the hashes still agree.
            if (pos < 0 || pos >= len) continue;
            f.Position = pos;
            // Near the end of the file fewer than S bytes are read. For example, with length 100,
            // S 32 and offset 90, 10 bytes are read; the last-byte entry always reads 1.
            var n = f.ReadAtLeast(buf, (int)Math.Min(s, len - pos), throwOnEndOfStream: false);
            // Only the n bytes read are hashed, never stale buffer contents.
            h.AppendData(buf, 0, n);
        }
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Запрос проверки хранения: вычисляет SHA-512 участков и отвечает 301.</summary>
    private async Task HandleVerificationAsync(Connection c, string line, CancellationToken ct)
    {
        var parsed = ParseVerification(line);
        var path = parsed is { } v ? IncomingPath(v.name) : null;
        if (path is null)
        {
            await c.WriteLineAsync("500;bad_format", ct);
            return;
        }
        var req = parsed.Value;
        var exists = File.Exists(path);
        // A missing fragment still gets a 301 reply, carrying a random hash, so the asker's
        // comparison fails instead of the protocol breaking.
        var hash = await Task.Run(() => exists
            ? ProofHash(path, req.s, req.positions)
            : Convert.ToHexString(SHA512.HashData(RandomNumberGenerator.GetBytes(64))).ToLowerInvariant(), ct);
        await c.WriteLineAsync(VerificationResult(hash), ct);
        // The timestamp is updated only after the reply is written and only for a fragment that
        // exists.
        if (exists)
            await Db.TouchActualFileAsync(req.name, DateTime.Now);
    }

    /// <summary>Запрос удаления файла-фрагмента: проверяет электронную подпись и удаляет фрагмент.</summary>
    private async Task HandleDeleteAsync(Connection c, string line, CancellationToken ct)
    {
        if (ParseDelete(line) is not { } req || IncomingPath(req.name) is null)
        {
            await c.WriteLineAsync("500;bad_format", ct);
            return;
        }
        var (userId, name, commandString, signature) = req;
        var err = await Task.Run(() => DeleteIncomingFragment(name, userId, commandString, signature), ct);
        if (err is not null)
        {
            _log.Invoke($"Узел {c.Peer}: удаление {name} отклонено: {err}");
            // Only a bad signature gives 115. Every other reason, exception text included, gives
            // 222, which the sender treats as the fragment being absent.
            await c.WriteLineAsync(err == DeleteBadSignature ? "115 error RSA" : "222 delete_error", ct);
            return;
        }
        // The reply is sent before the database row is removed, so a database failure after this
        // does not change the answer.
        await c.WriteLineAsync(DeleteApproved(userId, name), ct);
        await Db.DeleteActualFileAsync(name);
        _log.Invoke($"Узел {c.Peer}: файл-фрагмент {name} удалён из incoming_data");
    }

    /// <summary>Проверяет удаление по подписи CommandString и удаляет файл-фрагмент; null при успехе, иначе причина отказа.</summary>
    private string? DeleteIncomingFragment(string name, string userId, string commandString, byte[] signature)
    {
        var path = IncomingPath(name);
        if (path is null) return "некорректное имя файла-фрагмента";
        try
        {
            if (!File.Exists(path)) return "файл-фрагмент не найден в incoming_data";
            // Метаданные файла-фрагмента: пользователь-владелец, имя файла и открытый ключ владельца.
            var meta = ReadFragmentMeta(path);
            if (meta is null) return "некорректные метаданные файла-фрагмента";
            if (!string.Equals(meta.UserId, userId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(meta.Name, name, StringComparison.OrdinalIgnoreCase))
                return "user_id или имя файла-фрагмента не совпадают с метаданными файла";
            // The signed string is rebuilt from the stored name, so a signature for one fragment
            // cannot delete another.
            if (!string.Equals(commandString, DeleteCommandString(meta.Name), StringComparison.Ordinal))
                return "CommandString не соответствует файлу-фрагменту";
            using var pub = RSA.Create();
            pub.ImportSubjectPublicKeyInfo(meta.OpenKey, out _);
            if (!pub.VerifyData(Encoding.UTF8.GetBytes(commandString), signature, SignHash, SignPadding))
                return DeleteBadSignature;
            // The file is deleted only after every metadata and signature check has passed.
            File.Delete(path);
            return null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Удаление файлов из ДСХД: подписанные запросы на каждый файл-фрагмент рассылаются узлам-владельцам
    /// из БД; локальные файлы удаляются, когда в БД не остаётся фрагментов файла. Повторный запуск,
    /// пока текущий не закончится, пропускается.
    /// </summary>
    /// <param name="sourceNames">Простые имена исходных файлов.</param>
    public async Task DeleteFilesAsync(IReadOnlyCollection<string> sourceNames)
    {
        if (!IsAuthenticated || sourceNames.Count == 0) return;
        // Only one deletion runs at a time; the flag is cleared in finally on every path.
        if (Interlocked.Exchange(ref _deleteRunning, 1) == 1)
        {
            _log.Invoke("Удаление файлов из ДСХД уже выполняется — повторный запуск пропущен");
            return;
        }
        try
        {
            _log.Invoke($"▶ Функция удаления файла из ДСХД: файлов {sourceNames.Count}");
            var ct = ShutdownToken;
            // Names stay pending until their fragments are fully gone; early returns and failures
            // leave them in the set.
            foreach (var n in sourceNames) _pendingDelete.TryAdd(n, 0);
            var all = await Db.GetSavedDataAsync();
            if (all is null) return;
            var wanted = new HashSet<string>(sourceNames, StringComparer.OrdinalIgnoreCase);
            await DeleteRemoteAsync(all.Where(s => wanted.Contains(s.IshodFileName)).ToList());
            // Локальные файлы удаляются только у файлов, фрагментов которых в БД не осталось.
            var left = await Db.GetSavedDataAsync();
            if (left is null) return;
            foreach (var name in sourceNames)
            {
                var remains = left.Count(s => string.Equals(s.IshodFileName, name, StringComparison.OrdinalIgnoreCase));
                if (remains > 0)
                {
                    _log.Invoke($"Файл {FileLabel(name)} удалён не полностью: осталось фрагментов на узлах — {remains}; повторите удаление");
                    continue;
                }
                await Task.Run(() => RemoveLocalFiles(name), ct);
                _pendingDelete.TryRemove(name, out _);
                _log.Invoke($"Файл {FileLabel(name)} удалён из ДСХД");
            }
        }
        catch (OperationCanceledException)
        {
            _log.Invoke("Удаление прервано: завершение работы");
        }
        catch (Exception ex)
        {
            _log.Invoke("ОШИБКА (удаление файлов из ДСХД): " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            Volatile.Write(ref _deleteRunning, 0);
        }
    }

    /// <summary>Обозначение файла в журнале удаления: простое имя, а для неизвестного — явная метка вместо пустоты.</summary>
    private static string FileLabel(string name) => name.Length != 0 ? name : "(имя неизвестно)";

    /// <summary>Пересылка подписанных запросов на удаление владельцам файлов-фрагментов; возвращает число удалённых фрагментов.</summary>
    private async Task<int> DeleteRemoteAsync(List<Database.SavedFragment> records)
    {
        // Without a signing key this fails before any request is sent or any record is touched.
        var rsa = _signKey ?? throw new InvalidOperationException("Ключ электронной подписи не загружен");
        // Запросы группируются по узлу-владельцу; каждый запрос подписывается.
        var groups = records.GroupBy(r => r.Node).Select(g => (
            Node: g.Key,
            Ip: g.First().Ip,                             // последний известный адрес владельца
            Fallback: g.First().Fallback,                 // альтернативный адрес владельца
            Commands: (from r in g
                       let cs = DeleteCommandString(r.FragName)
                       let sig = rsa.SignData(Encoding.UTF8.GetBytes(cs), SignHash, SignPadding)
                       select (FragName: r.FragName, Line: Delete(UserId, r.FragName, cs, sig))).ToList())).ToList();
        _log.Invoke($"Удаление: фрагментов {records.Count}, узлов {groups.Count}");
        // Параллельно по узлам, не более 4 одновременно.
        var results = await RunParallelAsync(groups, 4, async node =>
        {
            var (left, rejected) = await DeleteOnNodeAsync(node.Node, node.Ip, node.Commands, node.Fallback);
            return (Node: node.Node, Commands: left, Rejected: rejected);
        });
        // Counts both 221 and 222 replies. For example, 10 records with 3 unconfirmed gives 7.
        int deleted = records.Count - results.Sum(r => r.Commands.Count);
        _log.Invoke($"Удалено файлов-фрагментов на узлах: {deleted} из {records.Count}");
        // Неподтверждённые запросы кешируются для повтора при следующем входе; узлы с отказом
        // 115 error RSA и узлы без ключа устройства пропускаются.
        var failed = results.Where(r => !r.Rejected && HwidOf(r.Node) is not null)
            .SelectMany(r => r.Commands.Select(f => (r.Node, f.FragName, f.Line))).ToList();
        var cached = failed.Count > 0
            ? await CacheDeleteQueriesAsync(failed.Select(f => (f.Node, f.Line)).ToList())
            : false;
        // Saved records are dropped only if every failed query was cached; after a partial write
        // all of them stay, so the next deletion sends them again.
        if (cached)
            foreach (var (node, fragName, _) in failed)
                await Db.DeleteSavedDataAsync(node, fragName);
        // Cached queries count as deleted. For example, 10 records with 3 cached gives 7 + 3 = 10.
        return deleted + (cached ? failed.Count : 0);
    }

    /// <summary>Отправляет узлу-владельцу запросы на удаление по одному и ждёт подтверждения 221 или 222.</summary>
    /// <returns>Команды, на которые подтверждения не получено; признак отказа 115 error RSA.</returns>
    private async Task<(List<(string FragName, string Line)> Commands, bool Rejected)> DeleteOnNodeAsync(
        string node, string ip, List<(string FragName, string Line)> commands, string? fallbackIp = null)
    {
        int done = 0;
        bool rejected = false;
        // With no known address no session is opened; every command comes back unconfirmed and not
        // rejected, so it gets cached if the node has a hardware key.
        if (ip.Length == 0)
        {
            _log.Invoke($"Узел {(HwidOf(node) is not null ? "[" + ShortHwid(node) + "]" : node)} отсутствует в topo — запросы на удаление не отправлены");
            return (commands, false);
        }
        await RunSessionAsync(ip, "удаление файлов-фрагментов", async (c, _) =>
        {
            var ct = ShutdownToken;
            // Records are deleted under the hardware key reported by the connected peer, not the
            // key looked up in the database.
            var key = c.PeerHwid; ip = c.Peer;
            foreach (var (fragName, line) in commands)
            {
                await c.WriteLineAsync(line, ct);
                string resp;
                try { resp = await ReadResponseAsync(c, ct); }
                catch (ProtocolException ex) when (ex.Message.Contains("115 error RSA")) { rejected = true; throw; }
                // The handler sends 222 for any failure other than a bad signature, including a
                // missing file, so the fragment counts as gone and its record is dropped.
                if (resp == "222 delete_error")
                {
                    await Db.DeleteSavedDataAsync(key, fragName);
                    _log.Invoke($"Узел {ip}: 222 delete_error на удаление {fragName} — фрагмент считается отсутствующим");
                    done++;
                    continue;
                }
                // The approval must name this fragment and this user; any other reply ends the
                // session with the remaining commands left unconfirmed.
                if (ParseDeleteApproved(resp) is not { } approved || !string.Equals(approved.name, fragName, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(approved.userId, UserId, StringComparison.OrdinalIgnoreCase))
                    throw new ProtocolException("Ожидался ответ 221/222, получено: " + Shorten(resp, 200));
                await Db.DeleteSavedDataAsync(key, fragName);
                _log.Invoke($"Узел {ip}: файл-фрагмент {fragName} удалён");
                done++;
            }
        }, 1, HwidOf(node), null, fallbackIp);
        // Commands are sent strictly in order and the loop stops at the first failure, so the
        // first `done` commands are the confirmed ones and the rest stay unconfirmed.
        return (commands.Skip(done).ToList(), rejected);
    }

    /// <summary>Записывает запросы на удаление без ответа 221 в файлы-кеши для повтора при следующем входе.</summary>
    private async Task<bool> CacheDeleteQueriesAsync(List<(string Node, string Line)> queries)
    {
        await _queryCacheLock.WaitAsync();
        try
        {
            var kept = await Task.Run(() => AppendQueryCache(queries));
            _log.Invoke($"Запросов на удаление без ответа 221 записано в кеш повторов (tmp): {kept} из {queries.Count}");
            // Success means every query was written; a skipped oversized record makes this false.
            return kept == queries.Count;
        }
        catch (Exception ex)
        {
            _log.Invoke("ОШИБКА (запись кеша запросов на удаление): " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
        finally
        {
            _queryCacheLock.Release();
        }
    }

    /// <summary>Дополняет последний файл-кеш текущего дня строками запроса; новый файл — при превышении предельного размера. Возвращает число записанных запросов.</summary>
    private int AppendQueryCache(List<(string Node, string Line)> queries)
    {
        Directory.CreateDirectory(TmpDir);
        var now = DateTime.Now;
        // Appends go only to the newest file of the current day; files from earlier days are never
        // extended.
        var current = ListQueryCacheFiles().Where(f => f.Time?.Date == now.Date).OrderByDescending(f => f.Time).Select(f => f.Path).FirstOrDefault();
        if (current is not null && ReadQueryCache(current) is null)
        {
            // A non-conforming file is deleted along with any records it held.
            _log.Invoke("Файл " + Path.GetFileName(current) + " не соответствует ABC_protocol — удалён");
            File.Delete(current);
            current = null;
        }
        long size = current is not null ? new FileInfo(current).Length : 0;
        int kept = 0;
        foreach (var (node, line) in queries)
        {
            var rec = QueryCacheRecord(node, line);
            var bytes = Encoding.UTF8.GetBytes(rec + "\r\n");
            // A record that is skipped lowers the returned count, so the caller treats caching as
            // incomplete.
            if (bytes.Length > QueryCacheMaxBytes) continue; // не помещается даже в пустой файл — пропуск
            if (current is null || size + bytes.Length > QueryCacheMaxBytes)
            {
                current = NewQueryCachePath(now);
                size = 0;
            }
            // The file is opened per record so each write is on disk before the next size check.
            using (var fs = new FileStream(current, FileMode.Append, FileAccess.Write, FileShare.None))
                fs.Write(bytes.AsSpan());
            size += bytes.Length;
            kept++;
        }
        return kept;
    }

    /// <summary>Новое имя файла-кеша; при совпадении имени — со сдвигом времени на секунду.</summary>
    private string NewQueryCachePath(DateTime now)
    {
        var t = now;
        while (true)
        {
            var p = Path.Combine(TmpDir, QueryCacheFileName(t));
            if (!File.Exists(p)) return p;
            // Names have one-second resolution; on a clash the next free second is tried, for
            // example 12:00:00 then 12:00:01.
            t = t.AddSeconds(1);
        }
    }

    /// <summary>Файлы-кеши из каталога tmp с временем из имени; для нераспознанного имени время null.</summary>
    private List<(string Path, DateTime? Time)> ListQueryCacheFiles()
        => Directory.Exists(TmpDir)
            ? Directory.EnumerateFiles(TmpDir, "query_cache_*.tmp").Select(p => (Path: p, Time: ParseQueryCacheFileName(Path.GetFileName(p)))).ToList()
            : [];

    /// <summary>
    /// Читает файл-кеш и проверяет соответствие протоколу: предельный размер, кодировку UTF-8,
    /// окончание последней строки \r\n и формат каждой записи; возвращает записи, null — несоответствие.
    /// </summary>
    private static List<(string, string, string, string)>? ReadQueryCache(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > QueryCacheMaxBytes) return null;
        string text;
        // throwOnInvalidBytes makes malformed UTF-8 raise an exception instead of becoming
        // replacement characters.
        try { text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)); } // строгая проверка UTF-8
        catch (DecoderFallbackException) { return null; }
        // An empty file is valid and yields no records.
        if (text.Length > 0 && !text.EndsWith("\r\n", StringComparison.Ordinal)) return null;
        var recs = new List<(string, string, string, string)>();
        // Drops the empty piece after the final \r\n. For example, "a\r\nb\r\n" splits into a, b,
        // "" and gives two records.
        foreach (var rec in text.Split("\r\n", StringSplitOptions.None).SkipLast(1))
        {
            var r = ParseQueryCacheRecord(rec);
            if (r is null) return null;
            recs.Add(r.Value);
        }
        return recs;
    }

    /// <summary>
    /// Повтор запросов на удаление из файлов-кешей при входе: файлы каталога tmp обрабатываются по одному,
    /// ошибка в одном файле не прерывает обработку остальных. Повторный запуск во время выполнения пропускается.
    /// </summary>
    public async Task RetryDeleteQueriesAsync()
    {
        if (!IsAuthenticated) return;
        if (Interlocked.Exchange(ref _queryRetryRunning, 1) == 1) return;
        try
        {
            // The lock covers only the listing, not the retries themselves.
            await _queryCacheLock.WaitAsync();
            List<(string Path, DateTime? Time)> files;
            try { files = await Task.Run(ListQueryCacheFiles); }
            finally { _queryCacheLock.Release(); }
            foreach (var (path, time) in files)
            {
                var ct = ShutdownToken;
                // Returning here still clears the flag in finally.
                if (ct.IsCancellationRequested) return;
                try { await RetryQueryCacheFileAsync(path, time); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Invoke($"ОШИБКА (повтор запросов на удаление, {Path.GetFileName(path)}): {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
        finally
        {
            Volatile.Write(ref _queryRetryRunning, 0);
        }
    }
}
