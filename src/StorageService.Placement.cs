/*
 * Runs one placement pass. It scans the source files and cache fragments, prepares fragments for
 * new or changed source files, removes old versions, and then picks nodes whose R1 is above the
 * median. Cache fragments are then sent to those nodes in parallel. An atomic flag stops passes
 * from overlapping, and the remaining remote quota is shared by all transfers through one
 * StrongBox.
 */
using System.Runtime.CompilerServices;

namespace GARDAFEN;

public sealed partial class StorageService : IDisposable
{
    /// <summary>Функция размещения файлов-фрагментов: файлы-фрагменты из cache разносятся на узлы с репутационным индексом выше медианы.</summary>
    public async Task PlacementAsync()
    {
        if (!IsAuthenticated)
            return;
        // Exchange sets the flag and returns its old value, so only the caller that sees 0
        // proceeds. This return sits outside the try, so the finally block never clears a flag
        // that another pass still owns.
        if (Interlocked.Exchange(ref _placementRunning, 1) == 1)
        {
            _log("Размещение файлов-фрагментов ещё выполняется — запуск по таймеру пропущен");
            return;
        }
        try
        {
            _log("▶ Функция размещения файлов-фрагментов");
            var ct = ShutdownToken;
            // Cancelling the shutdown token here, or at any later awaited Task.Run, lands in the
            // OperationCanceledException handler.
            var (sourceFiles, localFragments) = await Task.Run(ScanLocalFiles, ct);

            var saved = await Db.GetSavedDataAsync();
            if (saved == null)
                return;
            var knownSources = new HashSet<string>(saved.Select(fr => fr.IshodFileName), StringComparer.OrdinalIgnoreCase);
            var preparedSources = new HashSet<string>(
                localFragments.Select(fr => fr.SourceName), StringComparer.OrdinalIgnoreCase);

            // Files with no database record and no cache fragments are new. Files with a record
            // but no cache fragments are handled by neither loop.
            foreach (var f in sourceFiles.Where(f => !knownSources.Contains(f.Name) && !preparedSources.Contains(f.Name)))
                await PrepareFileAsync(f, ct);

            var currentVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Known files with cache fragments are checked for changes against them. Each current version
            // is collected for old-version removal.
            foreach (var f in sourceFiles.Where(f => knownSources.Contains(f.Name) && preparedSources.Contains(f.Name)))
            {
                var own = localFragments.Where(fr =>
                    string.Equals(fr.SourceName, f.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                // An unhealthy match skips the file, so it gets no entry in currentVersions.
                var (healthy, unchanged, version) = await Task.Run(() => MatchSourceVersion(f, own), ct);
                if (!healthy)
                    continue;
                if (!unchanged)
                {
                    _log($"Исходный файл {f.Name} изменён — подготавливается новая версия");
                    version = await PrepareFileAsync(f, ct);
                    if (version == null)
                        continue;
                }
                currentVersions[f.Name] = version;
            }
            // The cache is rescanned because preparation above may have written new fragments.
            localFragments = await Task.Run(ScanOwnCache, ct);

            // A true result means something was removed, so the saved data and the cache listing
            // are reloaded before planning.
            if (await RemoveOldVersionsAsync(currentVersions, saved, localFragments))
            {
                saved = await Db.GetSavedDataAsync();
                if (saved == null)
                    return;
                localFragments = await Task.Run(ScanOwnCache, ct);
            }

            var topo = await Db.GetTopoNodesAsync();
            if (topo == null)
                return;
            var withRs = topo.Where(t => t.Rs1 > 0).ToList();
            if (withRs.Count == 0)
            {
                _log("Размещение: нет узлов с репутационным индексом R1 > 0 — выполните расчёт репутационного индекса");
                return;
            }
            double median = Median(withRs.Select(t => t.Rs1));
            // Example: R1 values 1, 3 and 5 give a median of 3, so only the node with 5 qualifies.
            // Values 2, 2 and 2 leave none strictly above, so the fallback keeps all three.
            var above = withRs.Where(t => t.Rs1 > median).ToList();
            if (above.Count == 0)
                above = withRs.Where(t => t.Rs1 >= median).ToList();

            if (localFragments.Count == 0)
            {
                _log($"Размещение: медиана R1 = {median:0.#}, узлов выше медианы: {above.Count}; файлов-фрагментов в cache нет");
                return;
            }

            var set = await Db.GetSettingsAsync();
            // The remote quota for the configured HDD space, or 0 when settings are missing, minus
            // the bytes already saved. The result can be negative. The box lets every parallel
            // PlaceOnNodeAsync call see one shared value.
            var quotaLeft = new StrongBox<long>(RemoteQuotaBytes(set.Settings?.HddSpace ?? 0) - saved.Sum(fr => fr.Filesize));
            // Fragments that are pending deletion are left out of planning.
            var active = localFragments.Where(IsNotPendingDelete).ToList();
            var rsInfo = await Task.Run(() => QueryAllRsInfo(active), ct);

            var cachePaths = new HashSet<string>(localFragments.Select(fr => fr.Path), StringComparer.OrdinalIgnoreCase);
            // Entries for paths that are no longer in the cache are dropped, so _rsInfoCache
            // follows the current cache listing.
            foreach (var key in _rsInfoCache.Keys.Where(k => !cachePaths.Contains(k)))
                _rsInfoCache.TryRemove(key, out _);

            var (plans, degraded, unplaced, distributed) =
                PlanPlacement(withRs, median, above, active, rsInfo, saved);
            if (unplaced.Count > 0)
                _log($"ПРЕДУПРЕЖДЕНИЕ: невозможно разместить файлов-фрагментов: {unplaced.Count} " +
                     $"(нет узлов с R1 > 0 и " +
                     $"свободным местом) — сохранены в cache для повторной попытки через 60 с: " +
                     string.Join(", ", unplaced.Take(5).Select(r => r.Name)) + (unplaced.Count > 5 ? ", …" : ""));
            if (plans.Count == 0)
            {
                _log($"Размещение: медиана R1 = {median:0.#}, узлов выше медианы: {above.Count}; передавать нечего");
                return;
            }

            // A negative quota is logged as 0; 1048576 converts bytes to MB.
            _log($"Размещение: медиана R1 = {median:0.#}, узлов для передачи: {plans.Count}, RS-фрагментов к распределению: {distributed}, свободная квота: {Math.Max(quotaLeft.Value, 0) / 1048576.0:0.#} МБ");
            int[] results = await RunParallelAsync(plans.Values, PlacementParallelism, e => PlaceOnNodeAsync(e.Node, e.Fragments, quotaLeft, degraded));
            // Each element of results is one node's count, and their sum is the total transferred.
            _log($"Размещение завершено: передано файлов-фрагментов {results.Sum()}");
        }
        catch (OperationCanceledException)
        {
            _log("Размещение прервано: завершение работы");
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА (размещение файлов-фрагментов): {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Clears the flag on every exit inside the try, including the early returns and the
            // caught errors.
            Volatile.Write(ref _placementRunning, 0);
        }
    }
}
