/*
 * Starts the update helper beside the launcher, and tells the helper when an install must wait:
 * while the bot named by the launcher's launcher.json runs, or when the drive lacks room for the
 * staged files.
 */
using System.Diagnostics;
using System.Text.Json;

internal static class UpdateRuntime
{
    public static void StartHelper(string root, string? package)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "GuardiaoBotUpdater.exe")) { UseShellExecute = false };
        start.ArgumentList.Add(package is null ? "--recover" : "--apply");
        start.ArgumentList.Add(root);
        start.ArgumentList.Add(Process.GetCurrentProcess().Id.ToString());
        if (package is not null) start.ArgumentList.Add(package);
        Process.Start(start)?.Dispose();
    }

    public static string? BlockReason(string root, string? staging)
    {
        string launcher = Path.Combine(root, "launcher");
        string? bot = null;
        try
        {
            using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(launcher, "launcher.json")));
            if (config.RootElement.TryGetProperty("BotPath", out var value) && value.GetString() is { Length: > 0 } path)
                bot = Path.GetFullPath(Path.Combine(launcher, path));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or ArgumentException) { }
        if (bot is not null)
            foreach (var process in Process.GetProcesses())
                using (process)
                {
                    try { if (string.Equals(process.MainModule?.FileName, bot, StringComparison.OrdinalIgnoreCase)) return "Feche o GuardiãoBot para atualizar."; }
                    catch (Exception) { }
                }
        if (staging is null) return null;
        long needed = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace < needed ? DiskSpace.Message : null;
    }
}
