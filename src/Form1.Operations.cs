/*
 * Runs the form's operational side: the storage-size spinner and remote quota label, background
 * operations and their status rows, tray and shutdown handling, registration reset, and the update
 * flow. Every background job goes through RunTrackedAsync, which runs it on the thread pool,
 * records the task in _operations and updates one row per title in _tasksTable; StopAllAsync waits
 * on those recorded tasks before cancelling service work and stopping servers. Closing is steered
 * by the flags _ready, _closing, _exitRequested, _updateRestart, _resetRegistration and _canClose,
 * so FormClosing may hide to tray, cancel and stop asynchronously, or let the close through.
 * Updates go from CheckForUpdatesAsync to PromptUpdateAsync, guarded by _updateBusy so only one
 * prompt or install runs at a time.
 */
using static GARDAFEN.Database;
using System.Data;
using System.Diagnostics;

namespace GARDAFEN;

public partial class Form1 : Form
{
    /// <summary>
    /// Normalizes the saved size, or the default when settings is null, and reads the available
    /// space off the UI thread. Maximum is set to the larger of available and requested before
    /// Value is assigned, because NumericUpDown throws when Value falls outside Minimum..Maximum.
    /// </summary>
    private async Task InitStorageSizeAsync(Settings? settings)
    {
        Log("▶ Функция выбора объёма дискового пространства");
        var requested = StorageService.NormalizeHddSpace(settings?.HddSpace ?? StorageService.DefaultHddSpaceMb);
        var availableMb = await Task.Run(_service.MaxHddSpaceMb);
        // While _nudSilent is set, nudStorageMb_ValueChanged returns at once, so these
        // programmatic assignments are not saved or logged as user edits.
        _nudSilent = true;
        nudStorageMb.Minimum = StorageService.HddSpaceStepMb;
        nudStorageMb.Increment = StorageService.HddSpaceStepMb;
        nudStorageMb.DecimalPlaces = 0;
        nudStorageMb.Maximum = Math.Max(availableMb, requested);
        nudStorageMb.Value = requested;
        _nudSilent = false;
        // Writes back only when normalization changed the stored value, and logs only if the
        // database update reports success.
        if (settings != null && requested != settings.HddSpace
            && await _service.Db.UpdateHddSpaceAsync(requested))
            Log($"hdd_space {settings.HddSpace} МБ не кратен {StorageService.HddSpaceStepMb} МБ — сохранено {requested} МБ");
        Log($"Объём хранения для других узлов: {requested} МБ (максимум {nudStorageMb.Maximum} МБ), " +
            $"квота на других узлах: {StorageService.RemoteQuotaBytes(requested) / 1048576.0:0.#} МБ");
        await UpdateQuotaLabelAsync();
    }

    /// <summary>
    /// Reads the spinner before the first await, so the call has to start on the thread that owns
    /// the control; a null byte count from the database counts as 0, and the label is written
    /// through OnUi.
    /// </summary>
    private async Task UpdateQuotaLabelAsync()
    {
        var quota = StorageService.RemoteQuotaBytes((long)nudStorageMb.Value);
        var used = await _service.Db.GetStoredBytesAsync() ?? 0L;
        OnUi(() => lblRemoteQuota.Text = $"На других узлах: {used / 1048576.0:0.#} из {quota / 1048576.0:0.#} МБ");
    }

    /// <summary>
    /// Tracked under a fixed title with timerReserve attached, so its status row also shows the
    /// next timer run.
    /// </summary>
    private Task RunReserveAsync() => RunTrackedAsync("Резервирование", async () =>
    {
        await _service.ReserveSpaceAsync();
        // «Свободно в фонде» меняется — квота на свои фрагменты могла вырасти
        var available = await Task.Run(_service.MaxHddSpaceMb);
        // The action runs inside Task.Run, so control updates are marshalled through OnUi. Maximum
        // is never lowered below the current Value; a lower Maximum would clamp Value and raise
        // ValueChanged, which would save a new size.
        OnUi(() =>
        {
            nudStorageMb.Maximum = Math.Max(available, nudStorageMb.Value);
            SyncHomeSpace();
        });
    }, timerReserve);

