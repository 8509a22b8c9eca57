using System.IO.Pipes;
using Microsoft.Win32;

namespace GARDAFEN;

/// <summary>Пункт «Удалить из ДСХД» в Проводнике и передача путей из запущенного им процесса в работающую ДСХД.</summary>
public static class ShellIntegration
{
    // Per user, so instances of different users on one machine do not meet.
    static readonly string PipeName = "GARDAFEN-shell-" + Environment.UserName;
    const int TimeoutMs = 5000;

    /// <summary>Регистрирует пункт «Удалить из ДСХД» для файлов текущего пользователя (HKCU, без прав администратора).</summary>
    public static void Register()
    {
        string exe = Environment.ProcessPath!;
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\*\shell\GARDAFEN.Delete");
        key.SetValue("MUIVerb", "Удалить из ДСХД");
        key.SetValue("Icon", exe);
        // Without it Explorer hides the verb when more than 15 files are selected.
        key.SetValue("MultiSelectModel", "Player");
        using var command = key.CreateSubKey("command");
        command.SetValue("", $"\"{exe}\" --gardafen-delete \"%1\"");
    }

    /// <summary>Принимает пути от процессов <c>--gardafen-delete</c> и передаёт их в <paramref name="onPaths"/>, пока не отменён <paramref name="ct"/>.</summary>
    public static async Task ListenAsync(Action<List<string>> onPaths, Action<string> log, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Mono ignores the token of WaitForConnectionAsync; disposing the pipe ends the wait.
                using (ct.Register(pipe.Dispose))
                    await pipe.WaitForConnectionAsync(ct);
                // The client is served aside so the next instance waits at once: under Mono, clients
                // queued while no instance exists are reset.
                _ = ServeAsync(pipe, onPaths, log);
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                if (ct.IsCancellationRequested) break;
                log($"ОШИБКА (приём файлов для «Удалить из ДСХД»): {ex.GetType().Name}: {ex.Message}");
                // Errors here are not tied to one client and would repeat at once, flooding the log.
                await Task.Delay(TimeoutMs);
            }
        }
    }

    /// <summary>Читает пути одного клиента (по строке, конец — пустая строка) и отвечает «OK».</summary>
    static async Task ServeAsync(NamedPipeServerStream pipe, Action<List<string>> onPaths, Action<string> log)
    {
        using (pipe)
            try
            {
                var reader = new StreamReader(pipe);
                var paths = new List<string>();
                for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());) paths.Add(line!);
                onPaths(paths);
                await new StreamWriter(pipe) { AutoFlush = true }.WriteLineAsync("OK");
                // The client closes after reading the reply; disposing the pipe before that could drop it.
                await reader.ReadLineAsync();
            }
            catch (Exception ex)
            {
                log($"ОШИБКА (приём файлов для «Удалить из ДСХД»): {ex.GetType().Name}: {ex.Message}");
            }
    }

    /// <summary>Передаёт пути работающей ДСХД; возвращает код завершения процесса (0 — переданы).</summary>
    public static int Forward(string[] paths)
    {
        string reason;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(TimeoutMs);
            var writer = new StreamWriter(pipe);
            foreach (var path in paths) writer.WriteLine(Path.GetFullPath(path));
            writer.WriteLine();
            writer.Flush();
            var reply = new StreamReader(pipe).ReadLineAsync();
            if (reply.Wait(TimeoutMs) && reply.Result == "OK") return 0;
            reason = "программа не ответила";
        }
        catch (Exception ex)
        {
            reason = ex is TimeoutException ? "программа не запущена" : ex.Message;
        }
        MessageBox.Show($"Не удалось передать файлы в ДСХД: {reason}.\n\nЗапустите ДСХД и повторите удаление.",
            "ДСХД — удаление файлов", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 1;
    }
}
