/*
 * Builds the main window's simplified home tab and its menu bar as a front over the controls on
 * the technical tab. Home buttons, the node text box and the space slider copy the Enabled state
 * of their counterparts and forward clicks to them; menu items do the same through _menuMirror,
 * which is re-read each time a drop-down opens. RefreshHomeAsync reads files, nodes and stored
 * bytes from the database and passes them to ApplyHome, which grades each file by its fragment
 * count against the RS profile's N and K. Explorer "delete" requests come from a background
 * listener, are batched by a timer and end in the same ConfirmDeleteAsync path as the home list.
 */
namespace GARDAFEN;

public partial class Form1
{
    // --- Главная ------------------------------------------------------------

    private void SetupHome()
    {
        // ApplyHome fills these columns in this order: file name, formatted size, file.Nodes,
        // file.Copies and the state caption.
        lvHomeFiles.Columns.Add("Файл", 160);
        lvHomeFiles.Columns.Add("В сети", 70);
        lvHomeFiles.Columns.Add("Узлы хранения", 90);
        lvHomeFiles.Columns.Add("Фрагментов всего", 110);
        lvHomeFiles.Columns.Add("Состояние", 110);

        // Быстрые кнопки главной дублируют действия существующих узлов
        Mirror(btnSearch, btnHomeFind);
        Mirror(btnDeleteFiles, btnHomeDelete);
        Mirror(btnKeyBackup, btnHomeKeyBackup);
        Mirror(btnVerif, btnHomeVerify);
        Mirror(btnAddHost, btnHomeAddNode);
        Mirror(btnPing, btnHomePing);
        // Only Enabled is tied here; the slider's value is kept in step with nudStorageMb by
        // SyncHomeSpace and CommitHomeSpace.
        Mirror(txtBoxNewIP, txtHomeNode);
        Mirror(nudStorageMb, trkHomeSpace);
        tabHome.AutoScroll = tabTech.AutoScroll = true;
        // Any change to the settings field, including one made by CommitHomeSpace, moves the
        // slider back into line.
        nudStorageMb.ValueChanged += (_, _) => SyncHomeSpace();
        // The status handler runs through OnUi before it touches the label.
        _server.StatusChanged += text => OnUi(() => ShowHomeServerStatus(text));
        // The initial sync makes the slider and caption match the field before any change event
        // has fired.
        SyncHomeSpace();
    }

    /// <summary>Элемент главной повторяет доступность элемента-источника.</summary>
    private static void Mirror(Control source, Control target)
    {
        // The current state is copied first, because EnabledChanged only reports later changes.
        target.Enabled = source.Enabled;
        // The handler is never removed, so the target follows the source for as long as both
        // exist.
        source.EnabledChanged += (_, _) => target.Enabled = source.Enabled;
    }

    private void ShowHomeServerStatus(string status)
    {
        // Online is decided by a substring match on the status text, and the full text goes into
        // the tooltip.
        var online = status.Contains("слушает");
        // The port in the caption is fixed text and is not read from the server.
        lblHomeServer.Text = online ? "● Ваш узел в сети (порт 45001)" : "● Ваш узел не в сети";
        lblHomeServer.ForeColor = online ? Color.ForestGreen : Color.Firebrick;
        toolTip1.SetToolTip(lblHomeServer, status);
    }

    private void ShowHomeInternet(bool online)
    {
        lblHomeInternet.Text = online ? "● Интернет: есть" : "● Интернет: нет";
        lblHomeInternet.ForeColor = online ? Color.ForestGreen : Color.Firebrick;
    }

    private void ShowUpdateBanner(UpdateService.Decision decision, UpdateService.Manifest manifest)
    {
        // Kept so that btnHomeUpdate_Click can install it later; a later banner replaces it.
        _pendingUpdate = manifest;
        // Only Decision.Required produces the "network blocked" wording; every other decision
        // shows the "new version available" text.
        lblHomeUpdate.Text = decision == UpdateService.Decision.Required
            ? $"Версия {UpdateService.CurrentVersion} больше не поддерживается: сеть заблокирована до обновления до {manifest.Version}."
            : $"Доступна новая версия ДСХД {manifest.Version} (у вас {UpdateService.CurrentVersion}).";
        pnlHomeUpdate.Visible = true;
    }

