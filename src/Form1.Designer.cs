using System.ComponentModel;

namespace GARDAFEN;

public partial class Form1
{

#pragma warning disable IDE0044

    private TabControl tabMain = null!;
    private TabPage tabHome = null!;
    private TabPage tabTech = null!;
    private TabControl tabTechSub = null!;
    private TabPage tabTechFiles = null!;
    private TabPage tabTechNodes = null!;
    private TabPage tabTechTables = null!;
    private TabPage tabTechLog = null!;
    private TableLayoutPanel tlpHome = null!;
    private TableLayoutPanel tlpHomeSettings = null!;
    private TableLayoutPanel tlpHomeBottom = null!;
    private Panel pnlHomeHeader = null!;
    private Label lblHomeTitle = null!;
    private Label lblHomeServer = null!;
    private Label lblHomeInternet = null!;
    private Label lblHomeSummary = null!;
    private Label lblHomeReliability = null!;
    private Panel pnlHomeUpdate = null!;
    private Label lblHomeUpdate = null!;
    private Button btnHomeUpdate = null!;
    private Panel pnlHomeFirst = null!;
    private Label lblFirstTitle = null!;
    private Label lblStepKey = null!;
    private Label lblStepNode = null!;
    private Label lblStepFile = null!;
    private Label lblPortHint = null!;
    private GroupBox grpHomeFiles = null!;
    private ListView lvHomeFiles = null!;
    private Button btnHomeAddFiles = null!;
    private Button btnHomeFind = null!;
    private Button btnHomeDelete = null!;
    private Button btnHomeVerify = null!;
    private LinkLabel lnkHomeOpenFolder = null!;
    private LinkLabel lnkHomeUpnp = null!;
    private GroupBox grpHomeSpace = null!;
    private Label lblHomeSpace = null!;
    private TrackBar trkHomeSpace = null!;
    private Label lblHomeQuota = null!;
    private Label lblHomeSpaceHint = null!;
    private GroupBox grpHomeNet = null!;
    private Label lblHomeNetInfo = null!;
    private TextBox txtHomeNode = null!;
    private Button btnHomeAddNode = null!;
    private Button btnHomePing = null!;
    private GroupBox grpHomeKey = null!;
    private Label lblHomeKey = null!;
    private Button btnHomeKeyBackup = null!;
    private GroupBox grpHomeActivity = null!;
    private Label lblHomeActivity = null!;
    private ProgressBar prgHomeActivity = null!;
    private GroupBox grpHomeEvents = null!;
    private LinkLabel lnkHomeLog = null!;
    private ListBox lstHomeEvents = null!;
    private ComboBox cboRSCode = null!;
    private Label label8 = null!;
    private Button btnDeleteFiles = null!;
    private Button btnAddFiles = null!;
    private ListView lvSaveFiles = null!;
    private Label label6 = null!;
    private Label lblPerechen = null!;
    private Button btnSearch = null!;
    private Button btnKeyBackup = null!;
    private Label label5 = null!;
    private Label lblRemoteQuota = null!;
    private StatusStrip statusStrip1 = null!;
    private MenuStrip menuStrip1 = null!;
    private ToolStripStatusLabel lblServerStatus = null!;
    private ToolStripStatusLabel lblInternet = null!;
    private ToolStripStatusLabel lblActivity = null!;
    private ToolStripProgressBar prgActivity = null!;
    private ToolStripStatusLabel lblSummary = null!;
    private System.Windows.Forms.Timer timerUptimeAnalysis = null!;
    private System.Windows.Forms.Timer timerHourCheck = null!;
    private System.Windows.Forms.Timer timerReserve = null!;
    private System.Windows.Forms.Timer timerPlacement = null!;
    private System.Windows.Forms.Timer timerVerification = null!;
    private System.Windows.Forms.Timer timerControl = null!;
    private System.Windows.Forms.Timer timerRestore = null!;
    private System.Windows.Forms.Timer timerHostExchange = null!;
    private Label label1 = null!;
    private Label label2 = null!;
    private Label label3 = null!;
    private Label label4 = null!;
    private Label label7 = null!;
    private TextBox txtLog1 = null!;
    private ComboBox cboLogFilter = null!;
    private NumericUpDown nudStorageMb = null!;
    private Button btnVerif = null!;
    private Button btnHourCheck = null!;
    private Button btnRepIndex = null!;
    private Button btnEtalon = null!;
    private Button btnPing = null!;
    private Button btnAddHost = null!;
    private Button btnRefresh = null!;
    private ToolTip toolTip1 = null!;
    private TextBox txtBoxNewIP = null!;
    private DataGridView dgvUptime = null!;
    private DataGridView dgvSaved_data = null!;
    private DataGridView dgvSettings = null!;
    private DataGridView dgvTopo = null!;
    private DataGridView dgvActual_files = null!;
    private DataGridView dgvTasks = null!;
    private Label lblTasks = null!;

    private async void cboRSCode_SelectedIndexChanged(object? sender, EventArgs e)
    {
        StorageService.RsProfile? profile = cboRSCode.SelectedItem as StorageService.RsProfile;
        if (profile == null || profile.Id == _service.RsProfileId)
            return;
        _service.RsProfileId = profile.Id;
        Log($"Профиль избыточного кодирования для новых файлов: {profile} (rs_profile_id = {profile.Id}, n = {profile.N}, k = {profile.K})");
        await _service.Db.SetRsProfileAsync(profile.Id);
    }
}
