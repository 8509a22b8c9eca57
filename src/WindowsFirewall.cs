using System.Diagnostics;

namespace GARDAFEN;

/// <summary>Правило Брандмауэра Windows для входящих соединений ДСХД.</summary>
public static class WindowsFirewall
{
    /// <summary>Разрешает входящие соединения на TCP-порт, если правила ещё нет. Не бросает исключений: ошибки только в журнал.</summary>
    public static Task EnsureInboundRuleAsync(int port, Action<string> log) => Task.Run(() =>
    {
        string name = $"ДСХД (TCP {port})";
        try
        {
            // The check needs no elevation, so the UAC prompt appears only while the rule is missing.
            // netsh output is localized, so only exit codes are used.
            if (Netsh($"advfirewall firewall show rule name=\"{name}\"", false) == 0) return;
            int code = Netsh($"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol=TCP localport={port}", true);
            log(code == 0
                ? $"Брандмауэр Windows: разрешён входящий TCP-порт {port}"
                : $"ОШИБКА (правило Брандмауэра Windows): netsh завершился с кодом {code}");
        }
        catch (Exception ex)
        {
            // A refused UAC prompt and a system without netsh (Mono on Linux) both end here.
            log($"ОШИБКА (правило Брандмауэра Windows): {ex.GetType().Name}: {ex.Message}");
        }
    });

    static int Netsh(string args, bool elevated)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", args)
        {
            UseShellExecute = elevated,
            Verb = elevated ? "runas" : "",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        })!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