    private async void btnHomeUpdate_Click(object sender, EventArgs e)
    {
        // With no pending manifest, the click does nothing.
        if (_pendingUpdate is { } manifest)
            await InstallUpdateAsync(manifest);
    }

    /// <summary>Синхронизирует ползунок (шаг 128 МБ) с полем объёма в настройках.</summary>
    private void SyncHomeSpace()
    {
        // While this flag is set, the ValueChanged raised by assigning Value below does not write
        // back into nudStorageMb.
        _trkSilent = true;
        // Maximum is kept at least 1. For example, with a 128 MB step and a field maximum of
        // 10240, the slider gets 80 positions.
        trkHomeSpace.Maximum = (int)Math.Max(1, nudStorageMb.Maximum / StorageService.HddSpaceStepMb);
        // Decimal division followed by an int cast truncates. For example, 1000 MB / 128 = 7.81
        // becomes position 7, which is 896 MB.
        trkHomeSpace.Value = (int)Math.Clamp(nudStorageMb.Value / StorageService.HddSpaceStepMb, trkHomeSpace.Minimum, trkHomeSpace.Maximum);
        _trkSilent = false;
        // The caption uses the field's exact value, not the value rounded to the slider's step.
        lblHomeSpace.Text = SpaceCaption(nudStorageMb.Value);
    }

    private void trkHomeSpace_ValueChanged(object sender, EventArgs e)
    {
        // The caption tracks every position, including during a drag.
        lblHomeSpace.Text = SpaceCaption(trkHomeSpace.Value * StorageService.HddSpaceStepMb);
        // During a mouse drag (Capture is true) nothing is committed; keyboard and wheel changes
        // commit at once.
        if (!_trkSilent && !trkHomeSpace.Capture) CommitHomeSpace();
    }

    /// <summary>
    /// Fires when a drag ends and capture is released, which commits the final position.
    /// </summary>
    private void trkHomeSpace_MouseCaptureChanged(object sender, EventArgs e) => CommitHomeSpace();

    /// <summary>Переносит выбранный объём в NumericUpDown.</summary>
    private void CommitHomeSpace()
    {
        var mb = trkHomeSpace.Value * StorageService.HddSpaceStepMb;
        // Skipped while syncing from the field, when the field is disabled, or when the value is
        // unchanged. Assigning Value raises ValueChanged, and SyncHomeSpace then resnaps the
        // slider.
        if (!_trkSilent && nudStorageMb.Enabled && mb != nudStorageMb.Value)
            nudStorageMb.Value = mb;
    }

    private static string SpaceCaption(decimal mb) => "Я отдаю другим узлам: " + FormatMb(mb);
    /// <summary>
    /// Values of 1024 and above are shown in GB with at most one decimal. For example, 1536 gives
    /// "1.5 ГБ" (the separator follows the current culture), while 1000 stays "1000 МБ".
    /// </summary>
    private static string FormatMb(decimal mb) => mb >= 1024 ? $"{mb / 1024:0.#} ГБ" : $"{mb:0.#} МБ";

    private async Task RefreshHomeAsync()
    {
        // Nothing is read until _ready is set.
        if (!_ready) return;

        var files = await _service.Db.GetHomeFilesAsync();
        var nodes = await _service.Db.GetTopoNodesAsync();
        // A null stored-byte total counts as 0.
        var used = (await _service.Db.GetStoredBytesAsync()).GetValueOrDefault();
        // A null file list skips the whole update; a null node list only makes the count 0.
        if (files is null) return;

        // All control updates go through OnUi.
        OnUi(() => ApplyHome(files, nodes?.Count ?? 0, used));
    }

