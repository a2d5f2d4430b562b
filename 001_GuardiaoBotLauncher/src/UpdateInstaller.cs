/*
 * Installs staged files over the install root with a journal, so an interrupted or failed install
 * can be rolled back. The journal (.updates/install.journal) lists every file before any is
 * touched: "=path" for a file that replaced one now kept under .updates/backup, "+path" for a new
 * one. Recover puts the backups back and removes the new files; Commit drops journal and backups.
 */
internal static class UpdateInstaller
{
    private static string Journal(string root) => Path.Combine(root, ".updates", "install.journal");
    private static string Backup(string root) => Path.Combine(root, ".updates", "backup");

    public static void Install(string root, string staging, List<string> files, Action<int> progress)
    {
        root = Path.GetFullPath(root);
        UpdateProtocol.CheckNoLinks(root, Backup(root));
        if (Directory.Exists(Backup(root))) Directory.Delete(Backup(root), true);
        var lines = files.Select(f => (File.Exists(Path.Combine(root, f)) ? "=" : "+") + f).ToList();
        UpdateProtocol.AtomicText(Journal(root), string.Join("\n", lines));
        for (int i = 0; i < files.Count; i++)
        {
            string target = Path.Combine(root, files[i]), backup = Path.Combine(Backup(root), files[i]);
            UpdateProtocol.CheckNoLinks(root, target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (lines[i][0] == '=')
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Move(target, backup);
            }
            File.Copy(Path.Combine(staging, files[i]), target, true);
            progress(i + 1);
        }
    }

    public static bool Pending(string root) => File.Exists(Journal(root));

    public static void Recover(string root)
    {
        root = Path.GetFullPath(root);
        if (!Pending(root)) return;
        foreach (var line in File.ReadAllLines(Journal(root)).Where(l => l.Length > 1))
        {
            string file = line[1..], target = Path.Combine(root, file), backup = Path.Combine(Backup(root), file);
            UpdateProtocol.CheckNoLinks(root, target);
            // A replaced file whose backup was never made was not touched yet.
            if (line[0] == '=' && File.Exists(backup)) File.Move(backup, target, true);
            else if (line[0] == '+' && File.Exists(target)) File.Delete(target);
        }
        if (Directory.Exists(Backup(root))) Directory.Delete(Backup(root), true);
        File.Delete(Journal(root));
    }

    public static void Commit(string root)
    {
        File.Delete(Journal(root));
        if (Directory.Exists(Backup(root))) Directory.Delete(Backup(root), true);
    }
}
