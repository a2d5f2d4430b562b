/// <summary>Disk-full classifier shared by bot and launcher updates.</summary>
internal static class DiskSpace
{
    public const string Message = "Disco cheio: libere espaço no disco C: e tente de novo.";
    public static bool IsFull(Exception error)
    {
        // Walks the whole InnerException chain and matches when the low 16 bits of an
        // IOException's HResult equal either of the two listed codes.
        for (var current = error; current != null; current = current.InnerException)
            if (current is IOException io && (io.HResult & 0xFFFF) is 39 or 112)
                return true;
        return false;
    }
}
