/*
 * The write step of LicenseStore: the encrypted bytes go to a temp file in the target's folder and
 * are then moved over the target, so a failed write leaves the old file intact.
 */
internal sealed partial class LicenseStore
{
    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
