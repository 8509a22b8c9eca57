/*
 * Borderless, always-on-top startup window showing the application icon, a fixed title and a stage
 * line. The caller updates the stage line through SetStage between its startup steps on the UI
 * thread.
 */
namespace GARDAFEN;

/// <summary>Заставка на время запуска: название, версия и текущий этап.</summary>
public class SplashForm : Form
{
    private PictureBox picIcon;
    private Label lblTitle;
    private Label lblStage;

    /// <summary>Создаёт заставку.</summary>
    public SplashForm()
    {
        InitializeComponent();
        Icon = Program.AppIcon;
        picIcon.Image = Program.AppIcon.ToBitmap();
    }

    /// <summary>Показывает этап запуска.</summary>
    public void SetStage(string stage)
    {
        lblStage.Text = stage;
        // Repaints now: the UI thread goes straight on to the stage's work.
        lblStage.Update();
    }

    private void InitializeComponent()
    {
        picIcon = new PictureBox();
        lblTitle = new Label();
        lblStage = new Label();
        SuspendLayout();
        //
        // picIcon
        //
        picIcon.Location = new Point(16, 16);
        picIcon.Name = "picIcon";
        picIcon.Size = new Size(48, 48);
        picIcon.SizeMode = PictureBoxSizeMode.Zoom;
        picIcon.TabStop = false;
        //
        // lblTitle
        //
        lblTitle.Font = new Font(Font.FontFamily, 16f, FontStyle.Bold);
        lblTitle.Location = new Point(76, 16);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(300, 48);
        lblTitle.Text = "ДСХД v1.5.7";
        lblTitle.TextAlign = ContentAlignment.MiddleLeft;
        //
        // lblStage
        //
        lblStage.Location = new Point(16, 80);
        lblStage.Name = "lblStage";
        lblStage.Size = new Size(360, 24);
        lblStage.Text = "Запуск…";
        //
        // SplashForm
        //
        AutoScaleDimensions = new SizeF(8f, 20f);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = SystemColors.Window;
        ClientSize = new Size(392, 120);
        Controls.Add(lblStage);
        Controls.Add(lblTitle);
        Controls.Add(picIcon);
        ControlBox = false;
        FormBorderStyle = FormBorderStyle.None;
        Name = "SplashForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "ДСХД";
        TopMost = true;
        ResumeLayout(false);
    }
}
