/*
 * Runs the local sign-in dialog: on first run it registers a user through
 * StorageService.RegisterAsync, and otherwise it signs in through LoginAsync. The constructor
 * picks the mode and adjusts the layout. btnOk_Click checks the input, locks the form with
 * SetBusy, awaits the service, and on success optionally turns on automatic login before closing
 * with DialogResult.OK. The key file chosen with btnKeyFile is only passed on during registration.
 * While a call is running, the FormClosing handler keeps the window open.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;

namespace GARDAFEN;

/// <summary>Окно входа в ПО и локальной регистрации пользователя.</summary>
public class LoginForm : Form
{
    /// <summary>Минимальная длина пароля при регистрации.</summary>
    private const int MinPasswordLength = 8;

    private readonly StorageService _service;
    private readonly bool _firstRun;
    private readonly long _hddSpaceMb;

    private bool _busy;
    private string? _keyFile;

    private IContainer components;
    private Label lblTitle;
    private Label lblLogin;
    private TextBox txtLogin;
    private Label lblPassword;
    private TextBox txtPassword;
    private Label lblConfirm;
    private TextBox txtConfirm;
    private Label lblStatus;
    private Button btnOk;
    private Button btnCancel;
    private Button btnKeyFile;
    private CheckBox chkAutoLogin;
    private ToolTip toolTip1;

    /// <summary>Конструктор формы для дизайнера Windows Forms.</summary>
    public LoginForm()
    {
        InitializeComponent();
        Icon = Program.AppIcon;
    }

    /// <summary>Создаёт форму входа или регистрации.</summary>
    /// <param name="firstRun">Признак первого запуска.</param>
    /// <param name="hddSpaceMb">выделяемое HDD-пространство (МБ) — передаётся при регистрации.</param>
    public LoginForm(StorageService service, bool firstRun, long hddSpaceMb)
    {
        InitializeComponent();
        Icon = Program.AppIcon;
        _service = service;
        _firstRun = firstRun;
        _hddSpaceMb = hddSpaceMb;

        if (firstRun)
        {
            Text = "ДСХД — локальная регистрация";
            lblTitle.Text = "Локальная регистрация: задайте логин и пароль.\n" +
                            "Внимание: пароль нельзя восстановить или сменить.";
            btnOk.Text = "Зарегистрироваться";
            // Widens the button for the longer caption: 97 * 160 / 97 = 160 px, so the Left
            // becomes 291 - 160 - 6 = 125, leaving a 6 px gap before Cancel.
            btnOk.Width = btnCancel.Width * 160 / 97;
            btnOk.Left = btnCancel.Left - btnOk.Width - 6;
            btnKeyFile.Visible = true;
        }
        else
        {
            Text = "ДСХД — вход";
            lblTitle.Text = "Вход в ПО: введите логин и пароль.";
            btnOk.Text = "Войти";
            lblConfirm.Visible = false;
            txtConfirm.Visible = false;
            // The confirm row is hidden, so everything below it moves up by one row: 129 - 96 = 33
            // px, and the client height goes from 282 to 249.
            int delta = lblConfirm.Top - lblPassword.Top;
            chkAutoLogin.Top -= delta;
            lblStatus.Top -= delta;
            btnOk.Top -= delta;
            btnCancel.Top -= delta;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height - delta);
        }
    }

    /// <summary>Проверяет данные и выполняет вход или регистрацию.</summary>
    private async void btnOk_Click(object sender, EventArgs e)
    {
        // The handler is async void, so this stops a second click from starting another call while
        // one is being awaited.
        if (_busy) return;
        string login = txtLogin.Text.Trim();
        string password = txtPassword.Text;

        if (login.Length == 0)
        {
            ShowError("Введите логин.", txtLogin);
            return;
        }
        // Registration requires at least MinPasswordLength characters, while login only rejects an
        // empty password.
        if (_firstRun && password.Length < MinPasswordLength)
        {
            ShowError($"Пароль должен быть не короче {MinPasswordLength} символов.", txtPassword);
            return;
        }
        if (!_firstRun && password.Length == 0)
        {
            ShowError("Введите пароль.", txtPassword);
            return;
        }
        if (_firstRun && password != txtConfirm.Text)
        {
            ShowError("Пароли не совпадают.", txtConfirm);
            return;
        }

        SetBusy(true);
        string? error;
        string? autoError = null;
        try
        {
            error = _firstRun
                ? await _service.RegisterAsync(login, password, _hddSpaceMb, _keyFile)
                : await _service.LoginAsync(login, password);
            // Automatic login is only requested after a successful sign-in. If it fails, the
            // sign-in still counts and only a warning is shown.
            if (error == null && chkAutoLogin.Checked)
                autoError = await _service.SetAutoLoginAsync(true);
        }
        finally
        {
            // Runs even if the service throws, so the controls are always unlocked again.
            SetBusy(false);
        }

        if (error == null)
        {
            if (autoError != null)
                MessageBox.Show(this, autoError + "\n\nВход выполнен без автоматического входа.",
                    "ДСХД — автоматический вход", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            // Both password fields are cleared after a failure, so the user must type them again.
            txtPassword.Clear();
            txtConfirm.Clear();
            ShowError(error, txtPassword);
        }
    }

    /// <summary>Выбор и сброс файла резервной копии ключа.</summary>
    private void btnKeyFile_Click(object sender, EventArgs e)
    {
        // The button works as a toggle: a second click drops the chosen file and restores the
        // caption.
        if (_keyFile != null)
        {
            _keyFile = null;
            btnKeyFile.Text = "Файл ключа…";
            lblStatus.Text = "";
            return;
        }
        using var dialog = new OpenFileDialog
        {
            Title = "Резервная копия ключа электронной подписи",
            Filter = "Ключ ДСХД (*.key)|*.key|Все файлы (*.*)|*.*"
        };
        // If the dialog is cancelled, _keyFile stays null and registration runs without a key
        // file.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _keyFile = dialog.FileName;
        btnKeyFile.Text = "Без файла";
        lblStatus.ForeColor = SystemColors.ControlText;
        lblStatus.Text = "Ключ будет восстановлен из " + Path.GetFileName(_keyFile);
    }

    /// <summary>Показывает ошибку и возвращает фокус на поле.</summary>
    private void ShowError(string text, Control focus)
    {
        lblStatus.ForeColor = Color.Firebrick;
        lblStatus.Text = text;
        focus.Focus();
    }

    /// <summary>Блокирует ввод во время записи в БД и хеширования пароля.</summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        // A single chained assignment enables or disables every input together.
        txtLogin.Enabled = txtPassword.Enabled = txtConfirm.Enabled = btnOk.Enabled = btnCancel.Enabled =
            btnKeyFile.Enabled = chkAutoLogin.Enabled = !busy;
        UseWaitCursor = busy;
        if (busy)
        {
            lblStatus.ForeColor = SystemColors.ControlText;
            lblStatus.Text = "Вычисление ключа шифрования…";
        }
    }

    /// <summary>Запрещает закрытие формы во время входа.</summary>
    private void LoginForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Blocks closing by the title-bar button or Alt+F4 while the service call is running.
        // Cancel is already disabled then.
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
        lblTitle = new Label();
        lblLogin = new Label();
        txtLogin = new TextBox();
        lblPassword = new Label();
        txtPassword = new TextBox();
        lblConfirm = new Label();
        txtConfirm = new TextBox();
        lblStatus = new Label();
        btnOk = new Button();
        btnCancel = new Button();
        btnKeyFile = new Button();
        chkAutoLogin = new CheckBox();
        SuspendLayout();
        //
        // lblTitle
        //
        lblTitle.Location = new Point(12, 9);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(376, 44);
        lblTitle.TabIndex = 0;
        lblTitle.Text = "Вход в ДСХД";
        //
        // lblLogin
        //
        lblLogin.Location = new Point(12, 63);
        lblLogin.Name = "lblLogin";
        lblLogin.Size = new Size(130, 23);
        lblLogin.TabIndex = 1;
        lblLogin.Text = "Логин:";
        //
        // txtLogin
        //
        txtLogin.Location = new Point(148, 60);
        txtLogin.MaxLength = 64;
        txtLogin.Name = "txtLogin";
        txtLogin.Size = new Size(240, 27);
        txtLogin.TabIndex = 2;
        //
        // lblPassword
        //
        lblPassword.Location = new Point(12, 96);
        lblPassword.Name = "lblPassword";
        lblPassword.Size = new Size(130, 23);
        lblPassword.TabIndex = 3;
        lblPassword.Text = "Пароль:";
        //
        // txtPassword
        //
        txtPassword.Location = new Point(148, 93);
        txtPassword.MaxLength = 256;
        txtPassword.Name = "txtPassword";
        txtPassword.Size = new Size(240, 27);
        txtPassword.TabIndex = 4;
        txtPassword.UseSystemPasswordChar = true;
        //
        // lblConfirm
        //
        lblConfirm.Location = new Point(12, 129);
        lblConfirm.Name = "lblConfirm";
        lblConfirm.Size = new Size(130, 23);
        lblConfirm.TabIndex = 5;
        lblConfirm.Text = "Повтор пароля:";
        //
        // txtConfirm
        //
        txtConfirm.Location = new Point(148, 126);
        txtConfirm.MaxLength = 256;
        txtConfirm.Name = "txtConfirm";
        txtConfirm.Size = new Size(240, 27);
        txtConfirm.TabIndex = 6;
        txtConfirm.UseSystemPasswordChar = true;
        //
        // chkAutoLogin
        //
        chkAutoLogin.Location = new Point(12, 160);
        chkAutoLogin.Name = "chkAutoLogin";
        chkAutoLogin.Size = new Size(376, 24);
        chkAutoLogin.TabIndex = 11;
        chkAutoLogin.Text = "Входить автоматически (менее безопасно)";
        chkAutoLogin.UseVisualStyleBackColor = true;
        //
        // lblStatus
        //
        lblStatus.ForeColor = Color.Firebrick;
        lblStatus.Location = new Point(12, 190);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(376, 44);
        lblStatus.TabIndex = 7;
        //
        // btnOk
        //
        btnOk.Location = new Point(188, 240);
        btnOk.Name = "btnOk";
        btnOk.Size = new Size(97, 30);
        btnOk.TabIndex = 8;
        btnOk.Text = "Войти";
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Click += btnOk_Click;
        //
        // btnCancel
        //
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(291, 240);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(97, 30);
        btnCancel.TabIndex = 9;
        btnCancel.Text = "Отмена";
        btnCancel.UseVisualStyleBackColor = true;
        //
        // btnKeyFile
        //
        btnKeyFile.Location = new Point(12, 240);
        btnKeyFile.Name = "btnKeyFile";
        btnKeyFile.Size = new Size(107, 30);
        btnKeyFile.TabIndex = 10;
        btnKeyFile.Text = "Файл ключа…";
        btnKeyFile.UseVisualStyleBackColor = true;
        btnKeyFile.Visible = false;
        btnKeyFile.Click += btnKeyFile_Click;
        //
        // LoginForm
        //
        AcceptButton = btnOk;
        AutoScaleDimensions = new SizeF(8f, 20f);
        // Not scaled by font: 8x20 is Segoe UI 9 at 120 dpi, and the much smaller net48 default font would
        // shrink the 30 px buttons below the height at which Mono still draws their text.
        AutoScaleMode = AutoScaleMode.None;
        CancelButton = btnCancel;
        ClientSize = new Size(400, 282);
        toolTip1 = new ToolTip(components);
        toolTip1.SetToolTip(btnOk, "Входит в ДСХД с указанными логином и паролем. При первом запуске создаёт учётную запись (нужен повтор пароля).");
        toolTip1.SetToolTip(btnCancel, "Закрывает окно входа без входа в ДСХД.");
        toolTip1.SetToolTip(btnKeyFile, "Восстановление после потери БД: выберите сохранённую резервную копию ключа (.key), чтобы сохранить право удалять ранее размещённые файлы. Повторное нажатие отменяет выбор.");
        toolTip1.SetToolTip(chkAutoLogin, "После входа ключи сохраняются под защитой Windows (DPAPI), и при следующих запусках пароль не запрашивается. Любой, кто работает в этой учётной записи Windows, сможет войти в ДСХД. Отключается в «Сервис → Настройки».");
        Controls.Add(chkAutoLogin);
        Controls.Add(btnKeyFile);
        Controls.Add(btnCancel);
        Controls.Add(btnOk);
        Controls.Add(lblStatus);
        Controls.Add(txtConfirm);
        Controls.Add(lblConfirm);
        Controls.Add(txtPassword);
        Controls.Add(lblPassword);
        Controls.Add(txtLogin);
        Controls.Add(lblLogin);
        Controls.Add(lblTitle);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "LoginForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "ДСХД — вход";
        FormClosing += LoginForm_FormClosing;
        ResumeLayout(false);
        PerformLayout();
    }
}
