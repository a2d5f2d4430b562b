// Releases signed with the tests' own key: the checks both programs run, the launcher's download
// and the helper's install with its rollback.
extern alias helper;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

public class UpdateTests
{
    [Fact]
    public void ReleaseMustBeSignedByTheGivenKeyAndWellDescribed()
    {
        var hash = new string('A', 64);
        var manifest = UpdateProtocol.Verify(TestKit.SignRelease(new { Version = "1.1.0", MinimumVersion = "1.0.0", Sha256 = hash, Size = 10L }), TestKit.PublicKey);
        Assert.Equal("1.1.0", manifest.Version);

        var signed = TestKit.SignRelease(new { Version = "1.1.0", MinimumVersion = "1.0.0", Sha256 = hash, Size = 10L });
        Assert.Equal("Assinatura da atualização inválida.", Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(signed, License.PublicKeyPem)).Message);
        var changed = signed.Replace(signed.Substring(12, 4), "AAAA");
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(changed, TestKit.PublicKey));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(TestKit.SignRelease(new { Version = "1.1", MinimumVersion = "1.0.0", Sha256 = hash, Size = 10L }), TestKit.PublicKey));
        Assert.Equal("Pacote da atualização mal descrito.", Assert.Throws<InvalidDataException>(() =>
            UpdateProtocol.Verify(TestKit.SignRelease(new { Version = "1.1.0", MinimumVersion = "1.0.0", Sha256 = "XYZ", Size = 10L }), TestKit.PublicKey)).Message);
    }

    [Fact]
    public void PackageIsCheckedBeforeAnythingIsWrittenAndStaysInsideTheRoot()
    {
        var folder = TestKit.Folder();
        var zip = Path.Combine(folder, "p.zip");
        var (json, _, _) = TestKit.Release(zip, "1.1.0", ("a/b.txt", "b"));
        var manifest = UpdateProtocol.Verify(json, TestKit.PublicKey);
        UpdateProtocol.VerifyPackage(zip, manifest);
        Assert.Equal(new[] { Path.Combine("a", "b.txt") }, UpdateProtocol.Extract(zip, Path.Combine(folder, "out")));
        Assert.Equal("Pacote corrompido.", Assert.Throws<InvalidDataException>(() => UpdateProtocol.VerifyPackage(zip, manifest with { Sha256 = new string('0', 64) })).Message);
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.VerifyPackage(zip, manifest with { Size = manifest.Size + 1 }));

        var evil = Path.Combine(folder, "evil.zip");
        TestKit.Release(evil, "1.1.0", ("ok.txt", "x"), ("../escape.txt", "x"));
        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Extract(evil, Path.Combine(folder, "target")));
        Assert.False(File.Exists(Path.Combine(folder, "target", "ok.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "escape.txt")));

        Assert.Throws<InvalidDataException>(() => UpdateProtocol.CheckNoLinks(Path.Combine(folder, "a"), Path.Combine(folder, "ab")));
        Process.Start("ln", $"-s \"{folder}\" \"{Path.Combine(folder, "out", "link")}\"")!.WaitForExit();
        Assert.Equal("Link simbólico recusado na instalação.", Assert.Throws<InvalidDataException>(() =>
            UpdateProtocol.CheckNoLinks(folder, Path.Combine(folder, "out", "link", "x"))).Message);
    }

    private sealed class Percent : IProgress<(string Message, int Percent)>
    {
        public int Last;
        public void Report((string Message, int Percent) value) => Last = value.Percent;
    }

    [Fact]
    public async Task LauncherStagesOnlyANewerVerifiedReleaseAndRefusesOneThatFailedBefore()
    {
        var folder = TestKit.Folder();
        var zip = Path.Combine(folder, "p.zip");
        var release = TestKit.Release(zip, "1.1.0", ("launcher/new.txt", "new"));
        string? published = null;
        using var server = new TestServer(r => r.Url!.AbsolutePath == "/api/updates/latest" && published is not null
            ? (200, Encoding.UTF8.GetBytes(published))
            : r.Url.AbsolutePath.StartsWith("/api/updates/packages/") ? (200, File.ReadAllBytes(zip)) : (404, new byte[0]));
        var root = TestKit.Folder();
        var downloads = Path.Combine(root, ".updates", "downloads");
        using var updates = new UpdateDownload(server.Url, root, TestKit.PublicKey);
        Assert.Null(await updates.PrepareAsync(CancellationToken.None));

        published = TestKit.SignRelease(new { Version = "1.1.0", MinimumVersion = "1.0.0", Sha256 = new string('0', 64), Size = release.Size });
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.PrepareAsync(CancellationToken.None));
        Assert.Empty(Directory.GetDirectories(downloads));

        published = release.Json;
        var progress = new Percent();
        var prepared = await updates.PrepareAsync(CancellationToken.None, progress);
        Assert.Equal("1.1.0", prepared!.Manifest.Version);
        Assert.Equal(100, progress.Last);
        Assert.Equal("new", File.ReadAllText(Path.Combine(prepared.Directory, "preview", "launcher", "new.txt")));
        Assert.Equal(release.Json, File.ReadAllText(Path.Combine(prepared.Directory, "release.json")));

        File.WriteAllText(Path.Combine(root, ".updates", "failed-release.txt"), release.Sha256);
        await Assert.ThrowsAsync<IOException>(() => updates.PrepareAsync(CancellationToken.None));
        Assert.Single(Directory.GetDirectories(downloads));

        published = TestKit.Release(Path.Combine(folder, "same.zip"), "1.0.0", ("x", "x")).Json;
        Assert.Null(await updates.PrepareAsync(CancellationToken.None));
    }

    /// <summary>
    /// An install holding the built launcher, pointed at a loopback server, with a release staged
    /// that adds a file and replaces another (and, when it must fail, an empty launcher.json).
    /// </summary>
    private static (string Root, string Package, string Hash) Install(Uri server, bool confirms)
    {
        var root = TestKit.Folder();
        var launcher = Path.Combine(root, "launcher");
        Directory.CreateDirectory(launcher);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
            File.Copy(file, Path.Combine(launcher, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(launcher, "launcher.json"), $"{{\"ServerUrl\":\"{server}\",\"BotPath\":\"bot.exe\"}}");
        File.WriteAllText(Path.Combine(launcher, "app.dat"), "old");
        var package = Path.Combine(root, ".updates", "downloads", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(package);
        var files = new List<(string, string)> { ("launcher/app.dat", "new"), ("launcher/added.txt", "added") };
        if (!confirms) files.Add(("launcher/launcher.json", "{}"));
        var release = TestKit.Release(Path.Combine(package, "package.zip"), "1.1.0", files.ToArray());
        File.WriteAllText(Path.Combine(package, "release.json"), release.Json);
        return (root, package, release.Sha256);
    }

    private static int Run(string root, string package, List<string> reports)
    {
        try { return helper::UpdateRunner.Run(new[] { "--apply", root, int.MaxValue.ToString(), package }, TestKit.PublicKey, (_, _) => null!, reports.Add); }
        finally { Thread.Sleep(500); StopLaunchers(root); }
    }

    /// <summary>Under Mono every launcher is a mono process: it is found by the exe path on its command line.</summary>
    private static void StopLaunchers(string root)
    {
        foreach (var process in Process.GetProcesses())
            using (process)
                try
                {
                    if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(Path.Combine(root, "launcher", "GuardiaoBotLauncher.exe")))
                        process.Kill();
                }
                catch (Exception) { }
    }

    [Fact]
    public void HelperInstallsAReleaseThatTheNewLauncherConfirms()
    {
        using var server = new TestServer(403, 404);
        var (root, package, _) = Install(server.Url, confirms: true);
        var reports = new List<string>();
        Assert.Equal(0, Run(root, package, reports));
        Assert.Empty(reports);
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "launcher", "app.dat")));
        Assert.True(File.Exists(Path.Combine(root, "launcher", "added.txt")));
        Assert.False(UpdateInstaller.Pending(root));
        Assert.Equal("Atualização concluída: 1.1.0", File.ReadAllText(Path.Combine(root, ".updates", "last-result.txt")));
    }

    [Fact]
    public void HelperRollsBackAndRecordsTheReleaseWhenTheNewLauncherDoesNotConfirm()
    {
        using var server = new TestServer(403, 404);
        var (root, package, hash) = Install(server.Url, confirms: false);
        var reports = new List<string>();
        Assert.Equal(1, Run(root, package, reports));
        Assert.StartsWith("Atualização não concluída: A nova versão não confirmou a inicialização.", Assert.Single(reports));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "launcher", "app.dat")));
        Assert.False(File.Exists(Path.Combine(root, "launcher", "added.txt")));
        Assert.False(UpdateInstaller.Pending(root));
        Assert.Equal(hash, File.ReadAllText(Path.Combine(root, ".updates", "failed-release.txt")));
    }

    [Fact]
    public void HelperRefusesToRunWithoutTheLaunchersArguments()
    {
        var reports = new List<string>();
        Assert.Equal(1, helper::UpdateRunner.Run(new string[0], TestKit.PublicKey, (_, _) => null!, reports.Add));
        Assert.StartsWith("Atualização não concluída: Use o Launcher para atualizar.", Assert.Single(reports));
    }

    [Fact]
    public void RecoverUndoesAnInstallAndCommitKeepsIt()
    {
        var root = TestKit.Folder();
        var staging = TestKit.Folder();
        File.WriteAllText(Path.Combine(root, "kept.txt"), "old");
        File.WriteAllText(Path.Combine(staging, "kept.txt"), "new");
        File.WriteAllText(Path.Combine(staging, "added.txt"), "new");
        Directory.CreateDirectory(Path.Combine(root, ".updates"));
        UpdateInstaller.Install(root, staging, new List<string> { "kept.txt", "added.txt" }, _ => { });
        Assert.True(UpdateInstaller.Pending(root));
        UpdateInstaller.Recover(root);
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "kept.txt")));
        Assert.False(File.Exists(Path.Combine(root, "added.txt")));
        Assert.False(UpdateInstaller.Pending(root));

        UpdateInstaller.Install(root, staging, new List<string> { "kept.txt", "added.txt" }, _ => { });
        UpdateInstaller.Commit(root);
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "kept.txt")));
        Assert.True(File.Exists(Path.Combine(root, "added.txt")));
        Assert.False(UpdateInstaller.Pending(root));
        Assert.False(Directory.Exists(Path.Combine(root, ".updates", "backup")));
    }
}
