/*
 * Main window that builds the storage service, TCP server, updater and UPnP helper, connects their
 * events to the interface, and runs startup in Form1_Shown. Startup is strictly ordered: component
 * check, database open, version check, server start, login or registration, storage size and
 * redundancy profile, then enabling work, offering key backup and port mapping, starting the proxy
 * and timers, and one immediate run of each main task. Until `_ready` is set at the end of that
 * sequence, every timer handler returns at once. Log lines go through an unbounded channel to one
 * background writer task.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Win32;

namespace GARDAFEN;

/// <summary>
/// Главное окно ДСХД.
/// </summary>
public partial class Form1 : Form
{
    const int MaxLogLines = 1000;
    readonly StorageService _service;
    readonly TcpServer _server;
    readonly UpdateService _updater;
    readonly UpnpService _upnp;
    readonly Dictionary<string, DataGridView> _grids;
    readonly Control[] _workControls;
    /// <summary>
    /// `_ready` becomes true only after the whole startup sequence succeeds; `_closing` and
    /// `_updateRestart` are checked right after the update prompt so startup stops if that prompt
    /// closed or restarted the program.
    /// </summary>
    bool _ready, _closing, _canClose, _updateRestart;
    bool _exitRequested;
    NotifyIcon? _tray;
    /// <summary>
    /// SingleReader is declared because only the `_logWriter` task reads this channel; being
    /// unbounded, lines written before that task starts are kept, not dropped.
    /// </summary>
    readonly Channel<string> _logQueue = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });
    readonly List<(LogKind Kind, string Line)> _logLines = [];
    readonly Task _logWriter;
    bool _logFileFailed;
    bool _nudSilent;
    readonly Stopwatch _splashClock = new();
    SplashForm? _splash;
    string? _lastMissingKey;
    bool _missingPromptOpen;
    bool _resetRegistration;
    readonly System.Windows.Forms.Timer _updateTimer;
    bool _updateBusy;
    (UpdateService.Decision decision, UpdateService.Manifest manifest)? _deferredUpdate;
    /// <summary>
    /// Fires every 60 seconds; its Tick is wired to RetryDeferredUpdateAsync in the constructor.
    /// </summary>
    readonly System.Windows.Forms.Timer _deferredUpdateTimer = new() { Interval = 60_000 };
    const string StorageShareName = "GARDAFEN";
    string? _storageDrive;
    bool _noHomeEvents = true;
    bool _outcomingOverQuota;
    readonly Dictionary<ToolStripMenuItem, Control> _menuMirror = [];
    const int MaxHomeEvents = 200;
    bool _trkSilent;
    UpdateService.Manifest? _pendingUpdate;
    bool _upnpMapped;
    bool _shellDeleteBusy;
    readonly CancellationTokenSource _updateCts = new();
    readonly ConcurrentDictionary<string, byte> _pendingRefresh = new();
    readonly Dictionary<string, TaskState> _taskStates = [];
    readonly DataTable _tasksTable = new();
    readonly ConcurrentDictionary<Task, byte> _operations = new();
    readonly List<string> _shellDeletePaths = [];
    readonly System.Windows.Forms.Timer _shellDeleteTimer = new() { Interval = 500 };

    public Form1()
    {
        InitializeComponent();
        Icon = Program.AppIcon;
        // When the form is opened in the Visual Studio designer, construction stops here, so no
        // services are created and no events are wired.
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            return;
        Text = "ДСХД v1.5.7";
        _service = new StorageService(Log);
        _server = new TcpServer(_service, Log);
        _updater = new UpdateService(Log, _service.Db);
        _upnp = new UpnpService(Log);
        _server.StatusChanged += text => OnUi(() => lblServerStatus.Text = text);
        // Incoming proxied sessions are handed to the TCP server's own handler, so proxied peers
        // are served by the same code as direct connections.
        _service.Proxy.IncomingSession = _server.ServeProxiedAsync;
        _service.Db.TableChanged += OnTableChanged;
        _service.FragmentsMissing += OnFragmentsMissing;
        _service.HwidRejected += peer => OnUi(() => OfferRegistrationReset(peer));
        _service.RestoreErrors += text => OnUi(() => MessageBox.Show(this,
            "Не удалось восстановить исходные файлы из ДСХД:\n\n" + text + "\n\nПодробности — в журнале.",
            "ДСХД — ошибка восстановления", MessageBoxButtons.OK, MessageBoxIcon.Error));

        cboRSCode.DropDownStyle = ComboBoxStyle.DropDownList;
        cboRSCode.DropDownWidth = 420;
        // Items are added and the default profile selected before the handler is subscribed, so
        // this initial selection does not run cboRSCode_SelectedIndexChanged or write to the
        // database.
        cboRSCode.Items.AddRange(StorageService.RsProfiles.Cast<object>().ToArray());
        cboRSCode.SelectedItem = StorageService.FindRsProfile(StorageService.DefaultRsProfileId);
        cboRSCode.SelectedIndexChanged += cboRSCode_SelectedIndexChanged;

        _grids = new()
        {
            ["topo"] = dgvTopo,
            ["saved_data"] = dgvSaved_data,
            ["uptime"] = dgvUptime,
            ["settings"] = dgvSettings,
            ["actual_files"] = dgvActual_files
        };
        // All five table grids are view-only, single full-row selection, with columns sized to the
        // cells currently on screen.
        foreach (DataGridView grid in _grids.Values)
        {
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        }
        txtLog1.ReadOnly = true;
        // With no filter selected (index -1) the log window would show no line at all.
        cboLogFilter.SelectedIndex = 0;
        // Starts the single reader of `_logQueue`; calls to Log made before this line stay queued
        // in the channel.
        _logWriter = Task.Run(() => WriteLogFileAsync());

        // Backing table for the task grid; the columns are task, last start, next run and result.
        _tasksTable.Columns.Add("Задача");
        _tasksTable.Columns.Add("Запуск");
        _tasksTable.Columns.Add("Следующий");
        _tasksTable.Columns.Add("Итог");
        dgvTasks.DataSource = _tasksTable;
        dgvTasks.Columns["Задача"]!.FillWeight = 150f;

        lvSaveFiles.Columns.Add("№", 35);
        lvSaveFiles.Columns.Add("Файл", 180);
        lvSaveFiles.Columns.Add("Фрагментов", 80);
        lvSaveFiles.Columns.Add("Узлов", 60);

        // Each display name here is the same string later passed to StartTaskTimer and
        // RunTrackedAsync for that timer.
        TaskFor("Размещение фрагментов", timerPlacement);
        TaskFor("Обмен узлами", timerHostExchange);
        TaskFor("Резервирование", timerReserve);
        TaskFor("Функции контроля", timerControl);
        TaskFor("Анализ доступности", timerUptimeAnalysis);
        TaskFor("Регулярная проверка", timerHourCheck);
        TaskFor("Восстановление", timerRestore);
        TaskFor("Верификация хранения", timerVerification);

        // Controls that must stay disabled until startup finishes; SetWorkEnabled(false) at the
        // end of the constructor disables them, and Form1_Shown enables them once `_ready` is set.
        _workControls =
        [
            txtBoxNewIP, btnAddHost, btnRefresh, btnPing, btnEtalon, btnRepIndex,
            btnHourCheck, btnVerif, btnSearch, btnDeleteFiles, btnKeyBackup, nudStorageMb, cboRSCode
        ];
        SetupHome();
        SetupMenu();
        SetupTray();
        _updateTimer = new() { Interval = (int)UpdateCheckPeriod.TotalMilliseconds };
        // The returned task is not awaited; the timer just starts a check on every period.
        _updateTimer.Tick += (_, _) => CheckForUpdatesAsync();
        _updateTimer.Start();
        _deferredUpdateTimer.Tick += (_, _) => RetryDeferredUpdateAsync();
        SetWorkEnabled(false);
    }

    /// <summary>
    /// Disables the main form while the splash is up and restarts the clock used to keep the splash
    /// visible for a minimum time.
    /// </summary>
    private void ShowSplash()
    {
        _splash = new SplashForm();
        Enabled = false;
        _splash.Show();
        _splashClock.Restart();
    }

    private void SetSplashStage(string stage) => _splash?.SetStage(stage);

    private async Task HideSplashAsync()
    {
        SplashForm? splash = _splash;
        if (splash == null)
            return;
        _splash = null;
        // Keeps the splash on screen for at least two seconds: with 0.5 s elapsed it waits 1.5 s,
        // with 3 s elapsed it does not wait. `_splash` is cleared first, so a second call returns
        // immediately.
        TimeSpan left = TimeSpan.FromSeconds(2) - _splashClock.Elapsed;
        if (left > TimeSpan.Zero)
            await Task.Delay(left);
        // The main form is re-enabled before the splash closes so the message boxes that often
        // follow have an enabled owner.
        Enabled = true;
        splash.Close();
    }

    private async void Form1_Shown(object? sender, EventArgs e)
    {
        Log("▶ Запуск ДСХД v1.5.7");
        // Called without await, so mounting the share runs alongside the rest of startup.
        MountStorageShareAsync();
        StartShellIntegration();
        ShowSplash();
        SetSplashStage("Проверка компонентов…");
        // The component check runs on a thread-pool thread so the splash stays responsive.
        StorageService.ComponentCheck check = await Task.Run(() => _service.CheckComponentsAsync());
        lblInternet.Text = check.Internet ? "Интернет: есть" : "Интернет: нет";
        ShowHomeInternet(check.Internet);
        // Missing components are fatal and close the program; warnings let the user choose to
        // continue. The splash is hidden before either message box and shown again (restarting its
        // two-second minimum) if the user continues.
        if (check.Errors.Count > 0)
        {
            await HideSplashAsync();
            MessageBox.Show(this,
                "Отсутствуют компоненты, необходимые для работы ДСХД:\n\n• " + string.Join("\n• ", check.Errors) +
                "\n\nПрограмма будет закрыта. Подробности — в журнале.",
                "ДСХД — проверка компонентов", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        if (check.Warnings.Count > 0)
        {
            await HideSplashAsync();
            if (MessageBox.Show(this,
                    "При проверке компонентов обнаружены проблемы:\n\n• " + string.Join("\n• ", check.Warnings) +
                    "\n\nПродолжить работу с ограничениями?",
                    "ДСХД — проверка компонентов", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                Log("Работа прекращена пользователем после проверки компонентов");
                Close();
                return;
            }
            Log("Пользователь продолжил работу с ограничениями");
            ShowSplash();
        }

        SetSplashStage("Открытие базы данных…");
        if (!await _service.Db.InitializeAsync())
        {
            await HideSplashAsync();
            MessageBox.Show(this, "Не удалось открыть или создать базу данных topo.db.\nПодробности — в журнале.",
                "ДСХД", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        SetSplashStage("Проверка версии…");
        (UpdateService.Decision decision, UpdateService.Manifest? manifest) = await CheckManifestAsync();
        await HideSplashAsync();
        if (manifest != null)
            await PromptUpdateAsync(decision, manifest);
        if (_updateRestart || _closing)
            return;

        // The server is started before login, so incoming connections are accepted while the login
        // dialog is open.
        _server.Start();
        await _service.UpdateFragmentSizesAsync();
        (bool ok, Database.Settings? settings) = await _service.Db.GetSettingsAsync();
        if (!ok)
        {
            MessageBox.Show(this, "Не удалось прочитать таблицу settings.\nПодробности — в журнале.",
                "ДСХД", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        // Automatic login is tried only when settings exist; with no settings the LoginForm opens
        // in first-registration mode (its second argument is true).
        bool needLogin = settings == null || !await _service.TryAutoLoginAsync();
        if (needLogin)
        {
            using LoginForm login = new(_service, settings == null, StorageService.DefaultHddSpaceMb);
            if (login.ShowDialog(this) != DialogResult.OK)
            {
                // If an update restart was triggered while the dialog was open, this returns
                // without logging a cancel or calling Close.
                if (_updateRestart)
                    return;
                Log(settings == null
                    ? "Локальная регистрация отменена пользователем — завершение работы"
                    : "Вход отменён пользователем — завершение работы");
                Close();
                return;
            }
        }
        await InitStorageSizeAsync(settings);
        // A missing stored profile becomes -1. When a profile is found, RsProfileId is set before
        // the combo box selection, so the SelectedIndexChanged handler sees an equal id and
        // returns without writing the same value back.
        StorageService.RsProfile? profile = StorageService.FindRsProfile(await _service.Db.GetRsProfileAsync() ?? -1);
        if (profile != null)
        {
            _service.RsProfileId = profile.Id;
            cboRSCode.SelectedItem = profile;
        }

        // From here timer ticks do real work; before this every tick handler returned immediately.
        _ready = true;
        SetWorkEnabled(true);
        await RefreshAllTablesAsync();
        await CheckOutcomingQuotaAsync();
        await OfferKeyBackupAsync();
        await OfferUpnpAsync();
        await _service.Proxy.StartAsync();

        // Verification is not started here with a fixed interval; ScheduleVerification gives it a
        // random one.
        StartTaskTimer(timerUptimeAnalysis, "Анализ доступности");
        StartTaskTimer(timerHourCheck, "Регулярная проверка");
        StartTaskTimer(timerReserve, "Резервирование");
        StartTaskTimer(timerPlacement, "Размещение фрагментов");
        StartTaskTimer(timerControl, "Функции контроля");
        StartTaskTimer(timerHostExchange, "Обмен узлами");
        ScheduleVerification();

        // Each main task runs once right away, in this order, instead of waiting a full interval
        // for its first tick.
        await RunTrackedAsync("Анализ доступности", _service.AnalyzeUptimeAsync, timerUptimeAnalysis);
        await RunControlAsync();
        await RunReserveAsync();
        await RunTrackedAsync("Размещение фрагментов", _service.PlacementAsync, timerPlacement);
        await RunRestoreAsync();
    }

    private async void timerRestore_Tick(object? sender, EventArgs e)
    {
        if (_ready)
            await RunRestoreAsync();
    }

    /// <summary>
    /// The restore timer is stopped during a run so ticks cannot overlap, and restarted in finally
    /// only if the form is still ready and not closing; the next interval therefore counts from the
    /// end of the previous run.
    /// </summary>
    private async Task RunRestoreAsync()
    {
        timerRestore.Stop();
        try
        {
            await RunTrackedAsync("Восстановление", _service.RestoreAsync, timerRestore);
        }
        finally
        {
            if (_ready && !_closing)
                StartTaskTimer(timerRestore, "Восстановление");
        }
    }

    private void ScheduleVerification()
    {
        // Random.Next's upper bound is exclusive, so the delay is 40 to 60 minutes; for example 47
        // minutes gives an interval of 2,820,000 ms.
        int minutes = Random.Shared.Next(40, 61);
        timerVerification.Stop();
        timerVerification.Interval = minutes * 60_000;
        StartTaskTimer(timerVerification, "Верификация хранения");
        Log($"Следующее доказательство хранения — через {minutes} мин");
    }

    private async void timerControl_Tick(object? sender, EventArgs e)
    {
        if (_ready)
            await RunControlAsync();
    }

    private async Task RunControlAsync()
    {
        // Pending delete requests are retried after each control run and reported under the same
        // timer.
        await RunTrackedAsync("Функции контроля", _service.ControlAsync, timerControl);
        await RunTrackedAsync("Повтор запросов на удаление", _service.RetryDeleteQueriesAsync, timerControl);
    }

    private async void timerHostExchange_Tick(object? sender, EventArgs e)
    {
        if (!_ready)
            return;
        await RunTrackedAsync("Обмен узлами", _service.HostExchangeAsync, timerHostExchange);
    }

    private async void timerPlacement_Tick(object? sender, EventArgs e)
    {
        if (!_ready)
            return;
        // The quota check is started without await, so placement does not wait for it.
        CheckOutcomingQuotaAsync();
        await RunTrackedAsync("Размещение фрагментов", _service.PlacementAsync, timerPlacement);
    }

    private async void timerVerification_Tick(object? sender, EventArgs e)
    {
        if (!_ready)
            return;
        // The next verification is scheduled before the busy check, so a skipped tick still leaves
        // the timer running.
        ScheduleVerification();
        // A disabled verification button is taken to mean a verification is already running,
        // whether started by the timer or by a click.
        if (!btnVerif.Enabled)
        {
            Log("Доказательство хранения уже выполняется — запуск по таймеру пропущен");
            return;
        }
        await RunButtonAsync(btnVerif, _service.VerificationAsync, timerVerification);
    }

    private async void btnVerif_Click(object? sender, EventArgs e)
    {
        await RunButtonAsync(btnVerif, _service.VerificationAsync, null);
    }

    private async void btnSearch_Click(object? sender, EventArgs e)
    {
        await RunButtonAsync(btnSearch, _service.SearchAsync, null);
    }

    private async void btnKeyBackup_Click(object? sender, EventArgs e)
    {
        await SaveKeyBackupAsync();
    }

    /// <summary>
    /// Returns true only when the key backup was written without error; a cancelled dialog or an
    /// error message from ExportKeyBackupAsync gives false.
    /// </summary>
    private async Task<bool> SaveKeyBackupAsync()
    {
        using SaveFileDialog dlg = new()
        {
            Title = "Резервная копия ключа электронной подписи",
            Filter = "Ключ ДСХД (*.key)|*.key",
            FileName = _service.KeyBackupFileName
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return false;
        btnKeyBackup.Enabled = false;
        string? error = await _service.ExportKeyBackupAsync(dlg.FileName);
        // The button is re-enabled only if startup has finished, so a backup made during startup
        // leaves it disabled as the other work controls are.
        btnKeyBackup.Enabled = _ready;
        await RefreshHomeAsync();
        if (error != null)
        {
            MessageBox.Show(this, error, "ДСХД", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        MessageBox.Show(this,
            "Резервная копия ключа сохранена.\n\nСкопируйте файл на другой носитель: вместе с БД он может пропасть при сбое диска. Файл зашифрован вашим паролем.",
            "ДСХД", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    private async Task OfferKeyBackupAsync()
    {
        // The offer is made only when the service reports that no key backup has been saved yet.
        if (!_service.KeyBackupNeeded)
            return;
        if (MessageBox.Show(this,
                "Резервная копия ключа электронной подписи не сохранена.\n\nЕсли БД (topo.db) будет потеряна, без этой копии вы сможете восстановить свои файлы по логину и паролю, но не сможете удалить их из ДСХД.\n\nСохранить резервную копию сейчас?",
                "ДСХД — резервная копия ключа", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            await SaveKeyBackupAsync();
    }

    private async Task OfferUpnpAsync()
    {
        bool? enabled = await _service.Db.GetUpnpEnabledAsync();
        // A null stored value means the user has never been asked; the question is shown once and
        // the answer stored, so later starts go straight to mapping or skip it.
        bool asked = !enabled.HasValue;
        if (asked)
        {
            DialogResult answer = MessageBox.Show(this,
                "Чтобы другие участники могли хранить у вас фрагменты, нужен входящий TCP-порт 45001.\n\n" +
                "ДСХД может открыть его на роутере автоматически (UPnP) и разрешить в Брандмауэре Windows (появится запрос прав администратора). Если роутер не поддерживает UPnP или он выключен, откройте порт вручную.\n\nОткрыть порт автоматически?",
                "ДСХД — проброс порта", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            enabled = answer == DialogResult.Yes;
            await _service.Db.SetUpnpEnabledAsync(enabled.Value);
            if (enabled == false)
            {
                Log("UPnP: автоматическое открытие порта отключено пользователем — порт нужно открыть вручную");
                MessageBox.Show(this,
                    "Хорошо, автоматически порт открывать не будем.\n\nТогда ДСХД будет работать через прокси: трафик пойдёт через один из известных публичных прокси. Это медленнее и менее эффективно.\n\n" +
                    "Если откроете TCP-порт 45001 на роутере вручную, ДСХД это распознает и прокси не понадобится. " +
                    "Белый IP-адрес тоже избавляет от прокси — ДСХД проверит это сам.",
                    "ДСХД — проброс порта", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        if (enabled == true)
            await MapPortAsync(asked);
    }

    /// <summary>
    /// Adds the Windows Firewall inbound rule for port 45001 and then asks the router for a UPnP
    /// mapping, both as one tracked operation; the UPnP link is disabled until it ends.
    /// </summary>
    private async Task MapPortAsync(bool notifyFailure)
    {
        UpnpService.Result? result = null;
        Log("▶ Проброс порта по UPnP");
        lnkHomeUpnp.Enabled = false;
        try
        {
            await RunTrackedAsync("Проброс порта", async () =>
            {
                await WindowsFirewall.EnsureInboundRuleAsync(45001, Log);
                result = await _upnp.MapPortAsync();
            }, null);
        }
        finally
        {
            lnkHomeUpnp.Enabled = true;
        }
        // If `result` was never assigned, the port counts as not mapped. The proxy is given the
        // mapping state and the router's external IP.
        _upnpMapped = result?.Ok ?? false;
        _service.Proxy.UpnpMapped = _upnpMapped;
        _service.Proxy.UpnpExternalIp = result?.ExternalIp;
        await RefreshHomeAsync();
        if (!_upnpMapped && notifyFailure)
            MessageBox.Show(this,
                "Не удалось открыть порт автоматически.\n\n" + result?.Message +
                "\n\nОткройте TCP-порт 45001 в настройках роутера вручную. А пока будем использовать один из известных публичных прокси (это медленно и не очень эффективно). Подробности — в журнале.",
                "ДСХД — проброс порта", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void OnFragmentsMissing(IReadOnlyCollection<string> missing)
    {
        // The missing names are sorted case-insensitively and joined, so the same set in any order
        // gives one key; for example {"b", "A"} becomes "A|b".
        string key = string.Join("|", missing.OrderBy(m => m, StringComparer.OrdinalIgnoreCase));
        OnUi(async () =>
        {
            // Prompts only after startup, never while another missing-fragments prompt is open,
            // and only once for each distinct set of missing files.
            if (!_ready || _missingPromptOpen || key == _lastMissingKey)
                return;
            _lastMissingKey = key;
            _missingPromptOpen = true;
            DialogResult answer = MessageBox.Show(this,
                $"В папке cache отсутствуют файлы-фрагменты ({missing.Count}), записи о которых есть в saved_data.\n" +
                "Они могли быть удалены локально.\n\nЗапустить поиск файлов-фрагментов в ДСХД?",
                "ДСХД — файлы-фрагменты отсутствуют", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            _missingPromptOpen = false;
            // The search starts only if its button is enabled, so no second search is launched
            // while one is running.
            if (answer == DialogResult.Yes && btnSearch.Enabled)
                await RunButtonAsync(btnSearch, _service.SearchAsync, null);
        });
    }
}
