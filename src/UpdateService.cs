using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GARDAFEN;

/// <summary>Проверка версии на сервере обновлений, загрузка и установка обновления ДСХД.</summary>
public sealed class UpdateService
{
    static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(10);
    static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    readonly Action<string> _log;

    /// <summary>Установленная версия ДСХД.</summary>
    public static Version CurrentVersion { get; } = new(1, 5, 7);

    /// <summary>Итог проверки версии.</summary>
    public enum Decision { None, Optional, Required, UnsupportedNoUpdate }

    /// <summary>Манифест сервера обновлений (JSON).</summary>
    public sealed class Manifest
    {
        /// <summary>Последняя выпущенная версия.</summary>
        [JsonPropertyName("version")] public Version Version { get; set; }
        /// <summary>Минимальная версия, которой разрешена работа в сети.</summary>
        [JsonPropertyName("min_supported_version")] public Version MinSupportedVersion { get; set; }
        /// <summary>Адрес zip-пакета с файлами программы (может быть относительным к адресу манифеста).</summary>
        [JsonPropertyName("url")] public string Url { get; set; }
    }

    // URL of the update server's manifest; unset turns the check off. A run points it at a local stand-in.
    const string ManifestSetting = "GARDAFEN_UPDATE_URL";

    /// <summary>Создаёт службу обновлений; база данных ей не нужна.</summary>
    public UpdateService(Action<string> log, Database db) => _log = log;

    /// <summary>
    /// Читает манифест (не дольше 10 с) и сравнивает версии. Не бросает исключений: при любой ошибке
    /// пишет журнал и возвращает <see cref="Decision.None"/>.
    /// </summary>
    public async Task<(Decision, Manifest?)> CheckAsync()
    {
        string? url = Environment.GetEnvironmentVariable(ManifestSetting);
        if (string.IsNullOrWhiteSpace(url))
        {
            _log("Обновление ПО: адрес сервера обновлений не задан (переменная окружения GARDAFEN_UPDATE_URL)");
            return (Decision.None, null);
        }
        try
        {
            using var http = new HttpClient { Timeout = CheckTimeout };
            var m = JsonSerializer.Deserialize<Manifest>(await http.GetStringAsync(url));
            // A manifest without a valid minimum would block the network by mistake, so it is
            // refused as a whole.
            if (m?.Version == null || m.MinSupportedVersion == null || string.IsNullOrEmpty(m.Url))
                throw new InvalidDataException("в манифесте нет version, min_supported_version или url");
            m.Url = new Uri(new Uri(url), m.Url).AbsoluteUri;
            bool newer = m.Version > CurrentVersion;
            var decision = CurrentVersion < m.MinSupportedVersion
                ? newer ? Decision.Required : Decision.UnsupportedNoUpdate
                : newer ? Decision.Optional : Decision.None;
            _log($"Обновление ПО: на сервере версия {m.Version} (минимальная {m.MinSupportedVersion}), установлена {CurrentVersion}");
            return (decision, m);
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА (обновление ПО, манифест {url}): {ex.GetType().Name}: {ex.Message}");
            return (Decision.None, null);
        }
    }

    /// <summary>
    /// Загружает пакет в tmp/update-&lt;версия&gt;, распаковывает и запускает скрипт, который
    /// дождётся выхода этого процесса, заменит файлы программы и запустит её снова. Данные пользователя
    /// не трогаются: пакет содержит только файлы программы. Не бросает исключений: ошибка передаётся в
    /// <paramref name="report"/> с процентом -1; отмена возвращает управление, ничего не запустив.
    /// </summary>
    /// <param name="report">Текст и процент 0…100; процент меньше нуля — ошибка. Вызывается из любого потока.</param>
    public async Task DownloadAndApplyAsync(Manifest m, Action<string, int> report, CancellationToken ct)
    {
        try
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "tmp", "update-" + m.Version);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            string files = Path.Combine(dir, "files"), zip = Path.Combine(dir, "package.zip");
            Directory.CreateDirectory(dir);
            _log($"Обновление ПО: загрузка версии {m.Version} с {m.Url}");
            report($"Загрузка версии {m.Version}…", 0);
            using (var http = new HttpClient { Timeout = DownloadTimeout })
            using (var resp = await http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                long? total = resp.Content.Headers.ContentLength;
                using var src = await resp.Content.ReadAsStreamAsync();
                using var dst = File.Create(zip);
                var buf = new byte[81920];
                long done = 0;
                int n, last = 0;
                while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n, ct);
                    done += n;
                    int percent = total > 0 ? (int)(done * 100 / total.Value) : 0;
                    if (percent != last)
                        report($"Загрузка версии {m.Version}: {done / 1024} КБ", last = percent);
                }
            }
            ct.ThrowIfCancellationRequested();
            report("Распаковка…", 100);
            ZipFile.ExtractToDirectory(zip, files);
            StartUpdater(dir, files);
            _log($"Обновление ПО: версия {m.Version} будет установлена после выхода из программы");
            report($"Версия {m.Version} загружена. Программа будет перезапущена.", 100);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _log("Обновление ПО: загрузка прервана — программа закрывается");
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА (обновление ПО): {ex.GetType().Name}: {ex.Message}");
            report("Не удалось установить обновление: " + ex.Message, -1);
        }
    }

    /// <summary>Пишет и запускает скрипт замены файлов: .cmd в Windows, /bin/sh в остальных системах.</summary>
    static void StartUpdater(string dir, string files)
    {
        string app = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string exe = Environment.ProcessPath!;
        int pid = Process.GetCurrentProcess().Id;
        ProcessStartInfo psi;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            string script = Path.Combine(dir, "update.cmd");
            // ping is the sleep that works without a console; the PID is matched as a whole word.
            File.WriteAllText(script, "@echo off\r\nchcp 65001 >nul\r\n:wait\r\n" +
                $"tasklist /FI \"PID eq {pid}\" /NH | find \" {pid} \" >nul && (ping -n 2 localhost >nul & goto wait)\r\n" +
                $"xcopy \"{files}\" \"{app}\" /E /Y /Q /I >nul\r\nstart \"\" \"{exe}\"\r\nrmdir /s /q \"{dir}\"\r\n",
                new UTF8Encoding(false));
            psi = new ProcessStartInfo("cmd.exe", $"/c \"\"{script}\"\"") { CreateNoWindow = true };
        }
        else
        {
            static string QuoteSh(string s) => "'" + s.Replace("'", "'\\''") + "'";
            string script = Path.Combine(dir, "update.sh");
            // Under Mono the process is the runtime itself (mono-sgen), which must start the new exe.
            string runtime = Process.GetCurrentProcess().MainModule!.FileName;
            File.WriteAllText(script, $"while kill -0 {pid} 2>/dev/null; do sleep 1; done\n" +
                $"cp -Rf {QuoteSh(files)}/. {QuoteSh(app)}/ && rm -rf {QuoteSh(dir)}\ncd {QuoteSh(app)} && exec {QuoteSh(runtime)} {QuoteSh(exe)}\n",
                new UTF8Encoding(false));
            psi = new ProcessStartInfo("/bin/sh", QuoteSh(script));
        }
        psi.UseShellExecute = false;
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("скрипт обновления не запущен");
    }
}