    /// <summary>
    /// Ticks before startup has finished (_ready false) do nothing; errors from the reserve are
    /// caught and logged inside RunTrackedAsync.
    /// </summary>
    private async void timerReserve_Tick(object? sender, EventArgs e)
    {
        if (!_ready) return;
        await RunReserveAsync();
    }

    /// <summary>
    /// Checks run in a fixed order. _canClose is set only by StopAndCloseAsync, so its own Close
    /// passes straight through. A user close after startup, without an exit request or update
    /// restart, only hides to the tray. A repeated close during shutdown is cancelled unless
    /// Windows is ending the session. A session end waits briefly and lets the form close. Every
    /// other close is cancelled and finished asynchronously.
    /// </summary>
    private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_canClose) return;
        var endSession = e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing;
        if (e.CloseReason == CloseReason.UserClosing && _ready && !_exitRequested && !_updateRestart)
        {
            e.Cancel = true;
            Hide();                                  // в трей
            return;
        }
        if (_closing)
        {
            e.Cancel = !endSession;
            return;
        }
        if (endSession)
        {
            // Windows ждёт закрытия ограниченное время. Даём операциям лимит, но
            // никогда не блокируем завершение Windows больше обоих лимитов.
            var stop = StopAllAsync(SystemOperationsWaitLimit);
            var deadline = DateTime.UtcNow + SystemShutdownWait;
            while (!stop.IsCompleted && DateTime.UtcNow < deadline)
            {
                // The UI thread is blocked in this loop, so DoEvents pumps messages to let
                // StopAllAsync continuations that resume on the UI context keep running;
                // Thread.Sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return;
        }

        e.Cancel = true;                             // ждём корректного завершения
        // The close is cancelled here; StopAndCloseAsync calls Close again once shutdown is done.
        _ = StopAndCloseAsync();
    }

    /// <summary>
    /// Resets only after StopAllAsync has disposed the service, so the database is closed first.
    /// _canClose is set before Close so FormClosing returns without cancelling.
    /// </summary>
    private async Task StopAndCloseAsync()
    {
        await StopAllAsync(OperationsWaitLimit);
        if (_resetRegistration)
            ResetRegistrationAndRestart();
        _canClose = true;
        Close();
    }

    /// <summary>
    /// Узел отклонил подпись запросов этого узла, потому что имя пользователя (ключ
    /// подписи) совпадает с зарегистрированным другим HWID — спросить о сбросе регистрации.
    /// </summary>
    private void OfferRegistrationReset(string peer)
    {
        // Requires two confirmations; any other answer leaves everything unchanged. On
        // confirmation, _exitRequested skips the tray-hide branch of FormClosing, and the full
        // shutdown then runs ResetRegistrationAndRestart.
        if (_closing) return;
        if (MessageBox.Show(PromptOwner(),
                $"Узел {peer} отклонил подпись запросов этого узла: имя пользователя «{_service.Login}» уже используется в ДСХД.\n\n" +
                $"Сменить имя пользователя?",
                "ДСХД — имя пользователя занято",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        if (MessageBox.Show(PromptOwner(),
                "Для смены имени пользователя нужна новая регистрация:\n\n" +
                "• программа удалит базу topo.db (настройки, ключ подписи, список узлов, " +
                $"сведения о размещённых файлах);\n" +
                "• файлы в папках outcoming_data, cache и incoming_data сохранятся;\n" +
                "• программа перезапустится и откроет окно регистрации — зарегистрируйтесь под другим именем.\n\nСбросить регистрацию сейчас?",
                "ДСХД — сброс регистрации",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        _resetRegistration = true;
        _exitRequested = true;
        Close();
    }

    /// <summary>Удаляет базу (после закрытия соединений) и запускает программу заново.</summary>
    private void ResetRegistrationAndRestart()
    {
        try
        {
            // Pooled SQLite connections keep the file open, so pools are cleared before deletion.
            // The -wal and -shm side files are removed too, so a new database does not meet a
            // leftover journal.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();   // отпустить файл базы
            var dbPath = _service.Db.FilePath;
            foreach (var file in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
                if (File.Exists(file)) File.Delete(file);
            // A new instance is started only if every deletion succeeded; otherwise the catch
            // shows the path to delete by hand. Either way this instance keeps closing.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Не удалось сбросить регистрацию: {ex.GetType().Name}: {ex.Message}\n\n" +
                $"Удалите файл {_service.Db.FilePath} вручную и запустите программу заново.",
                "ДСХД — ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// _closing and _ready are set first so timer ticks, buttons and update prompts stop starting
    /// new work. Timers stop, work controls are disabled, and update downloads are cancelled. Only
    /// after that do running operations get their time limit.
    /// </summary>
    private async Task StopAllAsync(TimeSpan operationsLimit)
    {
        _closing = true;
        _ready = false;
        timerUptimeAnalysis.Stop();
        _updateTimer?.Stop();
        timerHourCheck.Stop();
        timerReserve.Stop();
        timerPlacement.Stop();
        timerRestore.Stop();
        timerControl.Stop();
        timerVerification.Stop();
        timerHostExchange.Stop();
        SetWorkEnabled(false);
        Log("▶ Завершение работы");
        _updateCts.Cancel();
        try
        {
            // Фоновые операции сначала получают ограниченный срок на корректное завершение:
            // они должны успеть обновить задания и состояние в базе.
            await WaitOperationsAsync(operationsLimit);
            // Runs after the wait: work still running is cancelled, then proxy, server and share
            // are shut down and the service is disposed. An exception at any step skips the
            // remaining steps, is logged, and the log queue is still completed.
            _service.CancelBackgroundWork();
            await _service.Proxy.StopAsync();
            await _server.StopAsync();
            await UnmountStorageShareAsync();
            _service.Dispose();
        }
        catch (Exception ex)
        {
            Log($"ОШИБКА (завершение работы): {ex.GetType().Name}: {ex.Message}");
        }

        // Completing the channel lets the log writer drain and finish; it gets at most two
        // seconds, so a stuck writer cannot hold up shutdown.
        _logQueue.Writer.TryComplete();
        await Task.WhenAny(_logWriter, Task.Delay(2000));
    }

    /// <summary>
    /// Takes a snapshot of _operations, so operations added later are not awaited.
    /// </summary>
    private async Task WaitOperationsAsync(TimeSpan limit)
    {
        var pending = _operations.Keys.ToArray();
        if (pending.Length == 0) return;

        Log($"▶ Ожидание незавершённых операций: {pending.Length}");
        // Each task gets an empty continuation on the default scheduler that completes however the
        // task ends, so the combined wait finishes once all have ended or the limit expires,
        // without needing the UI thread.
        await Task.WhenAny(
            Task.WhenAll(pending.Select(t => t.ContinueWith(
                _ => { }, TaskScheduler.Default))),
            Task.Delay(limit));

        // Only logs; the cancellation itself happens afterwards in StopAllAsync through
        // CancelBackgroundWork.
        if (pending.Any(t => !t.IsCompleted))
            Log($"ПРЕДУПРЕЖДЕНИЕ: операции не завершились за {limit.TotalSeconds:0} с и будут отменены");
    }

    /// <summary>
    /// The Settings item brings the window back before opening settings; the icon is disposed on
    /// FormClosed so it does not stay in the notification area.
    /// </summary>
    private void SetupTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Развернуть", null, (_, _) => ShowFromTray());
        menu.Items.Add("Настройки…", null, (_, _) =>
        {
            ShowFromTray();
            ShowSettings();
        });
        menu.Items.Add("Закрыть", null, (_, _) => RequestExit());

        _tray = new NotifyIcon
        {
            Icon = Icon,
            Text = "ДСХД v1.5.7",
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        FormClosed += (_, _) => _tray.Dispose();
    }

    /// <summary>
    /// Show only makes a hidden form visible; a minimized window also needs its state restored
    /// before Activate can bring it forward.
    /// </summary>
    private void ShowFromTray()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Ignored once shutdown has begun. A confirmed exit sets _exitRequested, which makes
    /// FormClosing run the full stop instead of hiding to the tray.
    /// </summary>
    private void RequestExit()
    {
        if (_closing) return;
        ShowFromTray();
        if (MessageBox.Show(this,
                "Закрыть ДСХД?\n\nПосле закрытия узел перестанет хранить чужие фрагменты и отвечать на запросы сети.",
                "ДСХД — подтверждение закрытия",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _exitRequested = true;
        Close();
    }

    /// <summary>Есть активные операции или сетевые сеансы — обновлять нельзя.</summary>
    private bool HasActiveWork => !_operations.IsEmpty || _server.ActiveSessions > 0;

    /// <summary>
    /// Автообновление при включённом автовходе. Если активных заданий и сеансов нет —
    /// устанавливаем сразу, без окон подтверждения; пользователь только подтвердил
    /// автовход, отдельный вопрос об обновлении лишний. Иначе откладываем до тика
    /// проверки занятости (<see cref="RetryDeferredUpdateAsync"/>).
    /// </summary>
    private void DeferAutoUpdate(UpdateService.Decision decision, UpdateService.Manifest manifest)
    {
        // Keeps only the latest decision and manifest; a later call replaces a pending pair.
        _deferredUpdate = (decision, manifest);
        Log($"Версия {manifest.Version} будет установлена после завершения активных операций и сеансов");
        _deferredUpdateTimer.Start();
    }

    /// <summary>
    /// Тик таймера ожидания обновления: если работы закончились — устанавливаем
    /// без подтверждения; пока есть активная работа, таймер продолжает ждать.
    /// </summary>
    private async Task RetryDeferredUpdateAsync()
    {
        // The positional pattern fails when _deferredUpdate is null, so the timer stops when
        // nothing is pending or the app is closing. While a prompt is busy or work is active, it
        // keeps ticking.
        if (_closing || _deferredUpdate is not var (decision, manifest))
        {
            _deferredUpdateTimer.Stop();
            return;
        }
        if (_updateBusy || HasActiveWork)
            return;
        _deferredUpdateTimer.Stop();
        _deferredUpdate = null;
        // PromptUpdateAsync checks active work again and may defer once more if new work started
        // in between.
        await PromptUpdateAsync(decision, manifest);
    }

    /// <summary>
    /// _closing and _updateBusy are checked again after the network check, since either can change
    /// during the await. Only Optional and Required go on; None and UnsupportedNoUpdate stop here,
    /// and CheckManifestAsync has already blocked the network for the latter.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (_closing || _updateBusy) return;

        var (decision, manifest) = await CheckManifestAsync();
        if (manifest == null || _closing || _updateBusy
            || decision is not (UpdateService.Decision.Optional or UpdateService.Decision.Required))
            return;

        if (await IsAutoLoginSavedAsync())
            await PromptUpdateAsync(decision, manifest);
        else
            ShowUpdateBanner(decision, manifest);
    }

    /// <summary>
    /// True when a stored auto-login value is present and non-empty; the update then installs
    /// without a question.
    /// </summary>
    private async Task<bool> IsAutoLoginSavedAsync()
        => !string.IsNullOrEmpty((await _service.Db.GetAutoLoginAsync()).Value);

    private async Task<(UpdateService.Decision Decision, UpdateService.Manifest? Manifest)> CheckManifestAsync()
    {
        try
        {
            // The check runs on the thread pool. Any exception is logged and reported as None with
            // no manifest, so callers do nothing.
            var (decision, manifest) = await Task.Run(_updater.CheckAsync);
            if (decision == UpdateService.Decision.None || manifest is null)
                return (UpdateService.Decision.None, null);

            if (decision is UpdateService.Decision.Required or UpdateService.Decision.UnsupportedNoUpdate)
            {
                // Required and UnsupportedNoUpdate both block network operations before any dialog
                // is shown.
                _service.NetworkBlocked = true;
                Log($"ПРЕДУПРЕЖДЕНИЕ: версия {UpdateService.CurrentVersion} ниже минимальной поддерживаемой ({manifest.MinSupportedVersion}) — " +
                    "сетевые операции ДСХД заблокированы до установки обновления");
            }
            return (decision, manifest);
        }
        catch (Exception ex)
        {
            Log($"ОШИБКА (обновление ПО): {ex.GetType().Name}: {ex.Message}");
            return (UpdateService.Decision.None, null);
        }
    }

    private async Task PromptUpdateAsync(UpdateService.Decision decision, UpdateService.Manifest manifest)
    {
        // _updateBusy is set before the try and cleared in finally, so every early return inside
        // the try releases it. A Deferred update waits for that release.
        if (_updateBusy) return;
        _updateBusy = true;
        try
        {
        if (_closing) return;
        var current = UpdateService.CurrentVersion;
        if (decision == UpdateService.Decision.UnsupportedNoUpdate)
        {
            MessageBox.Show(PromptOwner(),
                $"Версия ДСХД {current} больше не поддерживается (минимальная — {manifest.MinSupportedVersion}), " +
                "но более новая версия на сервере обновлений не найдена.\n\nСетевые операции ДСХД заблокированы.",
                "ДСХД — обновление", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // With auto-login, active work defers the install to the timer; without active work it
        // installs with no dialog.
        if (await IsAutoLoginSavedAsync())
        {
            if (HasActiveWork)
            {
                DeferAutoUpdate(decision, manifest);
                return;
            }
            Log($"Автовход включён — версия {manifest.Version} устанавливается без подтверждения");
            await InstallUpdateAsync(manifest);
            return;
        }

        var required = decision == UpdateService.Decision.Required;
        var message = required
            ? $"Версия ДСХД {current} больше не поддерживается (минимальная — {manifest.MinSupportedVersion}).\n" +
              $"Доступна версия {manifest.Version}.\n\nДо установки обновления сетевые операции ДСХД заблокированы.\n\n" +
              "Загрузить и установить обновление сейчас? Программа будет перезапущена."
            : $"Доступна новая версия ДСХД {manifest.Version} (установлена {current}).\n\n" +
              "Загрузить и установить обновление? Программа будет перезапущена.";
        var answer = MessageBox.Show(PromptOwner(), message, "ДСХД — обновление",
            MessageBoxButtons.YesNo, required ? MessageBoxIcon.Warning : MessageBoxIcon.Question);
        // Declining logs the choice and shows the banner; a declined Required update leaves the
        // network blocked.
        if (answer != DialogResult.Yes)
        {
            Log(required
                ? "Обязательное обновление отложено пользователем — сетевые операции ДСХД остаются заблокированными"
                : "Обновление отложено пользователем");
            ShowUpdateBanner(decision, manifest);
            return;
        }
        // Checked again because the modal dialog may have been open while shutdown started.
        if (_closing) return;   // ждали действия пользователя — приложение закрывается
        await InstallUpdateAsync(manifest);
        } // try
        catch (OperationCanceledException) when (_updateCts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log($"ОШИБКА (обновление ПО): {ex.GetType().Name}: {ex.Message}");
        }
        finally { _updateBusy = false; }
    }

    /// <summary>Скачивание и установка с окном прогресса.</summary>
    private async Task InstallUpdateAsync(UpdateService.Manifest manifest)
    {
        // The download starts from the Shown handler, so it runs only once the modal dialog is up.
        // The started flag keeps a repeated Shown event from launching it twice. The token lets
        // StopAllAsync cancel the download.
        try
        {
            var token = _updateCts.Token;
            using var dlg = new UpdateProgressForm();
            var started = false;
            dlg.Shown += async (_, _) =>
            {
                if (started) return;
                started = true;
                await _updater.DownloadAndApplyAsync(manifest, dlg.Report, token);
                dlg.AllowClose();          // скрипт обновления уже запущен
            };
            // Only a finished download (OK from AllowClose) restarts; after an error the program keeps running.
            if (dlg.ShowDialog(PromptOwner()) == DialogResult.OK && !_closing)      // ← уже в закрытии — второй вызов не нужен
            {
                // Автоперезапуск стартует только после выхода процесса: ждать его бессмысленно
                _updateRestart = true;
                foreach (var owned in OwnedForms)
                    owned.Close();        // не закроет ведущую форму, пока на ней есть зависимая
                Close();
            }
        }
        catch (OperationCanceledException) when (_updateCts.IsCancellationRequested)
        {
            // приложение закрывается — диалог закроет верхнеуровневый обработчик
        }
        catch (Exception ex)
        {
            Log($"ОШИБКА (обновление ПО): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Message boxes use the last visible owned form as owner, falling back to this form, so a
    /// prompt is not left behind an open child window.
    /// </summary>
    private IWin32Window PromptOwner()
        => OwnedForms.LastOrDefault(f => f.Visible) is { } owned ? owned : this;

    private async void btnAddHost_Click(object? sender, EventArgs e)
    {
        // The text is read here on the UI thread, because the action runs inside Task.Run and must
        // not touch the control.
        var ip = txtBoxNewIP.Text;
        await RunButtonAsync(btnAddHost, () => _service.AddHostAsync(ip));
    }

    private async void btnRefresh_Click(object? sender, EventArgs e)
    {
        await RunButtonAsync(btnRefresh, RefreshAllTablesAsync);
    }

    private async void btnPing_Click(object? sender, EventArgs e)
    {
        // TargetNode logs and returns null when there is no valid address; the null fails the
        // pattern, so nothing runs.
        if (TargetNode() is var (ip, hwid, fallbackIp))
            await RunButtonAsync(btnPing, () => _service.PingAsync(ip, hwid, fallbackIp));
    }

    private async void btnEtalon_Click(object? sender, EventArgs e)
    {
        if (TargetNode() is var (ip, hwid, fallbackIp))
            await RunButtonAsync(btnEtalon, () => _service.EtalonAsync(ip, hwid, fallbackIp));
    }

    private async void btnRepIndex_Click(object? sender, EventArgs e)
    {
        await RunButtonAsync(btnRepIndex, _service.CalculateReputationAsync);
    }

    private async void btnHourCheck_Click(object? sender, EventArgs e)
    {
        await RunButtonAsync(btnHourCheck, _service.RegularCheckAsync);
    }

    private async void timerHourCheck_Tick(object? sender, EventArgs e)
    {
        if (!_ready) return;
        // A disabled button means a check started by the button or an earlier tick is still
        // running, so this tick is skipped instead of starting a second one.
        if (!btnHourCheck.Enabled)
        {
            Log("Регулярная проверка уже выполняется — запуск по таймеру пропущен");
            return;
        }
        await RunButtonAsync(btnHourCheck, _service.ScheduledRegularCheckAsync, timerHourCheck);
    }

    private async void timerUptimeAnalysis_Tick(object? sender, EventArgs e)
    {
        if (!_ready) return;
        await RunTrackedAsync("Анализ доступности", _service.AnalyzeUptimeAsync, timerUptimeAnalysis);
    }

    private async void nudStorageMb_ValueChanged(object? sender, EventArgs e)
    {
        // Skips edits before startup and the programmatic assignments done while _nudSilent is
        // set.
        if (!_ready || _nudSilent) return;
        var mb = StorageService.NormalizeHddSpace(nudStorageMb.Value);
        if (mb > nudStorageMb.Maximum)
            mb = (long)nudStorageMb.Maximum / StorageService.HddSpaceStepMb * StorageService.HddSpaceStepMb;
        if (mb != nudStorageMb.Value)
        {
            // The corrected value is written back silently so this handler does not run again for
            // its own change.
            _nudSilent = true;
            nudStorageMb.Value = mb;
            _nudSilent = false;
        }
        // If the save fails, the label and quota checks are skipped.
        if (!await _service.Db.UpdateHddSpaceAsync(mb))
            return;
        var quota = StorageService.RemoteQuotaBytes(mb);
        Log($"hdd_space = {mb} МБ, квота на других узлах: {quota / 1048576.0:0.#} МБ");
        // Квота не снимает уже размещённые фрагменты; вытеснения нет, но предупреждаем.
        var storedBytes = await _service.Db.GetStoredBytesAsync() ?? 0L;
        if (storedBytes > quota)
            Log($"ПРЕДУПРЕЖДЕНИЕ: на других узлах уже размещено {storedBytes / 1048576.0:0.#} МБ — больше новой квоты");
        await UpdateQuotaLabelAsync();
        await CheckOutcomingQuotaAsync();
    }

    /// <summary>
    /// Узел для ручных запросов: выбранный в таблице topo (ip, hwid, запасной адрес);
    /// без выбора — IPv4-адрес из поля ввода.
    /// </summary>
    private (string Ip, string? Hwid, string? FallbackIp)? TargetNode()
    {
        // Uses the first selected topo row. LAN counts only when the cell holds a boxed long and
        // is 0 otherwise. Database.Route picks the primary and fallback addresses from the row's
        // cells.
        var row = dgvTopo.SelectedRows.Count > 0 ? dgvTopo.SelectedRows[0] : null;
        var topoIp = row?.Cells["IPex"].Value as string;
        var topoIpint = row?.Cells["IPint"].Value as string;
        var topoHwid = row?.Cells["HWID"].Value as string;
        var lan = row?.Cells["LAN"].Value is long value ? value : 0L;
        var routed = Database.Route(topoIp, topoIpint, lan);
        var ip = routed.Ip.Length > 0 ? routed.Ip : null;
        var fallbackIp = routed.Fallback;
        if (string.IsNullOrWhiteSpace(ip))
        {
            // Without a routed address the typed text is used, and the row's fallback and hwid are
            // dropped because they belong to the row, not to the typed address.
            ip = txtBoxNewIP.Text.Trim();
            fallbackIp = null;
            topoHwid = null;
        }
        if (!Protocol.IsValidIPv4(ip))
        {
            Log("Выберите узел в таблице topo или введите корректный IPv4-адрес в поле ввода");
            return null;
        }
        // The hwid is passed only when it passes Protocol.IsValidHwid; otherwise the request goes
        // out without one.
        return (ip!, Protocol.IsValidHwid(topoHwid) ? topoHwid : null, fallbackIp);
    }

    /// <summary>
    /// Кнопки дополнительной панели: блокируются на время выполнения, но ожидание не
    /// локализуется внутри обработчика кнопки — исключения централизованы в RunTrackedAsync.
    /// </summary>
    private async Task RunButtonAsync(Button button, Func<Task> action, System.Windows.Forms.Timer? timer = null)
    {
        // The button text doubles as the task title. In finally the button is re-enabled only
        // while _ready is true, so it stays disabled once shutdown has begun.
        button.Enabled = false;
        try { await RunTrackedAsync(button.Text, action, timer); }
        finally { button.Enabled = _ready; }
    }

    private TaskState TaskFor(string title, System.Windows.Forms.Timer? timer = null)
    {
        // Each title gets one state object and one table row, created on first use; calls with the
        // same title share them.
        if (!_taskStates.TryGetValue(title, out var state))
        {
            var row = _tasksTable.NewRow();
            row["Задача"] = title;
            _tasksTable.Rows.Add(row);
            state = new TaskState(title, row);
            _taskStates[title] = state;
        }
        // A timer is attached only when given, so later calls without one keep the earlier timer.
        if (timer != null)
            state.Timer = timer;
        RefreshTaskRow(state);
        return state;
    }

    /// <summary>Запускает таймер и сразу обновляет «Следующий запуск».</summary>
    private void StartTaskTimer(System.Windows.Forms.Timer timer, string title)
    {
        // NextAt is now plus the interval, and the row is refreshed at once rather than on the
        // first run.
        timer.Start();
        var state = TaskFor(title, timer);
        state.NextAt = DateTime.Now.AddMilliseconds(timer.Interval);
        RefreshTaskRow(state);
    }

    private async Task RunTrackedAsync(string title, Func<Task> action, System.Windows.Forms.Timer? timer = null)
    {
        var state = TaskFor(title, timer);
        // Active is a counter, so overlapping runs with one title show as running until all of
        // them end.
        if (timer != null) state.NextAt = DateTime.Now.AddMilliseconds(timer.Interval);
        state.Active++;
        state.LastStart = DateTime.Now;
        RefreshTaskRow(state);
        UpdateActivity();
        // Task.Run with a Func<Task> returns a task that completes when the async action does.
        // Registering it in _operations makes it visible to HasActiveWork and to the shutdown
        // wait.
        var work = Task.Run(action);
        _operations.TryAdd(work, 0);
        try
        {
            await work;
            state.Result = "готово";
        }
        catch (Exception ex)
        {
            state.Result = "ОШИБКА";
            Log($"ОШИБКА ({title}): {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _operations.TryRemove(work, out _);
            state.Active--;
            RefreshTaskRow(state);
            UpdateActivity();
            // The summary refresh is started and not awaited, so the operation counts as finished
            // before it runs.
            _ = UpdateSummaryAsync();
        }
    }

    private void RefreshTaskRow(TaskState state)
    {
        var row = state.Row;
        row["Запуск"] = state.LastStart?.ToString("HH:mm:ss") ?? "—";
        // "Next" is shown only while the attached timer is enabled and a time is known, so stopped
        // timers show a dash. A positive Active count overrides the last result.
        row["Следующий"] = state.Timer is { Enabled: true } && state.NextAt is { } at
            ? at.ToString("HH:mm:ss") : "—";
        row["Итог"] = state.Active > 0 ? "выполняется" : state.Result;
    }

    private void UpdateActivity()
    {
        // Titles come from every state with Active above zero; the Operations and Home tabs each
        // get a label and a progress bar, and the bars are hidden when nothing is running.
        var active = _taskStates.Values.Where(state => state.Active > 0).Select(state => state.Title).ToArray();
        lblActivity.Text = active.Length == 0
            ? "Фоновые задачи: ожидание"
            : "Выполняется: " + string.Join(", ", active);
        prgActivity.Visible = active.Length != 0;

        lblHomeActivity.Text = active.Length == 0
            ? "Ничего не выполняется"
            : string.Join(Environment.NewLine, active.Select(FriendlyTaskName));
        prgHomeActivity.Visible = active.Length != 0;
    }

    private async Task UpdateSummaryAsync()
    {
        // The summary is skipped before startup finishes. TaskFor creates the verification row if
        // it is absent; null lists from the database count as zero.
        if (!_ready) return;
        var verified = TaskFor("Верификация хранения").LastStart?.ToString("HH:mm") ?? "—";
        var nodes = await _service.Db.GetTopoNodesAsync();
        var files = await _service.Db.GetHomeFilesAsync();
        OnUi(() => lblSummary.Text = $"Узлов: {nodes?.Count ?? 0} · Файлов: {files?.Count ?? 0} · Верификация: {verified}");
        await RefreshHomeAsync();
    }

    private void SetWorkEnabled(bool enabled)
    {
        foreach (var control in _workControls) control.Enabled = enabled;
        // Главная вкладка не входит в _workControls.
        btnHomeAddFiles.Enabled = enabled;
    }

    private async Task RefreshAllTablesAsync()
    {
        Log("▶ Обновление таблиц");
        // Tables are reloaded one after another, never in parallel.
        foreach (var table in Database.Tables)
            await RefreshTableAsync(table);
    }

    private async Task RefreshTableAsync(string table)
    {
        var data = await _service.Db.LoadTableAsync(table);
        // A null result leaves the grid's current data in place.
        if (data == null) return;
        OnUi(() =>
        {
            var grid = _grids[table];
            grid.DataSource = data;
            grid.ClearSelection();
        });
        // saved_data also drives the saved-files list, the quota label and the Home tab, but only
        // once startup has finished.
        if (table == "saved_data" && _ready)
        {
            await RefreshSavedFilesAsync();
            await UpdateQuotaLabelAsync();
            await RefreshHomeAsync();
        }
    }
}
