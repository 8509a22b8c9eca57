/*
 * Edits the proxy host, the proxy mode and the auto-login flag held by StorageService. The
 * constructor copies the current values into the controls. Check tests a typed host without saving
 * it. OK normalises the host and writes only the settings that changed. While OK awaits, _busy
 * disables both buttons and cancels any attempt to close. The live proxy status is shown from Load
 * onward, pushed in by ProxyService.StatusChanged, and that subscription is removed in FormClosed.
 */
using System.ComponentModel;

namespace GARDAFEN;

/// <summary>Окно «Сервис → Настройки»: прокси (TCP 45002) и автоматический вход.</summary>
public class ProxySettingsForm : Form
{
    private readonly StorageService _service;
    /// <summary>
    /// True only while btnOk_Click awaits the save; it blocks a second OK click and any closing of
    /// the window.
    /// </summary>
    private bool _busy;

    private IContainer components;
    private Label lblHost;
    private TextBox txtHost;
    private Button btnCheck;
    private Label lblMode;
    private ComboBox cmbMode;
    private Label lblProxyStatus;
    private CheckBox chkAutoLogin;
    private Label lblResult;
    private Button btnOk;
    private Button btnCancel;
    private ToolTip toolTip1;

    /// <summary>Создаёт окно с текущими настройками прокси и автовхода.</summary>
    public ProxySettingsForm(StorageService service)
    {
        InitializeComponent();
        Icon = Program.AppIcon;
        _service = service;
        var proxy = service.Proxy;
        txtHost.Text = proxy.Host;
        // Items follow the enum order, so the index is the mode.
        cmbMode.Items.AddRange(Enum.GetValues(typeof(ProxyService.Mode)).Cast<ProxyService.Mode>()
            .Select(m => (object)ProxyService.ModeText(m)).ToArray());
        cmbMode.SelectedIndex = (int)proxy.CurrentMode;
        chkAutoLogin.Checked = service.AutoLoginEnabled;
    }

    /// <summary>Подписывается на состояние прокси, когда у окна уже есть дескриптор.</summary>
    private void ProxySettingsForm_Load(object? sender, EventArgs e)
    {
        // The current status is shown once before subscribing, so the label is filled even if no
        // change event ever arrives.
        ShowProxyStatus(_service.Proxy.Status);
        _service.Proxy.StatusChanged += OnProxyStatus;
    }

    /// <summary>ProxyService живёт дольше окна — подписка снимается при закрытии.</summary>
    private void ProxySettingsForm_FormClosed(object? sender, FormClosedEventArgs e)
        => _service.Proxy.StatusChanged -= OnProxyStatus;

    /// <summary>Состояние прокси приходит из фоновых потоков.</summary>
    private void OnProxyStatus(string text)
    {
        // BeginInvoke moves the text onto the UI thread. It throws InvalidOperationException when
        // the window handle is gone, for example when an event arrives after the window has
        // closed, and that update is then dropped.
        try { BeginInvoke(new Action(() => ShowProxyStatus(text))); }
        catch (InvalidOperationException) { }
    }

    private void ShowProxyStatus(string text) => lblProxyStatus.Text = "Состояние: " + text;

    /// <summary>Проверяет связь с введённым (ещё не сохранённым) прокси.</summary>
    private async void btnCheck_Click(object sender, EventArgs e)
    {
        string? host = Protocol.NormalizeProxyHost(txtHost.Text);
        if (host == null)
        {
            ShowResult("Укажите имя или IPv4-адрес прокси.", false);
            return;
        }
        // btnCheck stays disabled until the check returns, so only one check runs at a time.
        btnCheck.Enabled = false;
        ShowResult("Проверка…", true);
        var (ok, text) = await _service.Proxy.CheckAsync(host);
        // The window may have been closed during the check.
        if (IsDisposed) return;
        btnCheck.Enabled = true;
        ShowResult(text, ok);
    }

