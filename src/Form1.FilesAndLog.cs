/*
 * Code for the main window's stored-file list, file deletion, the SMB share over the outgoing
 * folder, and the log. The stored-file list is rebuilt from the database and keeps checkmarks by
 * file name; the delete button sends the checked names, after confirmation, to the storage
 * service. The share is created through an elevated PowerShell script when its path is missing,
 * then mapped with net use; the letter is kept in _storageDrive for OpenStorage and
 * UnmountStorageShareAsync. Each log line goes both to a channel that WriteLogFileAsync drains
 * into a file and, through OnUi, into _logLines and the filtered text box.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GARDAFEN;

public partial class Form1 : Form {
    /// <summary>
    /// The database is queried off the UI thread, and the ListView is rebuilt on it; rows are
    /// numbered from 1 in result order.
    /// </summary>
    private async Task RefreshSavedFilesAsync() {
        var files = await _service.Db.GetHomeFilesAsync();
        if (files is null) return; // соединение с БД закрыто (закрытие окна)
        OnUi(() => {
            lvSaveFiles.BeginUpdate();
            try {
                // Отметки переживают перезагрузку: снимаем выбор с имён, которых больше нет
                var kept = new HashSet<string>(
                    lvSaveFiles.CheckedItems.Cast<ListViewItem>().Select(i => (string)i.Tag!),
                    StringComparer.OrdinalIgnoreCase);
                // The checked names are captured before Clear, because clearing first would lose
                // every checkmark.
                lvSaveFiles.Items.Clear();
                var n = 1;
                foreach (var f in files) {
                    // Tag keeps the raw name, even an empty one, for restoring checks and for
                    // deletion; the placeholder is only the shown text.
                    lvSaveFiles.Items.Add(new ListViewItem([
                        (n++).ToString(),
                        f.FileName.Length == 0 ? "(имя неизвестно)" : f.FileName,
                        f.Fragments.ToString(),
                        f.Nodes.ToString(),
                    ]) { Tag = f.FileName, Checked = kept.Contains(f.FileName) });
                }
            } finally {
                // EndUpdate sits in finally so a failing row add cannot leave the list with
                // drawing suspended.
                lvSaveFiles.EndUpdate();
            }
        });
    }

    /// <summary>
    /// Names come from the Tag of each checked row; with none checked, a hint is logged and no
    /// dialog opens.
    /// </summary>
    private async void btnDeleteFiles_Click(object sender, EventArgs e) {
        var names = lvSaveFiles.CheckedItems.Cast<ListViewItem>()
            .Select(i => (string)i.Tag!).ToList();
        if (names.Count == 0) {
            Log("Удаление: отметьте флажками файлы в перечне хранимых файлов");
            return;
        }
        await ConfirmDeleteAsync(names);
    }

    /// <summary>
    /// The default button is No, so pressing Enter cancels; only Yes passes the names on through
    /// RunButtonAsync.
    /// </summary>
    private async Task ConfirmDeleteAsync(List<string> names) {
        var answer = MessageBox.Show(this,
            $"Удалить из ДСХД файлов: {names.Count}?\n\n" +
            "Файлы-фрагменты будут удалены на всех узлах, а исходные файлы " +
            "из папки «Отправить» перемещены в корзину.",
            "ДСХД — удаление файлов",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;
        await RunButtonAsync(btnDeleteFiles, () => _service.DeleteFilesAsync(names));
    }

    /// <summary>
    /// Adding files only opens the storage location, where the user places files by hand.
    /// </summary>
    private void btnAddFiles_Click(object sender, EventArgs e) {
        OpenStorage();
    }

    // Экранирование для строки PowerShell в одинарных кавычках: одинарные кавычки удваиваются
    private static string QuotePs(string s) => s.Replace("'", "''");

    // Общий SMB-ресурс ДСХД для каталога outcoming_data: при отсутствии ресурс создаётся,
    // затем подключается через net use к первой свободной букве от Z: до D:
    private async Task MountStorageShareAsync() {
        // The existence check, setup and mapping run in Task.Run so the UI thread does not block,
        // above all on the elevated script that is waited on; any exception is logged and leaves
        // _storageDrive unchanged.
        try {
            Directory.CreateDirectory(_service.OutcomingDir);
            // Создание ресурса требует прав администратора (запрос UAC)
            var exists = await Task.Run(() => Directory.Exists(StorageSharePath));
            // If the share path is already reachable, setup is skipped and only the drive mapping
            // runs.
            if (!exists) {
                var setup = await Task.Run(RunStorageShareSetup);
                // A nonzero code (1 from the script's catch, -1 from a refused UAC prompt or a
                // failed start) stops before mapping.
                if (setup != 0) {
                    Log($"ОШИБКА (создание ресурса ДСХД): код {setup}");
                    return;
                }
                Log($"Ресурс {StorageSharePath} создан");
            }
            // A null result leaves OpenStorage using the local folder.
            _storageDrive = await Task.Run(MapStorageShare);
        } catch (Exception ex) {
            Log($"ОШИБКА (сетевой диск ДСХД): {ex.GetType().Name}: {ex.Message}");
        }
    }

    // SMB-ресурс с полным доступом владельцу; прочие разрешения ресурса отзываются
    // (ACL каталога не меняются)
    private static int RunStorageShareSetup() {
        try {
            // Each value is passed through QuotePs before going into single-quoted PowerShell
            // strings; for example a'b becomes a''b.
            var owner = QuotePs(Environment.UserDomainName + "\\" + Environment.UserName);
            var name = QuotePs(StorageShareName);
            var path = QuotePs(Path.GetFullPath(AppContext.BaseDirectory + "outcoming_data"));
            // With ErrorActionPreference set to Stop, any failing cmdlet jumps to catch and exits
            // with 1. A share of the same name is removed and recreated, then every access entry
            // except the owner's is revoked. Doubled braces in the interpolated parts emit literal
            // PowerShell braces.
            var script =
                "$ErrorActionPreference = 'Stop'\n" +
                "try {\n" +
                $"  if (Get-SmbShare -Name '{name}' -ErrorAction SilentlyContinue) " +
                $"{{ Remove-SmbShare -Name '{name}' -Force }}\n" +
                $"  New-SmbShare -Name '{name}' -Path '{path}' -FullAccess '{owner}' " +
                "-Description 'ДСХД' | Out-Null\n" +
                $"  Get-SmbShareAccess -Name '{name}' | Where-Object {{ $_.AccountName -ne '{owner}' }} |\n" +
                $"    ForEach-Object {{ Revoke-SmbShareAccess -Name '{name}' -AccountName $_.AccountName -Force | Out-Null }}\n" +
                "  exit 0\n" +
                "} catch { exit 1 }\n";
            // EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode; runas needs
            // shell execute, which allows no output redirection, so only the exit code reports the
            // result.
            var psi = new ProcessStartInfo("powershell.exe") {
                UseShellExecute = true, // нужно для запроса прав администратора
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " +
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            };
            using var p = Process.Start(psi);
            if (p is null) return -1;
            p.WaitForExit();
            return p.ExitCode;
        } catch (Win32Exception) {
            return -1; // отказ в подтверждении UAC
        }
    }

    /// <summary>
    /// Letters are scanned from Z: down to D:, and a letter counts as used when some
    /// GetLogicalDrives entry such as "Z:\" starts with it; with Z: and Y: taken, X: is tried. A
    /// failed net use on the first free letter returns null without trying further letters.
    /// </summary>
    private string? MapStorageShare() {
        var used = Directory.GetLogicalDrives();
        for (var l = 'Z'; l >= 'D'; l--) {
            var drive = l + ":";
            if (used.Any(d => d.StartsWith(drive, StringComparison.OrdinalIgnoreCase))) continue;
            if (!RunNetUse(drive, StorageSharePath, "/persistent:no")) return null;
            Log($"Сетевой диск ДСХД подключён: {drive} → {StorageSharePath}");
            return drive;
        }
        Log("ОШИБКА (сетевой диск ДСХД): свободная буква от D: до Z: не найдена");
        return null;
    }

    /// <summary>
    /// ArgumentList passes each argument separately. Standard output and error are read to the end
    /// before WaitForExit; if the process cannot start, the output is empty and the result is
    /// false.
    /// </summary>
    private bool RunNetUse(params string[] args) {
        var psi = new ProcessStartInfo("net") { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("use");
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var output = p is null ? "" : p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p?.WaitForExit();
        if (p is { ExitCode: 0 }) return true;
        Log($"ОШИБКА (net {string.Join(' ', psi.ArgumentList)}): {output.Trim()}");
        return false;
    }

    /// <summary>
    /// _storageDrive is cleared before disconnecting, so a second call returns at once and
    /// OpenStorage falls back to the folder; /y answers net's confirmation prompt.
    /// </summary>
    private async Task UnmountStorageShareAsync() {
        if (_storageDrive is null) return;
        var drive = _storageDrive;
        _storageDrive = null;
        await Task.Run(() => RunNetUse(drive, "/delete", "/y"));
    }

    /// <summary>
    /// Shell execute opens either the mapped drive root, such as "X:\", or the local folder.
    /// </summary>
    private void OpenStorage() {
        try {
            Directory.CreateDirectory(_service.OutcomingDir);
            // «Открыть хранилище» ведёт на сетевой диск ДСХД, если он подключён
            Process.Start(new ProcessStartInfo {
                FileName = _storageDrive is not null ? _storageDrive + "\\" : _service.OutcomingDir,
                UseShellExecute = true,
            });
        } catch (Exception ex) {
            Log($"ОШИБКА (открытие хранилища ДСХД): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The warning is logged only on the change from under to over quota; _outcomingOverQuota keeps
    /// the last state, so it repeats only after usage drops and rises again. Dividing by 1048576.0
    /// gives megabytes: 157286400 bytes prints as 150.
    /// </summary>
    private async Task CheckOutcomingQuotaAsync() {
        try {
            var quota = StorageService.RemoteQuotaBytes((long)nudStorageMb.Value);
            var used = await _service.OutcomingBytesAsync();
            var over = used > quota;
            if (over && !_outcomingOverQuota) {
                Log($"ПРЕДУПРЕЖДЕНИЕ: папка хранилища ДСХД занимает {used / 1048576.0:0.#} МБ, " +
                    $"лимит своих файлов — {quota / 1048576.0:0.#} МБ (hdd_space / 10). " +
                    "Освободите место в outcoming_data");
            }
            _outcomingOverQuota = over;
        } catch (Exception ex) {
            Log($"ОШИБКА (контроль лимита outcoming_data): {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void OnTableChanged(string table) {
        // TryAdd fails while a refresh for the same table is queued, so a burst of changes yields
        // one refresh; nothing is queued before _ready.
        if (!_ready || !_pendingRefresh.TryAdd(table, 0)) return;
        OnUi(async () => {
            // The key is removed before the refresh is awaited, so a change arriving during the
            // refresh queues another.
            _pendingRefresh.TryRemove(table, out _);
            await RefreshTableAsync(table);
        });
    }

    // Журнал: строка уходит в очередь файла журнала и в окно; категория записи
    // определяется по ключевым словам, фильтр окна перерисовывает журнал целиком.
    public void Log(string message) {
        // The newline is part of the line, so lines join by plain concatenation both in the file
        // and in the text box.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
        var kind = ClassifyLog(message);
        // The file write goes through the channel and the UI update through OnUi, so Log may be
        // called from any thread.
        _logQueue.Writer.TryWrite(line);
        OnUi(() => AddLogLine(kind, line));
    }

    /// <summary>
    /// The first match wins, so order decides: a message with both "ОШИБКА" and "файл" is an Error,
    /// and one with "файл" and "TCP" is Storage. All matching ignores case.
    /// </summary>
    private static LogKind ClassifyLog(string message) {
        if (ContainsAny(message, "ОШИБКА")) return LogKind.Error;
        if (ContainsAny(message, "ПРЕДУПРЕЖДЕНИЕ")) return LogKind.Warning;
        if (ContainsAny(message, "UPnP")) return LogKind.Network;
        if (message.StartsWith('▶')) return LogKind.Work;
        if (ContainsAny(message, "фрагмент", "файл", "cache", "восстанов",
                "доказательств", "размещ", "верификац", "хранени", "saved_data")) return LogKind.Storage;
        if (ContainsAny(message, "соединени", "TCP", "hello", "рукопожат", "←", "→",
                "Входящ", "ping", "обмен", "передано")) return LogKind.Network;
        if (ContainsAny(message, "узел", "репутац", "topo", "хост")) return LogKind.Nodes;
        return LogKind.Other;
    }

    private static bool ContainsAny(string text, params string[] words)
        => words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

    private void AddLogLine(LogKind kind, string line) {
        _logLines.Add((kind, line));
        if (kind is LogKind.Network) AddHomeEvent(line); // главная страница: события
        if (_logLines.Count > MaxLogLines) {
            // The list is cut back to 100 below the limit so trimming runs once per 100 lines. For
            // example, with MaxLogLines at 1000, 1001 lines become 900. The text box still holds
            // the removed lines, so it is redrawn.
            _logLines.RemoveRange(0, _logLines.Count - MaxLogLines + 100);
            RenderLog();
            return;
        }
        // Below the limit only the new line is appended, and only if the filter shows it, with no
        // full redraw.
        if (IsLogLineShown(kind))
            txtLog1.AppendText(line);
    }

    private bool IsLogLineShown(LogKind kind) {
        // The combo index is cast straight to LogKind, so the order of its items must match the
        // enum values; LogKind.All shows every kind.
        var filter = (LogKind)cboLogFilter.SelectedIndex;
        return filter == LogKind.All || kind == filter;
    }

    private void RenderLog() {
        txtLog1.Text = string.Concat(
            _logLines.Where(l => IsLogLineShown(l.Kind)).Select(l => l.Line));
        // The caret moves to the end and the box scrolls so the newest line is visible.
        txtLog1.SelectionStart = txtLog1.TextLength;
        txtLog1.ScrollToCaret();
    }

    private void cboLogFilter_SelectedIndexChanged(object? sender, EventArgs e)
        => RenderLog();

    private async Task WriteLogFileAsync() {
        var path = Path.Combine(AppContext.BaseDirectory, "gardafen.log");
        // A single reader drains the queue until the writer completes, opening the file again for
        // each line.
        await foreach (var line in _logQueue.Reader.ReadAllAsync()) {
            try {
                await File.AppendAllTextAsync(path, line, Encoding.UTF8);
            } catch (Exception ex) {
                // The error Log call puts a line in this same queue; the flag lets only the first
                // failure be reported, so failing writes cannot keep producing error lines.
                if (_logFileFailed) continue;
                _logFileFailed = true;
                Log($"ОШИБКА (запись файла журнала): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private void OnUi(Action action) {
        try {
            // Before the handle exists or after disposal the action is dropped, though Log has
            // already queued the line for the file.
            if (IsDisposed || !IsHandleCreated) return;
            // BeginInvoke does not wait for the action; on the UI thread the action runs inline.
            if (InvokeRequired) BeginInvoke(action); else action();
        } catch (InvalidOperationException) {
            // окно уже закрывается
        }
    }
}
