/// <summary>Same-process identity between the visible launcher and the Guardiao bot.</summary>
internal static class ClientInstance
{
    public static string MutexName(int pid) => @"Local\GuardiaoBot_Client_" + pid;
    /// <summary>
    /// Returns the first positive integer after a '--pid' argument, digits only with no sign or
    /// spaces, or 0 when there is none; a trailing '--pid' without a value is ignored.
    /// </summary>
    public static int ParsePid(string[] args)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--pid" &&
                int.TryParse(args[i + 1], System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out var pid) && pid > 0)
                return pid;
        return 0;
    }
    public static bool BotOpen(int pid)
    {
        try
        {
            if (!Mutex.TryOpenExisting(MutexName(pid), out var existing)) return false;
            existing.Dispose();
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { return true; }
    }
}
