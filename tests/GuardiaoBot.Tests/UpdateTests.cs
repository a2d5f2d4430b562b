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

    [Fact]
    public async Task LauncherStagesOnlyANewerVerifiedReleaseAndRefusesOneThatFailedBefore()
    {
        var folder = TestKit.Folder();
        var zip = Path.Combine(folder, "p.zip");
        var version = "1.1.0";
        var release = TestKit.Release(zip, version, ("launcher/new.txt", "new"));
        using var server = new TestServer(r => r.Url!.AbsolutePath == "/api/updates/latest"
            ? (200, Encoding.UTF8.GetBytes(release.Json))
            : r.Url.AbsolutePath == $"/api/updates/packages/{release.Sha256}.zip" ? (200, File.ReadAllBytes(zip)) : (404, new byte[0]));
        var root = TestKit.Folder();
        using var updates = new UpdateDownload(server.Url, root, TestKit.PublicKey);

        var prepared = await updates.PrepareAsync(CancellationToken.None);
        Assert.Equal("1.1.0", prepared!.Manifest.Version);
        Assert.Equal("new", File.ReadAllText(Path.Combine(prepared.Directory, "preview", "launcher", "new.txt")));
        Assert.Equal(release.Json, File.ReadAllText(Path.Combine(prepared.Directory, "release.json")));

        File.WriteAllText(Path.Combine(root, ".updates", "failed-release.txt"), release.Sha256);
        await Assert.ThrowsAsync<IOException>(() => updates.PrepareAsync(CancellationToken.None));
        Assert.Single(Directory.GetDirectories(Path.Combine(root, ".updates", "downloads")));

        release = TestKit.Release(Path.Combine(folder, "same.zip"), "1.0.0", ("x", "x"));
        Assert.Null(await updates.PrepareAsync(CancellationToken.None));
    }

    /// <summary>An install root whose launcher is a script: it confirms the start or exits at once.</summary>
    private static (string Root, string Package, string Hash) Install(bool confirms)
    {
        var root = TestKit.Folder();
        var launcher = Path.Combine(root, "launcher", "GuardiaoBotLauncher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(launcher)!);
        File.WriteAllText(launcher, confirms ? "#!/bin/sh\n[ \"$1\" = --update-health ] && echo 1.1.0 > \"$2\"\nexit 0\n" : "#!/bin/sh\nexit 1\n");
        Process.Start("chmod", $"+x \"{launcher}\"")!.WaitForExit();
        File.WriteAllText(Path.Combine(root, "launcher", "app.dat"), "old");
        var package = Path.Combine(root, ".updates", "downloads", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(package);
        var release = TestKit.Release(Path.Combine(package, "package.zip"), "1.1.0", ("launcher/app.dat", "new"), ("launcher/added.txt", "added"));
        File.WriteAllText(Path.Combine(package, "release.json"), release.Json);
        return (root, package, release.Sha256);
    }

    private static int Run(string root, string package, List<string> reports) =>
        helper::UpdateRunner.Run(new[] { "--apply", root, int.MaxValue.ToString(), package }, TestKit.PublicKey, (_, _) => null!, reports.Add);

    [Fact]
    public void HelperInstallsAReleaseThatTheNewLauncherConfirms()
    {
        var (root, package, _) = Install(confirms: true);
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
        var (root, package, hash) = Install(confirms: false);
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
    public void RecoverUndoesAnInterruptedInstall()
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
    }
}