    /// <summary>Заполняет главную: состояние файлов (все N фрагментов — надёжно, не меньше K — не полностью, меньше K — под угрозой) и сводку.</summary>
    private void ApplyHome(List<Database.HomeFile> files, int nodeCount, long used)
    {
        // An unknown current profile id falls back to the default profile, which the
        // null-forgiving operator assumes exists.
        var profile = StorageService.FindRsProfile(_service.RsProfileId) ?? StorageService.FindRsProfile(StorageService.DefaultRsProfileId)!;
        var placing = TaskFor("Размещение фрагментов", null).Active > 0; // пока размещение идёт, «не полностью» означает лишь то, что процесс не закончен

        // Selection is remembered by the file name in Tag, compared case-insensitively, and
        // restored after the list is rebuilt.
        var previouslySelected = lvHomeFiles.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // -1 stays if there are no files, which selects the "no files yet" branch of the summary
        // switch.
        var worst = -1;

        lvHomeFiles.BeginUpdate();
        try
        {
            lvHomeFiles.Items.Clear();
            foreach (var file in files)
            {
                var (caption, level) = FileState(file.Fragments, profile, placing);
                // The highest level among all files decides the summary line.
                worst = Math.Max(worst, level);

                // An empty name only changes the displayed text; Tag keeps the empty string. Size
                // is bytes / 1048576, in MB.
                var item = new ListViewItem([
                    file.FileName.Length == 0 ? "(имя неизвестно)" : file.FileName,
                    FormatMb(file.Bytes / 1048576m), file.Nodes.ToString(), file.Copies.ToString(), caption])
                {
                    Tag = file.FileName,
                    ForeColor = LevelColors[level]
                };
                lvHomeFiles.Items.Add(item);
                // Because matching is by name, every row sharing a selected name is reselected.
                item.Selected = previouslySelected.Contains(file.FileName);
            }
        }
        finally { lvHomeFiles.EndUpdate(); }

        (lblHomeReliability.Text, lblHomeReliability.ForeColor) = worst switch
        {
            0 => ("Все файлы надёжно хранятся", LevelColors[0]),
            1 => ("Идёт размещение файлов", LevelColors[1]),
            2 => ("Часть файлов хранится не полностью", LevelColors[2]),
            3 => ("Есть файлы под угрозой: нужно внимание", LevelColors[3]),
            _ => ("Файлов в ДСХД пока нет", Color.Gray)
        };

        // LastStart is null if verification has not run yet.
        var lastCheck = TaskFor("Верификация хранения", null).LastStart?.ToString("HH:mm") ?? "ещё не было";
        lblHomeSummary.Text = $"Известно узлов: {nodeCount} · Файлов: {files.Count} · Последняя проверка: {lastCheck}";

        // The remote quota is derived from the local space setting in MB.
        var quotaBytes = StorageService.RemoteQuotaBytes((long)nudStorageMb.Value);
        lblHomeQuota.Text = $"Ваши файлы на других узлах: {FormatMb(used / 1048576m)} из {FormatMb(quotaBytes / 1048576m)} доступных";

        // Пока что-то не готово — подсказка-чек-лист; как только всё есть — места под неё больше нет.
        var keyBackedUp = !_service.KeyBackupNeeded;
        var hasNodes = nodeCount > 0;
        var hasFiles = files.Count > 0;
        SetStep(lblStepKey, keyBackedUp, "копия ключа шифрования");
        SetStep(lblStepNode, hasNodes, "связь с участниками");
        SetStep(lblStepFile, hasFiles, "первый файл");
        // The checklist panel stays visible until all three steps are done and _upnpMapped is
        // true, even though UPnP has no step label.
        pnlHomeFirst.Visible = !(keyBackedUp && hasNodes && hasFiles) || !_upnpMapped;

        lblHomeKey.Text = keyBackedUp
            ? "Копия сохранена. Храните её на другом носителе: файл зашифрован вашим паролем."
            : "Копия не сохранена. Сохраните её на другой носитель: без неё при потере базы данных нельзя удалить свои файлы из сети.";
        lblHomeKey.ForeColor = keyBackedUp ? Color.DimGray : Color.Firebrick;
    }

