/*
 * Turns a button into a one-shot key recorder. A click sets a waiting flag, and the next
 * non-modifier key pressed while waiting is stored as its Keys name, which ends the capture and
 * raises KeyChanged. Refresh rebuilds the caption from the waiting flag and the stored key, so
 * every change of state goes through it. Losing focus cancels a pending capture.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Campo de captura de tecla: ao clicar fica esperando qualquer tecla; ao capturar, guarda o
// nome da Keys (ex.: "F5", ...), mostra como texto e sai do modo de espera.
internal sealed class KeyBox : GoldButton
{
    private bool _waiting;

    public event Action<string>? KeyChanged;

    public string Key
    {
        get => _key;
        // Setting Key from code cancels any capture but never raises KeyChanged.
        set { _key = value; _waiting = false; Refresh(); }
    }
    private string _key = "";

    public KeyBox()
    {
        Primary   = false;
        Width     = 80;
        Height    = 28;
        Font      = Theme.Font;
        Margin    = new Padding(6, 0, 3, 0);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor       = Theme.Edge;
        FlatAppearance.MouseOverBackColor = Theme.ButtonHover;
        BackColor = Theme.ButtonBack;
        ForeColor = Theme.Text;
        FillOverride   = ColorTranslator.FromHtml("#0C1720");
        BorderOverride = ThemeColors.Gold;

        Click     += (_, _) => { _waiting = true; Refresh(); };
        // The stored key stays unchanged; only the caption reverts.
        LostFocus += (_, _) => { if (_waiting) { _waiting = false; Refresh(); } };

        Refresh();
    }

    public override void Refresh()
    {
        Text = _waiting ? "aperte…" : (_key == "" ? "Set Key" : _key);
        base.Refresh();
    }

    // Faz Tab e as demais teclas irem para o handler abaixo em vez do fluxo padrão de foco.
    protected override bool IsInputKey(Keys keyData) => _waiting || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!_waiting) { base.OnKeyDown(e); return; }
        // Modificadores isolados (Shift/Ctrl/Alt) são ignorados — esperamos a tecla principal.
        if (e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu) return;
        bool clear = e.KeyCode is Keys.Back or Keys.Escape or Keys.Delete;
        // Only KeyCode is kept, so Ctrl+F5 is stored as "F5".
        _key = clear ? "" : e.KeyCode.ToString();
        _waiting = false;
        e.Handled = e.SuppressKeyPress = true;      // consome e sai do estado "esperando"
        Refresh();
        // Raised with "" when the binding was cleared.
        KeyChanged?.Invoke(_key);
    }
}
