/*
 * LauncherForm: the launcher's window. The hero art sits on the left and the surface on the right
 * holds the licence card, the status line, key activation, the button that opens the bot and the
 * update check. The stored session is verified at start and refreshed once in the background when
 * a key is stored; the bot opens only behind a verified session, with a SessionRenewer kept
 * running until the window closes; a prepared update is handed to the update helper.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

internal sealed class LauncherForm : Form
{
    private readonly LauncherSettings _settings;
    private readonly LicenseStore _store = new(License.UserDir);
    private readonly string _device = License.DeviceId();
    private readonly string _root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    private readonly LicenseClient _client;
    private readonly UpdateDownload _updates;
    private SessionRenewer? _renewer;
    private bool _valid, _busy;
    private readonly Label _expires = new() { Location = new Point(86, 36), Size = new Size(400, 28), Font = new Font("Georgia", 15f, FontStyle.Bold), ForeColor = ThemeColors.GoldLight, BackColor = Color.Transparent };
    private readonly Label _plan = new() { Location = new Point(86, 66), Size = new Size(400, 20), Font = new Font("Segoe UI", 9.5f), ForeColor = ThemeColors.Muted, BackColor = Color.Transparent };
    private readonly Label _status = new() { Size = new Size(480, 22), AutoEllipsis = true, Font = new Font("Segoe UI", 10f), BackColor = Color.Transparent };
    private readonly Label _updateText = new() { Location = new Point(32, 476), Size = new Size(516, 40), Font = new Font("Segoe UI", 9.5f), ForeColor = ThemeColors.Muted, BackColor = Color.Transparent };
    private readonly TextBox _key = new() { Location = new Point(32, 287), Size = new Size(370, 30), Font = new Font("Segoe UI", 11f), BackColor = Theme.Field, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
    private readonly GoldButton _activate = new() { Text = "Ativar", IconName = "key", Location = new Point(414, 283), Size = new Size(134, 36) };
    private readonly EmeraldButton _open = new() { Text = "Abrir o GuardiãoBot", IconName = "play", Location = new Point(32, 334), Size = new Size(516, 46), Enabled = false };
    private readonly GoldButton _check = new() { Text = "Buscar atualização", IconName = "download", Primary = false, Location = new Point(32, 430), Size = new Size(200, 36) };
    private readonly UpdateBar _bar = new() { Location = new Point(244, 437), Width = 304 };

    public LauncherForm(LauncherSettings settings)
    {
        _settings = settings;
        var server = SessionRenewer.ServerFromLauncherConfig(Path.Combine(AppContext.BaseDirectory, "launcher.json"), _store) ??
            throw new InvalidDataException("Servidor de licença inválido.");
        _client = new LicenseClient(server, _store, _device, License.PublicKeyPem);
        _updates = new UpdateDownload(server, _root, License.PublicKeyPem);
        PremiumChrome.Apply(this);
        Text = "GuardiãoBot";
        Icon = Brand.LauncherIcon;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ThemeColors.Background;
        ClientSize = new Size(900, 560);
        var card = new ValidityCard { Location = new Point(32, 112), Size = new Size(516, 96) };
        card.Controls.AddRange(new Control[] { _expires, _plan });
        var surface = new LauncherSurface { Location = new Point(320, 0), Size = new Size(580, 560) };
        surface.Controls.AddRange(new Control[]
        {
            new WelcomeTitle { Location = new Point(32, 28), Size = new Size(516, 44) },
            new Eyebrow { Text = "Sua licença", Location = new Point(32, 82), Size = new Size(516, 24) }, card,
            new StatusLine(_status) { Location = new Point(32, 218), Size = new Size(516, 28) },
            new Eyebrow { Text = "Ativação", Location = new Point(32, 254), Size = new Size(516, 24) }, _key, _activate, _open,
            new Eyebrow { Text = "Atualizações", Location = new Point(32, 398), Size = new Size(516, 24) }, _check, _bar, _updateText,
        });
        Controls.Add(new LauncherHero { Location = Point.Empty, Size = new Size(320, 560) });
        Controls.Add(surface);
        _activate.Click += async (_, _) => await ActivateAsync();
        _open.Click += (_, _) => OpenBot();
        _check.Click += async (_, _) => await CheckUpdatesAsync(true);
        Shown += async (_, _) => { await RefreshStoredAsync(); await CheckUpdatesAsync(false); };
        FormClosed += (_, _) => { _renewer?.Dispose(); _client.Dispose(); _updates.Dispose(); };
        ShowSession();
    }

    private SessionPayload? StoredSession(out string error)
    {
        try { return License.Verify(_store.ReadSession(), License.PublicKeyPem, _device, out error); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { error = "sessão ilegível"; return null; }
    }

    /// <summary>Shows the stored session on the card; a problem, when given, takes the status line.</summary>
    private void ShowSession(string? problem = null)
    {
        var session = StoredSession(out var error);
        _valid = session is not null;
        _expires.Text = session is null ? "—" : DateTimeOffset.FromUnixTimeSeconds(session.LicenseExpires).LocalDateTime.ToString("dd/MM/yyyy");
        _plan.Text = session is null ? "Nenhum plano" : "Plano " + session.Plan;
        _open.Enabled = _valid && !_busy;
        _status.Text = problem ?? (session is not null ? "Licença ativa" :
            error == "sem sessão" ? "Informe sua chave de licença para começar." : "Sem licença válida: " + error);
    }

    private async Task RefreshStoredAsync()
    {
        try
        {
            if (_store.ReadKey(_client.Server) is not { } key) return;
            await _client.RefreshAsync(key, false);
            ShowSession();
        }
        catch (Exception e)
        {
            LauncherLog.Write("Renovação da sessão", e);
            ShowSession(e is LicenseDeniedException ? e.Message : null);
        }
    }

    private async Task ActivateAsync()
    {
        _activate.Enabled = false;
        string? problem = null;
        try { await _client.RefreshAsync(_key.Text, true); }
        catch (Exception e) when (e is LicenseDeniedException or ArgumentException) { problem = e.Message; }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { problem = "Servidor indisponível"; }
        catch (Exception e)
        {
            LauncherLog.Write("Ativação", e);
            problem = DiskSpace.IsFull(e) ? DiskSpace.Message : e.Message;
        }
        finally { _activate.Enabled = !_busy; }
        ShowSession(problem);
    }

    private void OpenBot()
    {
        ShowSession();
        if (!_valid) return;
        int pid = Process.GetCurrentProcess().Id;
        if (ClientInstance.BotOpen(pid)) { _status.Text = "O GuardiãoBot já está aberto."; return; }
        try
        {
            var start = new ProcessStartInfo(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, _settings.BotPath))) { UseShellExecute = false };
            start.ArgumentList.Add("--pid");
            start.ArgumentList.Add(pid.ToString());
            Process.Start(start)?.Dispose();
        }
        catch (Exception e)
        {
            LauncherLog.Write("Abrir o GuardiãoBot", e);
            _status.Text = "Não foi possível abrir o GuardiãoBot: " + e.Message;
            return;
        }
        if (_renewer is not null) return;
        _renewer = new SessionRenewer(_client, _store, _device, License.PublicKeyPem);
        _renewer.Start();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _activate.Enabled = _check.Enabled = !busy;
        _open.Enabled = _valid && !busy;
    }

    /// <summary>A retry first forgets the recorded failed release, as UpdateDownload's message promises.</summary>
    private async Task CheckUpdatesAsync(bool retry)
    {
        SetBusy(true);
        try
        {
            var failed = Path.Combine(_root, ".updates", "failed-release.txt");
            UpdateProtocol.CheckNoLinks(_root, failed);
            if (retry && File.Exists(failed)) File.Delete(failed);
            var prepared = await _updates.PrepareAsync(CancellationToken.None,
                new Progress<(string Message, int Percent)>(p => { _updateText.Text = p.Message; _bar.Value = p.Percent; }));
            if (prepared is null) _updateText.Text = $"O Launcher está atualizado (versão {ReleaseInfo.Current}).";
            else
            {
                _updateText.Text = $"Versão {prepared.Manifest.Version} pronta. Abrindo o instalador…";
                UpdateRuntime.StartHelper(_root, prepared.Directory);
                Close();
                return;
            }
        }
        catch (Exception e)
        {
            LauncherLog.Write("Atualização", e);
            _updateText.Text = DiskSpace.IsFull(e) ? DiskSpace.Message : e.Message;
        }
        SetBusy(false);
    }
}
