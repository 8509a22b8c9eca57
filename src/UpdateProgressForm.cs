namespace GARDAFEN;

/// <summary>Окно хода загрузки и установки обновления.</summary>
public class UpdateProgressForm : Form
{
    private bool _canClose;
    private bool _failed;

    private Label lblStatus;
    private ProgressBar progress;
    private Button btnClose;

    /// <summary>Создаёт окно обновления.</summary>
    public UpdateProgressForm()
    {
        InitializeComponent();
        Icon = Program.AppIcon;
    }

    /// <summary>
    /// Показывает текст и процент 0…100; процент меньше нуля — ошибка. Можно вызывать из любого потока;
    /// до создания окна и после его закрытия вызов пропускается.
    /// </summary>
    public void Report(string text, int percent)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            // The window may close between the check and the call; the report is then dropped.
            try { BeginInvoke(new Action(() => Report(text, percent))); }
            catch (InvalidOperationException) { }
            return;
        }
        _failed = percent < 0;
        lblStatus.ForeColor = _failed ? Color.Firebrick : SystemColors.ControlText;
        lblStatus.Text = text;
        if (!_failed) progress.Value = Math.Min(percent, 100);
    }

    /// <summary>
    /// Разрешает закрытие: после успеха закрывает окно сразу (автообновление идёт без участия
    /// пользователя), после ошибки показывает кнопку «Закрыть».
    /// </summary>
    public void AllowClose()
    {
        _canClose = true;
        if (_failed) btnClose.Visible = true;
        else DialogResult = DialogResult.OK;   // closes the modal window and tells the caller to restart
    }

    /// <summary>Пока обновление идёт, пользователь не может закрыть окно.</summary>
    private void UpdateProgressForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only the user's own close waits; owner, application and system closes always pass, since
        // the main form cannot close while this one is open.
        if (e.CloseReason == CloseReason.UserClosing && !_canClose) e.Cancel = true;
    }

    private void InitializeComponent()
    {
        lblStatus = new Label();
        progress = new ProgressBar();
        btnClose = new Button();
        SuspendLayout();
        //
        // lblStatus
        //
        lblStatus.Location = new Point(12, 12);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(376, 44);
        lblStatus.TabIndex = 0;
        lblStatus.Text = "Подготовка обновления…";
        //
        // progress
        //
        progress.Location = new Point(12, 62);
        progress.Name = "progress";
        progress.Size = new Size(376, 23);
        progress.TabIndex = 1;
        //
        // btnClose
        //
        btnClose.Location = new Point(291, 96);
        btnClose.Name = "btnClose";
        btnClose.Size = new Size(97, 30);
        btnClose.TabIndex = 2;
        btnClose.Text = "Закрыть";
        btnClose.UseVisualStyleBackColor = true;
        btnClose.Visible = false;
        btnClose.Click += (_, _) => Close();
        //
        // UpdateProgressForm
        //
        ClientSize = new Size(400, 138);
        Controls.Add(btnClose);
        Controls.Add(progress);
        Controls.Add(lblStatus);
        ControlBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "UpdateProgressForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "ДСХД — обновление";
        FormClosing += UpdateProgressForm_FormClosing;
        ResumeLayout(false);
    }
}