    /// <summary>Сохраняет и сразу применяет изменённые настройки.</summary>
    private async void btnOk_Click(object sender, EventArgs e)
    {
        if (_busy) return;
        // ProxyService stores the host as given, but a restart reads it through
        // NormalizeProxyHost, so the normalised form is what gets stored.
        string? host = Protocol.NormalizeProxyHost(txtHost.Text);
        if (host == null)
        {
            ShowResult("Укажите имя или IPv4-адрес прокси.", false);
            txtHost.Focus();
            return;
        }
        var mode = (ProxyService.Mode)cmbMode.SelectedIndex;
        var proxy = _service.Proxy;
        string? error = null;
        SetBusy(true);
        try
        {
            // Proxy settings are applied only when the host or mode differ, and if applying them
            // fails, auto-login is left unchanged. Auto-login is changed only when the checkbox
            // differs, and a non-null result from SetAutoLoginAsync is taken as the error text.
            if ((host != proxy.Host || mode != proxy.CurrentMode) && !await proxy.ApplySettingsAsync(host, mode))
                error = "Не удалось сохранить настройки прокси (см. журнал).";
            else if (chkAutoLogin.Checked != _service.AutoLoginEnabled)
                error = await _service.SetAutoLoginAsync(chkAutoLogin.Checked);
        }
        finally
        {
            // Because this runs in finally, the buttons and closing are re-enabled even when a
            // save throws.
            SetBusy(false);
        }
        // On failure the dialog stays open and shows the message so the user can retry;
        // DialogResult is set only when every change succeeded.
        if (error != null)
        {
            ShowResult(error, false);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private void ShowResult(string text, bool ok)
    {
        lblResult.ForeColor = ok ? SystemColors.ControlText : Color.Firebrick;
        lblResult.Text = text;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        btnOk.Enabled = btnCancel.Enabled = !busy;
        UseWaitCursor = busy;
    }

    /// <summary>Запрещает закрытие, пока настройки сохраняются.</summary>
    private void ProxySettingsForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_busy) e.Cancel = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        lblHost = new Label();
        txtHost = new TextBox();
        btnCheck = new Button();
        lblMode = new Label();
        cmbMode = new ComboBox();
        lblProxyStatus = new Label();
        chkAutoLogin = new CheckBox();
        lblResult = new Label();
        btnOk = new Button();
        btnCancel = new Button();
        toolTip1 = new ToolTip(components);
        SuspendLayout();
        //
        // lblHost
        //
        lblHost.Location = new Point(12, 15);
        lblHost.Name = "lblHost";
        lblHost.Size = new Size(100, 23);
        lblHost.TabIndex = 0;
        lblHost.Text = "Прокси:";
        //
        // txtHost
        //
        txtHost.Location = new Point(118, 12);
        txtHost.MaxLength = 253;
        txtHost.Name = "txtHost";
        txtHost.Size = new Size(167, 27);
        txtHost.TabIndex = 1;
        //
        // btnCheck
        //
        btnCheck.Location = new Point(291, 10);
        btnCheck.Name = "btnCheck";
        btnCheck.Size = new Size(97, 30);
        btnCheck.TabIndex = 2;
        btnCheck.Text = "Проверить";
        btnCheck.UseVisualStyleBackColor = true;
        btnCheck.Click += btnCheck_Click;
        //
        // lblMode
        //
        lblMode.Location = new Point(12, 51);
        lblMode.Name = "lblMode";
        lblMode.Size = new Size(100, 23);
        lblMode.TabIndex = 3;
        lblMode.Text = "Режим:";
        //
        // cmbMode
        //
        cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbMode.Location = new Point(118, 48);
        cmbMode.Name = "cmbMode";
        cmbMode.Size = new Size(270, 28);
        cmbMode.TabIndex = 4;
        //
        // lblProxyStatus
        //
        lblProxyStatus.Location = new Point(12, 84);
        lblProxyStatus.Name = "lblProxyStatus";
        lblProxyStatus.Size = new Size(376, 44);
        lblProxyStatus.TabIndex = 5;
        //
        // chkAutoLogin
        //
        chkAutoLogin.Location = new Point(12, 134);
        chkAutoLogin.Name = "chkAutoLogin";
        chkAutoLogin.Size = new Size(376, 24);
        chkAutoLogin.TabIndex = 6;
        chkAutoLogin.Text = "Входить автоматически (менее безопасно)";
        chkAutoLogin.UseVisualStyleBackColor = true;
        //
        // lblResult
        //
        lblResult.Location = new Point(12, 164);
        lblResult.Name = "lblResult";
        lblResult.Size = new Size(376, 44);
        lblResult.TabIndex = 7;
        //
        // btnOk
        //
        btnOk.Location = new Point(188, 214);
        btnOk.Name = "btnOk";
        btnOk.Size = new Size(97, 30);
        btnOk.TabIndex = 8;
        btnOk.Text = "OK";
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Click += btnOk_Click;
        //
        // btnCancel
        //
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(291, 214);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(97, 30);
        btnCancel.TabIndex = 9;
        btnCancel.Text = "Отмена";
        btnCancel.UseVisualStyleBackColor = true;
        //
        // ProxySettingsForm
        //
        AcceptButton = btnOk;
        AutoScaleDimensions = new SizeF(8f, 20f);
        // Not scaled by font: 8x20 is Segoe UI 9 at 120 dpi, and the much smaller net48 default font would
        // shrink the 30 px buttons below the height at which Mono still draws their text.
        AutoScaleMode = AutoScaleMode.None;
        CancelButton = btnCancel;
        ClientSize = new Size(400, 256);
        toolTip1.SetToolTip(txtHost, "Имя или IPv4-адрес прокси-сервера (TCP 45002), через который узел доступен, если его порт 45001 закрыт извне.");
        toolTip1.SetToolTip(btnCheck, "Проверяет соединение с введённым прокси; настройки при этом не сохраняются.");
        toolTip1.SetToolTip(cmbMode, "«не использовать» — прокси не используется совсем, в том числе для исходящих соединений.\n" +
            "«всегда» — узел всегда регистрируется на прокси.\n" +
            "«автоматически» — только если порт 45001 недоступен извне (проверяется каждые 30 минут).");
        toolTip1.SetToolTip(chkAutoLogin, "Ключи хранятся под защитой Windows (DPAPI), и пароль при запуске не запрашивается. " +
            "При включённом автовходе обновления ДСХД устанавливаются без подтверждения.");
        Controls.Add(btnCancel);
        Controls.Add(btnOk);
        Controls.Add(lblResult);
        Controls.Add(chkAutoLogin);
        Controls.Add(lblProxyStatus);
        Controls.Add(cmbMode);
        Controls.Add(lblMode);
        Controls.Add(btnCheck);
        Controls.Add(txtHost);
        Controls.Add(lblHost);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "ProxySettingsForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "ДСХД — настройки";
        Load += ProxySettingsForm_Load;
        FormClosing += ProxySettingsForm_FormClosing;
        FormClosed += ProxySettingsForm_FormClosed;
        ResumeLayout(false);
        PerformLayout();
    }
}