    private static (string caption, int level) FileState(long placed, StorageService.RsProfile profile, bool placing)
    {
        // For example, with N=6 and K=4: 6 placed gives Надёжно; 5 gives Не полностью; 3 gives Под
        // угрозой. While placement runs, anything below N shows Размещается, because that check
        // comes before the K check.
        if (placed >= profile.N) return ("Надёжно", 0);
        if (placing) return ("Размещается", 1);
        return placed >= profile.K ? ("Не полностью", 2) : ("Под угрозой", 3);
    }

    private static void SetStep(Label label, bool done, string text)
    {
        label.Text = (done ? "Готово: " : "Нужно: ") + text;
        label.ForeColor = done ? Color.ForestGreen : Color.Firebrick;
    }

    // --- Файлы и обслуживание ----------------------------------------------

    private async void btnHomeAddFiles_Click(object sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog { Title = "Файлы для сохранения в ДСХД", Multiselect = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The chosen paths are taken from the dialog before it is disposed.
        var paths = dlg.FileNames;
        var skipped = new List<string>();
        // skipped is filled on the background thread and only read here, after the copy task has
        // completed.
        await RunButtonAsync(btnHomeAddFiles, () => CopyToOutcomingAsync(paths, skipped));
        // Skipped names are reported only after all copying has finished, and an exception skips
        // this report.
        if (skipped.Count > 0)
            MessageBox.Show(this, "Эти файлы уже есть в папке «Отправить», поэтому не скопированы:\n\n• "
                + string.Join("\n• ", skipped) + "\n\nЕсли это новая версия файла, переименуйте её и добавьте снова.",
                "ДСХД — файлы не скопированы", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Копирует выбранные файлы в папку «Отправить» фоновым потоком: большой файл не замораживает окно.
    /// Файл сначала пишется во временный «.part» и лишь потом переименовывается. Уже существующий файл
    /// с таким именем не перезаписывается, а попадает в список пропущенных.
    /// </summary>
    private Task CopyToOutcomingAsync(IReadOnlyCollection<string> paths, List<string> skipped) => Task.Run(() =>
    {
        Directory.CreateDirectory(_service.OutcomingDir);
        foreach (var source in paths)
        {
            var name = Path.GetFileName(source);
            var target = Path.Combine(_service.OutcomingDir, name);
            // A name that already exists is never overwritten; it is only reported.
            if (File.Exists(target))
            {
                skipped.Add(name);
                continue;
            }
            var staging = target + ".part"; // временный файл до окончания копирования
            try
            {
                // overwrite allows a leftover .part file from an earlier failed copy to be
                // replaced.
                File.Copy(source, staging, overwrite: true);
                // File.Move without overwrite throws if the target appeared in the meantime, which
                // reaches the catch below.
                File.Move(staging, target);
            }
            catch
            {
                // The partial file is removed and the error is rethrown. Files copied before it
                // stay in place, and the remaining paths are not processed.
                if (File.Exists(staging)) File.Delete(staging);
                throw;
            }
        }
    });

    // InvokeOnClick, not PerformClick: PerformClick does nothing for a button on a tab page that is not shown.
    /// <summary>Повторяет кнопку поиска своих файлов.</summary>
    private void btnHomeFind_Click(object sender, EventArgs e) => InvokeOnClick(btnSearch, EventArgs.Empty);

    private async void btnHomeDelete_Click(object sender, EventArgs e)
    {
        // Tag holds the file name that ApplyHome stored.
        var chosen = lvHomeFiles.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag!).ToList();
        if (chosen.Count == 0)
        {
            MessageBox.Show(this, "Выберите в списке файлы, которые нужно удалить.", "ДСХД", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        await ConfirmDeleteAsync(chosen);
    }

    private void btnHomeKeyBackup_Click(object sender, EventArgs e) => InvokeOnClick(btnKeyBackup, EventArgs.Empty);
    private void btnHomeVerify_Click(object sender, EventArgs e) => InvokeOnClick(btnVerif, EventArgs.Empty);

    private void lnkHomeOpenFolder_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) => OpenStorage();

    /// <summary>Открывает порт на роутере вручную.</summary>
    private async void lnkHomeUpnp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) => await MapPortAsync(true);

    /// <summary>
    /// The inner log tab is selected first, so tabTech opens already showing it.
    /// </summary>
    private void lnkHomeLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        tabTechSub.SelectedTab = tabTechLog;
        tabMain.SelectedTab = tabTech;
    }

    // --- Узлы из главной ----------------------------------------------------

    private async void btnHomeAddNode_Click(object sender, EventArgs e)
    {
        var ip = txtHomeNode.Text.Trim();
        if (!Protocol.IsValidIPv4(ip))
        {
            MessageBox.Show(this, "Введите IP-адрес участника в формате 203.0.113.10.", "ДСХД", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // RunButtonAsync is given btnAddHost rather than the home button; through Mirror, any
        // Enabled change on btnAddHost shows on btnHomeAddNode too.
        await RunButtonAsync(btnAddHost, () => _service.AddHostAsync(ip));
    }

    private async void btnHomePing_Click(object sender, EventArgs e)
    {
        var ip = txtHomeNode.Text.Trim();
        if (!Protocol.IsValidIPv4(ip))
        {
            MessageBox.Show(this, "Введите IP-адрес участника, связь с которым нужно проверить.", "ДСХД", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // As with adding a node, the technical btnPing is passed, and btnHomePing follows its
        // Enabled state.
        await RunButtonAsync(btnPing, () => _service.PingAsync(ip));
    }

    private void AddHomeEvent(string line)
    {
        // The first real event clears whatever placeholder the list held while _noHomeEvents was
        // set.
        if (_noHomeEvents)
        {
            lstHomeEvents.Items.Clear();
            _noHomeEvents = false;
        }
        // Newest events go on top, with trailing whitespace (such as a line break) removed.
        lstHomeEvents.Items.Insert(0, line.TrimEnd());
        // The oldest entries at the bottom are dropped beyond MaxHomeEvents.
        while (lstHomeEvents.Items.Count > MaxHomeEvents)
            lstHomeEvents.Items.RemoveAt(lstHomeEvents.Items.Count - 1);
    }

    /// <summary>Название фоновой операции на языке пользователя.</summary>
    private static string FriendlyTaskName(string title) => title switch
    {
        "Размещение фрагментов" => "Сохраняю ваши файлы в сети",
        "Восстановление" => "Восстанавливаю файлы из сети",
        "Верификация хранения" => "Проверяю, что файлы хранятся",
        "Резервирование" => "Резервирую место на диске",
        "Обмен узлами" => "Обмениваюсь списком участников",
        "Функции контроля" => "Проверяю актуальность данных",
        "Анализ доступности" => "Считаю доступность участников",
        "Регулярная проверка" => "Проверяю доступность участников",
        "Найти мои файлы в ДСХД" => "Ищу ваши файлы в сети",
        "Удалить выбранные из ДСХД" => "Удаляю файлы из сети",
        "Добавить файлы…" => "Копирую файлы в папку «Отправить»",
        "Добавить хост" => "Подключаю участника",
        "Пинг узла" => "Проверяю связь с участником",
        "Проброс порта" => "Открываю порт на роутере",
        "Эталонное задание" => "Проверяю участника эталонным заданием",
        "Пересчитать репутацию" => "Пересчитываю рейтинг участников",
        "Обновить таблицы" => "Обновляю данные",
        _ => title
    };

    // --- Меню и окна --------------------------------------------------------

    private void SetupMenu()
    {
        // Items bound to a button use the overload that forwards the click and registers the
        // button in _menuMirror; items with a lambda have no Enabled mirroring.
        var file = Menu("&Файл",
            Item("&Добавить файлы…", btnHomeAddFiles, Keys.Control | Keys.O),
            Item("Открыть &папку хранилища", (_, _) => OpenStorage()),
            Item("&Найти и восстановить файлы", btnSearch, Keys.F3),
            Item("&Удалить выбранные файлы…", btnHomeDelete, Keys.Delete),
            new ToolStripSeparator(),
            Item("&Резервная копия ключа…", btnKeyBackup),
            new ToolStripSeparator(),
            Item("&Свернуть в трей", (_, _) => Hide()),
            Item("&Выход", (_, _) => RequestExit()));

        // "Add node" only switches to the home tab and focuses the address box; the address is
        // entered there.
        var net = Menu("&Сеть",
            Item("&Добавить узел…", (_, _) => { tabMain.SelectedTab = tabHome; txtHomeNode.Focus(); }),
            Item("&Проверить связь с узлом", btnPing),
            Item("&Эталонный тест узла", btnEtalon),
            new ToolStripSeparator(),
            Item("Открыть &порт на роутере (UPnP)", (_, _) => lnkHomeUpnp_LinkClicked(lnkHomeUpnp, null!)));

        var service = Menu("Се&рвис",
            Item("&Верификация хранения", btnVerif),
            Item("&Регулярная проверка", btnHourCheck),
            Item("Расчёт &индекса репутации", btnRepIndex),
            new ToolStripSeparator(),
            Item("&Обновить таблицы", btnRefresh, Keys.F5),
            new ToolStripSeparator(),
            Item("&Настройки…", (_, _) => ShowSettings()));

        var view = Menu("&Вид",
            Item("&Главная", (_, _) => tabMain.SelectedTab = tabHome, Keys.Control | Keys.D1),
            Item("&Подробности", (_, _) => tabMain.SelectedTab = tabTech, Keys.Control | Keys.D2),
            new ToolStripSeparator(),
            Item("&Журнал", (_, _) => lnkHomeLog_LinkClicked(lnkHomeLog, null!), Keys.Control | Keys.L));

        // The async lambda becomes an async void handler, so the menu does not wait for the update
        // check.
        var help = Menu("&Справка",
            Item("Проверить &обновления", async (_, _) => await CheckForUpdatesManualAsync()),
            new ToolStripSeparator(),
            Item("&О программе", (_, _) => ShowAbout()));

        menuStrip1.Items.AddRange([file, net, service, view, help]);
    }

    private ToolStripMenuItem Menu(string text, params ToolStripItem[] items)
    {
        var menu = new ToolStripMenuItem(text);
        menu.DropDownItems.AddRange(items);
        // доступность кнопок могла измениться с прошлого открытия
        menu.DropDownOpening += (_, _) =>
        {
            // Only direct children registered in _menuMirror are refreshed; the others keep their
            // Enabled state.
            foreach (ToolStripItem child in menu.DropDownItems)
                if (child is ToolStripMenuItem item && _menuMirror.TryGetValue(item, out var control))
                    item.Enabled = control.Enabled;
        };
        return menu;
    }

    private static ToolStripMenuItem Item(string text, EventHandler onClick, Keys keys = Keys.None) =>
        new(text, null, onClick) { ShortcutKeys = keys };

    /// <summary>Пункт меню повторяет кнопку: берёт её доступность и запускает её клик.</summary>
    private ToolStripMenuItem Item(string text, Button button, Keys keys = Keys.None)
    {
        // Enabled is checked again at click time, since a shortcut key can fire without the
        // drop-down being opened and refreshed.
        var item = Item(text, (_, _) => { if (button.Enabled) InvokeOnClick(button, EventArgs.Empty); }, keys);
        // With Delete, the item shows "Del" but does not react to the key itself.
        if (keys == Keys.Delete) // клавиша Del только показывается в меню
        {
            item.ShortcutKeys = Keys.None;
            item.ShortcutKeyDisplayString = "Del";
        }
        // Registers the pair so that DropDownOpening can copy the button's Enabled state.
        _menuMirror[item] = button;
        return item;
    }

    private async Task CheckForUpdatesManualAsync()
    {
        // _closing is checked both before and after the await, because the window may start
        // closing during the manifest check.
        if (_closing) return;
        var (decision, manifest) = await CheckManifestAsync();
        if (_closing) return;
        // A null manifest or Decision.None both lead to the "no updates" message.
        if (manifest is not null && decision != UpdateService.Decision.None)
            await PromptUpdateAsync(decision, manifest);
        else
            MessageBox.Show(this, "Обновлений не найдено (установлена версия 1.5.7).\n\n" +
                "Если сервер обновлений недоступен, подробности — в журнале.",
                "ДСХД — обновление", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowSettings()
    {
        if (_closing) return;
        if (!_ready)
        {
            MessageBox.Show(this, "Настройки доступны после входа пользователя.", "ДСХД — настройки",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // If a settings form is already owned by this window, it is brought forward instead of
        // opening a second one.
        var existing = OwnedForms.OfType<ProxySettingsForm>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        using var form = new ProxySettingsForm(_service);
        form.ShowDialog(this);
    }

    private void ShowAbout() => MessageBox.Show(this,
        "ДСХД v1.5.7\n\n" +
        "Децентрализованная система хранения данных: узел хранит зашифрованные (AES-256) фрагменты файлов других участников и размещает свои фрагменты у них.\n\n" +
        $"Пользователь: {_service.Login}\nПорт ABC_protocol: TCP 45001",
        "О программе", MessageBoxButtons.OK, MessageBoxIcon.Information);

    // --- Удаление из контекстного меню Проводника -------------------------------

    private void StartShellIntegration()
    {
        // A failed registration is only logged; the timer and the listener are still set up.
        try { ShellIntegration.Register(); }
        catch (Exception ex)
        {
            Log("ОШИБКА (регистрация пункта «Удалить из ДСХД» в Проводнике): " + ex.GetType().Name + ": " + ex.Message);
        }
        _shellDeleteTimer.Tick += ShellDeleteTimer_Tick;
        // The listener runs on a pool thread and stops when _updateCts is cancelled. Each batch of
        // paths is handed to the UI thread through OnUi.
        _ = Task.Run(() => ShellIntegration.ListenAsync(paths => OnUi(() => QueueShellDelete(paths)), Log, _updateCts.Token));
    }

    /// <summary>Несколько запросов Проводника подряд собираются в одно удаление.</summary>
    private void QueueShellDelete(List<string> paths)
    {
        if (_closing) return;
        // Requests accumulate until the timer fires.
        _shellDeletePaths.AddRange(paths);
        // Restarting the timer on every request lets a quick series of requests become one batch
        // after the last request.
        _shellDeleteTimer.Stop();
        // While a batch is being handled, the timer is not started; the finally block in
        // ShellDeleteTimer_Tick restarts it for paths that arrived meanwhile.
        if (!_shellDeleteBusy) _shellDeleteTimer.Start();
    }

    private async void ShellDeleteTimer_Tick(object sender, EventArgs e)
    {
        _shellDeleteTimer.Stop();
        if (_shellDeleteBusy || _closing) return;
        _shellDeleteBusy = true;
        try
        {
            // Duplicates are removed case-insensitively, and the shared list is emptied before any
            // await, so requests arriving during confirmation form the next batch.
            var requested = _shellDeletePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _shellDeletePaths.Clear();
            ShowFromTray();
            // Without a logged-in user the batch is already cleared, so these paths are dropped.
            if (!_ready)
            {
                MessageBox.Show(this, "Удаление из ДСХД доступно после входа пользователя.", "ДСХД — удаление файлов",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var (inside, outside) = ResolveStoragePaths(requested);
            Log($"Контекстное меню Проводника: «Удалить из ДСХД» — файлов {inside.Count}"
                + (outside.Count > 0 ? $", вне хранилища: {outside.Count}" : ""));
            // At most the first 10 paths outside the storage are listed, with an ellipsis after
            // them.
            if (outside.Count > 0)
                MessageBox.Show(this, "Файлы находятся не на диске хранилища ДСХД и не удаляются:\n\n"
                    + string.Join("\n", outside.Take(10)) + (outside.Count > 10 ? "\n…" : ""),
                    "ДСХД — удаление файлов", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (inside.Count > 0)
                await ConfirmDeleteAsync(inside);
        }
        catch (Exception ex)
        {
            // Errors are logged and not shown, and the finally block still resets the busy flag.
            Log("ОШИБКА (удаление из контекстного меню Проводника): " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            _shellDeleteBusy = false;
            // Paths queued while this batch was busy start the timer again.
            if (_shellDeletePaths.Count > 0 && !_closing) _shellDeleteTimer.Start();
        }
    }
}
