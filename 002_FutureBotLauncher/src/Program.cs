/*
 * Runs a stand-alone updater that shows a small progress window while a background task applies or
 * rolls back an install. Main starts UpdateRunner.Run once the window is shown, marshals every
 * progress and error callback onto the UI thread, and closes the window when the run ends, which
 * also ends the message loop and returns the run's exit code. Run checks its arguments and the
 * calling launcher, takes an exclusive lock file, verifies a signed manifest and package, installs
 * them, and starts the new launcher with a health-file path. It commits only if that file appears
 * within 20 seconds; otherwise it rolls back and reopens the previous launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using FutureBotLauncher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        using var window = new UpdateWindow();
        // Stays 1 unless the run returns 0; it is written on the worker thread and read only after
        // Application.Run returns, which happens after the finally block has closed the window.
        int result = 1;
        window.Shown += (_, _) =>
        {
            void Progress(string text, int percent) =>
                Invoke(window, () => window.SetProgress(text, percent));

            // The work runs off the UI thread so the message loop keeps repainting; every UI
            // access goes through Invoke.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    result = UpdateRunner.Run(
                        args,
                        License.PublicKeyPem,
                        UpdateRuntime.BlockReason,
                        message =>
                        {
                            // Control.Invoke waits for the delegate, so the worker stays blocked
                            // until the user dismisses the modal message box, and the window only
                            // closes after that.
                            Invoke(window, () =>
                            {
                                window.Hide();
                                System.Windows.Forms.MessageBox.Show(message, "GuardiãoBot");
                            });
                        },
                        Progress);
                    // Keeps the 100% state visible briefly before the window closes.
                    if (result == 0) System.Threading.Thread.Sleep(900);
                }
                finally { Invoke(window, window.Close); }
            });
        };
        System.Windows.Forms.Application.Run(window);
        return result;
    }

    private static void Invoke(System.Windows.Forms.Control owner, Action action)
    {
        // Control.Invoke throws InvalidOperationException when the handle is gone or the form is
        // closing; such updates are simply dropped.
        try { if (!owner.IsDisposed) owner.Invoke(action); }
        catch (InvalidOperationException) { }
    }
}

internal static class UpdateRunner
{
    /// <summary>
    /// Expects args as mode (--apply or --recover), install root, parent process id and, for
    /// --apply only, the package folder. Returns 0 on success and 1 after reporting any failure.
    /// </summary>
    public static int Run(
        string[] args,
        string publicKey,
        Func<string, string?, string?> blocked,
        Action<string> report,
        Action<string, int>? progress = null)
    {
        // Set only once each value is known, so the failure path writes a failed-release record
        // only for a manifest that passed verification, and restarts a launcher only when the root
        // is known.
        string? failedRoot = null;
        ReleaseManifest? failedManifest = null;
        try
        {
            if (args.Length < 3 || args[0] is not ("--apply" or "--recover"))
                throw new ArgumentException("Use o Launcher para atualizar.");
            string root = Path.GetFullPath(args[1]);
            failedRoot = root;
            UpdateProtocol.CheckNoLinks(root, root);
            string launcher = LauncherPath(root);
            if (!File.Exists(launcher))
                throw new FileNotFoundException("Instalação não encontrada.");
            // A non-numeric id throws FormatException here, which goes to the failure path like
            // every other error.
            int parent = int.Parse(args[2]);
            progress?.Invoke(args[0] == "--recover"
                ? "Restaurando a versão anterior…"
                : "Aguardando o Launcher fechar…", 5);
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which the
                // catch below treats as the launcher having already exited.
                using var process = Process.GetProcessById(parent);
                string? path = process.MainModule?.FileName;
                // Either the launcher path that LauncherPath picks or the fixed executable name is
                // accepted, because LauncherPath prefers a different file name whenever that file
                // exists.
                if (!string.Equals(path, launcher, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(path, Path.Combine(root, "launcher", "FutureBotLauncher.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("O processo solicitante não é o Launcher desta instalação.");
                if (!process.WaitForExit(30_000))
                    throw new IOException("O Launcher ainda está aberto.");
            }
            catch (ArgumentException) { }
            string work = Path.Combine(root, ".updates");
            Directory.CreateDirectory(work);
            UpdateProtocol.CheckNoLinks(root, work);
            // FileShare.None makes a second updater fail to open this file while it is held; it
            // stays locked until control leaves this try block.
            using var gate = new FileStream(Path.Combine(work, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The block-reason callback is consulted twice, first with no staging folder and again
            // once the extracted staging folder exists; any non-null text aborts with that text as
            // the error.
            string? reason = blocked(root, null);
            if (reason is not null) throw new IOException(reason);
            // Runs before either mode continues, so --recover amounts to this call plus reopening
            // the launcher.
            UpdateInstaller.Recover(root);
            if (args[0] == "--recover")
            {
                progress?.Invoke("Abrindo o Launcher…", 95);
                StartLauncher(root, null).Dispose();
                return 0;
            }
            if (args.Length != 4) throw new ArgumentException("Pacote ausente.");
            string package = Path.GetFullPath(args[3]);
            // The directory separator is appended so that a sibling such as downloads2 does not
            // pass the prefix test.
            if (!package.StartsWith(Path.Combine(work, "downloads") + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Pacote fora da pasta de atualizações.");
            UpdateProtocol.CheckNoLinks(root, package);
            var manifest = UpdateProtocol.Verify(File.ReadAllText(Path.Combine(package, "release.json")), publicKey);
            failedManifest = manifest;
            // Strictly newer only: a manifest equal to the running version is refused as well, and
            // a malformed version throws from Parse into the failure path.
            if (ReleaseInfo.Parse(manifest.Version) <= ReleaseInfo.Parse(ReleaseInfo.Current))
                throw new InvalidDataException("Downgrade ou versão repetida recusada.");
            string archive = Path.Combine(package, "package.zip");
            progress?.Invoke("Verificando a versão " + manifest.Version + "…", 15);
            UpdateProtocol.VerifyPackage(archive, manifest);
            string staging = Path.Combine(package, "install-" + Guid.NewGuid().ToString("N"));
            progress?.Invoke("Preparando os arquivos…", 30);
            List<string> files = UpdateProtocol.Extract(archive, staging);
            reason = blocked(root, staging);
            if (reason is not null) throw new IOException(reason);
            progress?.Invoke("Instalando os arquivos…", 40);
            // Maps installed files onto 40 to 85 percent; with 200 files, count 100 gives 40 + 45
            // * 100 / 200 = 62. Math.Max avoids dividing by zero when the archive holds no files.
            UpdateInstaller.Install(root, staging, files, count =>
                progress?.Invoke($"Instalando os arquivos ({count} de {files.Count})…",
                    40 + (45 * count / Math.Max(1, files.Count))));
            progress?.Invoke("Abrindo o Launcher novo…", 90);
            string health = Path.Combine(work, "health-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var launched = StartLauncher(root, health))
                {
                    // SpinUntil stops when the file appears or the process exits, so the second
                    // File.Exists separates a confirmed start from a launcher that quit without
                    // writing the file.
                    if (!System.Threading.SpinWait.SpinUntil(() => File.Exists(health) || launched.HasExited, 20_000) ||
                        !File.Exists(health))
                    {
                        if (!launched.HasExited)
                        {
                            launched.Kill();
                            launched.WaitForExit(5_000);
                        }
                        throw new IOException("A nova versão não confirmou a inicialização.");
                    }
                    // Commit runs only after the new launcher has confirmed its start; if Commit
                    // or anything later throws, the catch below rolls back.
                    UpdateInstaller.Commit(root);
                    File.Delete(health);
                    UpdateProtocol.AtomicText(Path.Combine(work, "last-result.txt"),
                        "Atualização concluída: " + manifest.Version);
                    progress?.Invoke("Atualização concluída: versão " + manifest.Version, 100);
                }
            }
            catch
            {
                UpdateInstaller.Recover(root);
                throw;
            }
            return 0;
        }
        catch (Exception ex)
        {
            if (failedRoot is not null && failedManifest is not null)
            {
                // Failure to write the record is ignored so that the error is still reported and
                // the launcher still restarts.
                try { UpdateProtocol.AtomicText(Path.Combine(failedRoot, ".updates", "failed-release.txt"), failedManifest.Sha256); }
                catch { }
            }
            report("Atualização não concluída: " + ex.Message + "\nA versão anterior será reaberta quando possível.");
            // Reopens the launcher only when UpdateInstaller.Pending returns false for the root.
            if (failedRoot is not null && !UpdateInstaller.Pending(failedRoot))
            {
                try { StartLauncher(failedRoot, null).Dispose(); }
                catch { }
            }
            return 1;
        }
    }

    private static string LauncherPath(string root)
    {
        string brand = Path.Combine(root, "launcher", "GuardiaoBotLauncher.exe");
        // Prefers the first executable name when that file exists in the launcher folder, and
        // otherwise uses the second.
        return File.Exists(brand) ? brand : Path.Combine(root, "launcher", "FutureBotLauncher.exe");
    }

    private static Process StartLauncher(string root, string? health)
    {
        // UseShellExecute must be false for ArgumentList to be passed; the working directory is
        // the launcher folder.
        var info = new ProcessStartInfo(LauncherPath(root))
        {
            UseShellExecute = false,
            WorkingDirectory = Path.Combine(root, "launcher")
        };
        if (health is not null)
        {
            info.ArgumentList.Add("--update-health");
            info.ArgumentList.Add(health);
        }
        // Callers dispose the returned object, which releases only the handle and leaves the
        // launcher running.
        return Process.Start(info) ?? throw new IOException("Falha ao reiniciar o Launcher.");
    }
}

internal sealed class UpdateWindow : System.Windows.Forms.Form
{
    private static readonly System.Drawing.Color Ink = System.Drawing.ColorTranslator.FromHtml("#070F16");
    private static readonly System.Drawing.Color Cream = System.Drawing.ColorTranslator.FromHtml("#F4EAD0");
    private static readonly System.Drawing.Color Muted = System.Drawing.ColorTranslator.FromHtml("#8FA1B3");
    private static readonly System.Drawing.Color Gold = System.Drawing.ColorTranslator.FromHtml("#E0B85A");

    private readonly System.Windows.Forms.Label _status;
    private readonly UpdateBar _bar;

    public UpdateWindow()
    {
        Text = "GuardiãoBot · Atualização";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        // With no control box the title bar has no close button, so the window closes only when
        // the worker's finally block closes it.
        ControlBox = false;
        MaximizeBox = MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;
        ClientSize = new System.Drawing.Size(480, 172);
        BackColor = Ink;
        DoubleBuffered = true;
        try
        {
            // Failure to extract the icon is ignored and the default icon is kept.
            if (Environment.ProcessPath is { Length: > 0 })
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath);
        }
        catch (Exception)
        {
        }

        Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Atualizando o GuardiãoBot",
            AutoSize = false,
            Location = new System.Drawing.Point(24, 22),
            Size = new System.Drawing.Size(432, 34),
            ForeColor = Cream,
            BackColor = System.Drawing.Color.Transparent,
            Font = new System.Drawing.Font("Georgia", 15, System.Drawing.FontStyle.Bold)
        });
        _status = new System.Windows.Forms.Label
        {
            AutoSize = false,
            Location = new System.Drawing.Point(24, 66),
            Size = new System.Drawing.Size(432, 24),
            ForeColor = Cream,
            BackColor = System.Drawing.Color.Transparent,
            Font = new System.Drawing.Font("Segoe UI", 10.5f)
        };
        Controls.Add(_status);
        _bar = new UpdateBar
        {
            Location = new System.Drawing.Point(24, 102),
            Size = new System.Drawing.Size(432, 22),
            Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
        };
        Controls.Add(_bar);
        Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Não feche esta janela. O Launcher abre sozinho quando terminar.",
            AutoSize = false,
            Location = new System.Drawing.Point(24, 136),
            Size = new System.Drawing.Size(432, 22),
            ForeColor = Muted,
            BackColor = System.Drawing.Color.Transparent,
            Font = new System.Drawing.Font("Segoe UI", 9)
        });
        SetProgress("Preparando a atualização…", 0);
    }

    /// <summary>
    /// Touches controls directly, so it must run on the UI thread; Main reaches it only through
    /// Invoke.
    /// </summary>
    public void SetProgress(string text, int percent)
    {
        _status.Text = text;
        _bar.Value = percent;
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(200, Gold));
        // Width - 3 and Height - 3 keep the 1-pixel-inset frame inside the client area, since
        // DrawRectangle extends one pixel past the given size.
        e.Graphics.DrawRectangle(pen, 1, 1, ClientSize.Width - 3, ClientSize.Height - 3);
    }
}

internal sealed class UpdateBar : System.Windows.Forms.Control
{
    private static readonly System.Drawing.Color Track = System.Drawing.ColorTranslator.FromHtml("#0A1620");
    private static readonly System.Drawing.Color Ink = System.Drawing.ColorTranslator.FromHtml("#070F16");
    private static readonly System.Drawing.Color Cream = System.Drawing.ColorTranslator.FromHtml("#F4EAD0");
    private static readonly System.Drawing.Color GoldLow = System.Drawing.ColorTranslator.FromHtml("#B8892F");
    private static readonly System.Drawing.Color GoldHigh = System.Drawing.ColorTranslator.FromHtml("#F2D68E");
    private int _value;

    public UpdateBar()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Height = 22;
    }

    public int Value
    {
        get => _value;
        set
        {
            // Clamps to 0..100 and skips the repaint when the clamped value is unchanged.
            int next = Math.Clamp(value, 0, 100);
            if (next == _value) return;
            _value = next;
            Invalidate();
        }
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // One pixel smaller than the control, because DrawRectangle draws one pixel beyond its
        // width and height; Math.Max keeps it at least 1x1.
        var full = new System.Drawing.Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using (var background = new System.Drawing.SolidBrush(Track))
            g.FillRectangle(background, full);
        // With Width 432, full.Width is 431, so 50% fills (431 - 3) * 50 / 100 = 214 pixels
        // starting 2 pixels in.
        int fill = (full.Width - 3) * _value / 100;
        if (fill > 0)
        {
            var area = new System.Drawing.Rectangle(2, 2, fill, full.Height - 3);
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                area, GoldLow, GoldHigh, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            g.FillRectangle(brush, area);
        }
        using (var border = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 224, 184, 90)))
            g.DrawRectangle(border, full);
        System.Windows.Forms.TextRenderer.DrawText(
            g, _value + "%", Font, full, _value >= 50 ? Ink : Cream,
            System.Windows.Forms.TextFormatFlags.HorizontalCenter |
            System.Windows.Forms.TextFormatFlags.VerticalCenter |
            System.Windows.Forms.TextFormatFlags.NoPadding);
    }
}
