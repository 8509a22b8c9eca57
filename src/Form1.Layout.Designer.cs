namespace GARDAFEN
{
    public partial class Form1 : global::System.Windows.Forms.Form
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private global::System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new global::System.ComponentModel.Container();
            this.timerUptimeAnalysis = new global::System.Windows.Forms.Timer(components);
            this.timerHourCheck = new global::System.Windows.Forms.Timer(components);
            this.timerReserve = new global::System.Windows.Forms.Timer(components);
            this.timerPlacement = new global::System.Windows.Forms.Timer(components);
            this.timerVerification = new global::System.Windows.Forms.Timer(components);
            this.timerControl = new global::System.Windows.Forms.Timer(components);
            this.timerRestore = new global::System.Windows.Forms.Timer(components);
            this.timerHostExchange = new global::System.Windows.Forms.Timer(components);
            this.toolTip1 = new global::System.Windows.Forms.ToolTip(components);
            this.dgvTopo = new global::System.Windows.Forms.DataGridView();
            this.dgvUptime = new global::System.Windows.Forms.DataGridView();
            this.dgvSaved_data = new global::System.Windows.Forms.DataGridView();
            this.dgvSettings = new global::System.Windows.Forms.DataGridView();
            this.dgvActual_files = new global::System.Windows.Forms.DataGridView();
            this.dgvTasks = new global::System.Windows.Forms.DataGridView();
            this.lblTasks = new global::System.Windows.Forms.Label();
            this.cboLogFilter = new global::System.Windows.Forms.ComboBox();
            this.label7 = new global::System.Windows.Forms.Label();
            this.txtBoxNewIP = new global::System.Windows.Forms.TextBox();
            this.btnAddHost = new global::System.Windows.Forms.Button();
            this.btnRefresh = new global::System.Windows.Forms.Button();
            this.btnPing = new global::System.Windows.Forms.Button();
            this.btnEtalon = new global::System.Windows.Forms.Button();
            this.btnRepIndex = new global::System.Windows.Forms.Button();
            this.btnHourCheck = new global::System.Windows.Forms.Button();
            this.btnVerif = new global::System.Windows.Forms.Button();
            this.nudStorageMb = new global::System.Windows.Forms.NumericUpDown();
            this.txtLog1 = new global::System.Windows.Forms.TextBox();
            this.label1 = new global::System.Windows.Forms.Label();
            this.label2 = new global::System.Windows.Forms.Label();
            this.label3 = new global::System.Windows.Forms.Label();
            this.label4 = new global::System.Windows.Forms.Label();
            this.label5 = new global::System.Windows.Forms.Label();
            this.lblRemoteQuota = new global::System.Windows.Forms.Label();
            this.statusStrip1 = new global::System.Windows.Forms.StatusStrip();
            this.menuStrip1 = new global::System.Windows.Forms.MenuStrip();
            this.lblServerStatus = new global::System.Windows.Forms.ToolStripStatusLabel();
            this.lblInternet = new global::System.Windows.Forms.ToolStripStatusLabel();
            this.lblSummary = new global::System.Windows.Forms.ToolStripStatusLabel();
            this.lblActivity = new global::System.Windows.Forms.ToolStripStatusLabel();
            this.prgActivity = new global::System.Windows.Forms.ToolStripProgressBar();
            this.btnSearch = new global::System.Windows.Forms.Button();
            this.btnKeyBackup = new global::System.Windows.Forms.Button();
            this.lblPerechen = new global::System.Windows.Forms.Label();
            this.lvSaveFiles = new global::System.Windows.Forms.ListView();
            this.label6 = new global::System.Windows.Forms.Label();
            this.btnDeleteFiles = new global::System.Windows.Forms.Button();
            this.btnAddFiles = new global::System.Windows.Forms.Button();
            this.cboRSCode = new global::System.Windows.Forms.ComboBox();
            this.label8 = new global::System.Windows.Forms.Label();
            // Главное окно в две вкладки
            this.tabMain = new global::System.Windows.Forms.TabControl();
            this.tabHome = new global::System.Windows.Forms.TabPage();
            this.tlpHome = new global::System.Windows.Forms.TableLayoutPanel();
            this.pnlHomeHeader = new global::System.Windows.Forms.Panel();
            this.lblHomeTitle = new global::System.Windows.Forms.Label();
            this.lblHomeReliability = new global::System.Windows.Forms.Label();
            this.lblHomeServer = new global::System.Windows.Forms.Label();
            this.lblHomeInternet = new global::System.Windows.Forms.Label();
            this.lblHomeSummary = new global::System.Windows.Forms.Label();
            this.pnlHomeUpdate = new global::System.Windows.Forms.Panel();
            this.lblHomeUpdate = new global::System.Windows.Forms.Label();
            this.btnHomeUpdate = new global::System.Windows.Forms.Button();
            this.pnlHomeFirst = new global::System.Windows.Forms.Panel();
            this.lblFirstTitle = new global::System.Windows.Forms.Label();
            this.lblStepKey = new global::System.Windows.Forms.Label();
            this.lblStepNode = new global::System.Windows.Forms.Label();
            this.lblStepFile = new global::System.Windows.Forms.Label();
            this.lblPortHint = new global::System.Windows.Forms.Label();
            this.grpHomeFiles = new global::System.Windows.Forms.GroupBox();
            this.lvHomeFiles = new global::System.Windows.Forms.ListView();
            this.btnHomeAddFiles = new global::System.Windows.Forms.Button();
            this.btnHomeFind = new global::System.Windows.Forms.Button();
            this.btnHomeDelete = new global::System.Windows.Forms.Button();
            this.btnHomeVerify = new global::System.Windows.Forms.Button();
            this.lnkHomeOpenFolder = new global::System.Windows.Forms.LinkLabel();
            this.lnkHomeUpnp = new global::System.Windows.Forms.LinkLabel();
            this.tlpHomeSettings = new global::System.Windows.Forms.TableLayoutPanel();
            this.grpHomeSpace = new global::System.Windows.Forms.GroupBox();
            this.lblHomeSpace = new global::System.Windows.Forms.Label();
            this.trkHomeSpace = new global::System.Windows.Forms.TrackBar();
            this.lblHomeQuota = new global::System.Windows.Forms.Label();
            this.lblHomeSpaceHint = new global::System.Windows.Forms.Label();
            this.grpHomeNet = new global::System.Windows.Forms.GroupBox();
            this.lblHomeNetInfo = new global::System.Windows.Forms.Label();
            this.txtHomeNode = new global::System.Windows.Forms.TextBox();
            this.btnHomeAddNode = new global::System.Windows.Forms.Button();
            this.btnHomePing = new global::System.Windows.Forms.Button();
            this.grpHomeKey = new global::System.Windows.Forms.GroupBox();
            this.lblHomeKey = new global::System.Windows.Forms.Label();
            this.btnHomeKeyBackup = new global::System.Windows.Forms.Button();
            this.tlpHomeBottom = new global::System.Windows.Forms.TableLayoutPanel();
            this.grpHomeActivity = new global::System.Windows.Forms.GroupBox();
            this.lblHomeActivity = new global::System.Windows.Forms.Label();
            this.prgHomeActivity = new global::System.Windows.Forms.ProgressBar();
            this.grpHomeEvents = new global::System.Windows.Forms.GroupBox();
            this.lnkHomeLog = new global::System.Windows.Forms.LinkLabel();
            this.lstHomeEvents = new global::System.Windows.Forms.ListBox();
            this.tabTech = new global::System.Windows.Forms.TabPage();
            this.tabTechSub = new global::System.Windows.Forms.TabControl();
            this.tabTechFiles = new global::System.Windows.Forms.TabPage();
            this.tabTechNodes = new global::System.Windows.Forms.TabPage();
            this.tabTechTables = new global::System.Windows.Forms.TabPage();
            this.tabTechLog = new global::System.Windows.Forms.TabPage();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvTopo).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvUptime).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvSaved_data).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvSettings).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvActual_files).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvTasks).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)this.nudStorageMb).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)this.trkHomeSpace).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.tabMain.SuspendLayout();
            this.tabHome.SuspendLayout();
            this.tlpHome.SuspendLayout();
            this.pnlHomeHeader.SuspendLayout();
            this.pnlHomeUpdate.SuspendLayout();
            this.pnlHomeFirst.SuspendLayout();
            this.grpHomeFiles.SuspendLayout();
            this.tlpHomeSettings.SuspendLayout();
            this.grpHomeSpace.SuspendLayout();
            this.grpHomeNet.SuspendLayout();
            this.grpHomeKey.SuspendLayout();
            this.tlpHomeBottom.SuspendLayout();
            this.grpHomeActivity.SuspendLayout();
            this.grpHomeEvents.SuspendLayout();
            this.tabTech.SuspendLayout();
            this.tabTechSub.SuspendLayout();
            this.tabTechFiles.SuspendLayout();
            this.tabTechNodes.SuspendLayout();
            this.tabTechTables.SuspendLayout();
            this.tabTechLog.SuspendLayout();
            base.SuspendLayout();
            // 
            // timerUptimeAnalysis
            // 
            this.timerUptimeAnalysis.Interval = 3600000;
            this.timerUptimeAnalysis.Tick += new global::System.EventHandler(this.timerUptimeAnalysis_Tick);
            // 
            // timerHourCheck
            // 
            this.timerHourCheck.Interval = 3600000;
            this.timerHourCheck.Tick += new global::System.EventHandler(this.timerHourCheck_Tick);
            // 
            // timerReserve
            // 
            this.timerReserve.Interval = 20000;
            this.timerReserve.Tick += new global::System.EventHandler(this.timerReserve_Tick);
            // 
            // timerPlacement
            // 
            this.timerPlacement.Interval = 60000;
            this.timerPlacement.Tick += new global::System.EventHandler(this.timerPlacement_Tick);
            // 
            // timerVerification
            // 
            this.timerVerification.Interval = 2400000;
            this.timerVerification.Tick += new global::System.EventHandler(this.timerVerification_Tick);
            // 
            // timerControl
            // 
            this.timerControl.Interval = 3600000;
            this.timerControl.Tick += new global::System.EventHandler(this.timerControl_Tick);
            // 
            // timerRestore
            // 
            this.timerRestore.Interval = 60000;
            this.timerRestore.Tick += new global::System.EventHandler(this.timerRestore_Tick);
            // 
            // timerHostExchange
            // 
            this.timerHostExchange.Interval = 5000;
            this.timerHostExchange.Tick += new global::System.EventHandler(this.timerHostExchange_Tick);
            // 
            // tabMain — оболочка окна: две вкладки
            // 
            this.tabMain.Controls.Add(this.tabHome);
            this.tabMain.Controls.Add(this.tabTech);
            this.tabMain.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.tabMain.Location = new global::System.Drawing.Point(0, 0);
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.Size = new global::System.Drawing.Size(784, 539);
            this.tabMain.TabIndex = 0;
            // 
            // tabHome
            // 
            this.tabHome.Controls.Add(this.tlpHome);
            this.tabHome.Location = new global::System.Drawing.Point(4, 24);
            this.tabHome.Name = "tabHome";
            this.tabHome.Size = new global::System.Drawing.Size(776, 511);
            this.tabHome.TabIndex = 0;
            this.tabHome.Text = "Главная";
            this.tabHome.UseVisualStyleBackColor = true;
            // 
            // tlpHome — одна колонка
            // 
            this.tlpHome.ColumnCount = 1;
            this.tlpHome.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpHome.Controls.Add(this.pnlHomeHeader, 0, 0);
            this.tlpHome.Controls.Add(this.pnlHomeUpdate, 0, 1);
            this.tlpHome.Controls.Add(this.pnlHomeFirst, 0, 2);
            this.tlpHome.Controls.Add(this.grpHomeFiles, 0, 3);
            this.tlpHome.Controls.Add(this.tlpHomeSettings, 0, 4);
            this.tlpHome.Controls.Add(this.tlpHomeBottom, 0, 5);
            this.tlpHome.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.tlpHome.Location = new global::System.Drawing.Point(0, 0);
            this.tlpHome.Name = "tlpHome";
            this.tlpHome.RowCount = 6;
            this.tlpHome.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 48F));
            this.tlpHome.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.AutoSize));
            this.tlpHome.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.AutoSize));
            this.tlpHome.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 182F));
            this.tlpHome.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 126F));
            this.tlpHome.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpHome.Size = new global::System.Drawing.Size(776, 511);
            this.tlpHome.TabIndex = 0;
            // 
            // pnlHomeHeader — верхняя полоска состояния системы
            // 
            this.pnlHomeHeader.BackColor = global::System.Drawing.Color.White;
            this.pnlHomeHeader.Controls.Add(this.lblHomeTitle);
            this.pnlHomeHeader.Controls.Add(this.lblHomeReliability);
            this.pnlHomeHeader.Controls.Add(this.lblHomeServer);
            this.pnlHomeHeader.Controls.Add(this.lblHomeInternet);
            this.pnlHomeHeader.Controls.Add(this.lblHomeSummary);
            this.pnlHomeHeader.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.pnlHomeHeader.Location = new global::System.Drawing.Point(0, 0);
            this.pnlHomeHeader.Margin = new global::System.Windows.Forms.Padding(0);
            this.pnlHomeHeader.Name = "pnlHomeHeader";
            this.pnlHomeHeader.Size = new global::System.Drawing.Size(776, 48);
            this.pnlHomeHeader.TabIndex = 0;
            // 
            // lblHomeTitle
            // 
            this.lblHomeTitle.AutoSize = true;
            this.lblHomeTitle.Font = new global::System.Drawing.Font("Segoe UI", 12F, global::System.Drawing.FontStyle.Bold);
            this.lblHomeTitle.Location = new global::System.Drawing.Point(10, 4);
            this.lblHomeTitle.Name = "lblHomeTitle";
            this.lblHomeTitle.Size = new global::System.Drawing.Size(97, 21);
            this.lblHomeTitle.TabIndex = 0;
            this.lblHomeTitle.Text = "Мои файлы в ДСХД";
            // 
            // lblHomeReliability — итог надёжности
            // 
            this.lblHomeReliability.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.lblHomeReliability.Font = new global::System.Drawing.Font("Segoe UI", 10F, global::System.Drawing.FontStyle.Bold);
            this.lblHomeReliability.ForeColor = global::System.Drawing.Color.Gray;
            this.lblHomeReliability.Location = new global::System.Drawing.Point(406, 5);
            this.lblHomeReliability.Name = "lblHomeReliability";
            this.lblHomeReliability.Size = new global::System.Drawing.Size(360, 20);
            this.lblHomeReliability.TabIndex = 1;
            this.lblHomeReliability.TextAlign = global::System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblHomeServer
            // 
            this.lblHomeServer.AutoSize = true;
            this.lblHomeServer.ForeColor = global::System.Drawing.Color.DimGray;
            this.lblHomeServer.Location = new global::System.Drawing.Point(12, 27);
            this.lblHomeServer.Name = "lblHomeServer";
            this.lblHomeServer.Size = new global::System.Drawing.Size(120, 15);
            this.lblHomeServer.TabIndex = 2;
            this.lblHomeServer.Text = "● Узел запускается…";
            // 
            // lblHomeInternet
            // 
            this.lblHomeInternet.AutoSize = true;
            this.lblHomeInternet.ForeColor = global::System.Drawing.Color.DimGray;
            this.lblHomeInternet.Location = new global::System.Drawing.Point(215, 27);
            this.lblHomeInternet.Name = "lblHomeInternet";
            this.lblHomeInternet.Size = new global::System.Drawing.Size(120, 15);
            this.lblHomeInternet.TabIndex = 3;
            this.lblHomeInternet.Text = "● Интернет: проверка…";
            // 
            // lblHomeSummary
            // 
            this.lblHomeSummary.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.lblHomeSummary.ForeColor = global::System.Drawing.Color.DimGray;
            this.lblHomeSummary.Location = new global::System.Drawing.Point(366, 27);
            this.lblHomeSummary.Name = "lblHomeSummary";
            this.lblHomeSummary.Size = new global::System.Drawing.Size(400, 15);
            this.lblHomeSummary.TabIndex = 4;
            this.lblHomeSummary.TextAlign = global::System.Drawing.ContentAlignment.MiddleRight;
            // 
            // pnlHomeUpdate — полоска обновления; изначально скрыта
            // 
            this.pnlHomeUpdate.BackColor = global::System.Drawing.Color.FromArgb(255, 243, 205);
            this.pnlHomeUpdate.Controls.Add(this.lblHomeUpdate);
            this.pnlHomeUpdate.Controls.Add(this.btnHomeUpdate);
            this.pnlHomeUpdate.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.pnlHomeUpdate.Location = new global::System.Drawing.Point(0, 48);
            this.pnlHomeUpdate.Margin = new global::System.Windows.Forms.Padding(0);
            this.pnlHomeUpdate.Name = "pnlHomeUpdate";
            this.pnlHomeUpdate.Size = new global::System.Drawing.Size(776, 36);
            this.pnlHomeUpdate.TabIndex = 1;
            this.pnlHomeUpdate.Visible = false;
            // 
            // lblHomeUpdate
            // 
            this.lblHomeUpdate.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lblHomeUpdate.Location = new global::System.Drawing.Point(12, 4);
            this.lblHomeUpdate.Name = "lblHomeUpdate";
            this.lblHomeUpdate.Size = new global::System.Drawing.Size(590, 28);
            this.lblHomeUpdate.TabIndex = 0;
            this.lblHomeUpdate.TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnHomeUpdate
            // 
            this.btnHomeUpdate.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnHomeUpdate.Location = new global::System.Drawing.Point(610, 4);
            this.btnHomeUpdate.Name = "btnHomeUpdate";
            this.btnHomeUpdate.Size = new global::System.Drawing.Size(156, 28);
            this.btnHomeUpdate.TabIndex = 1;
            this.btnHomeUpdate.Text = "Обновить сейчас";
            this.btnHomeUpdate.UseVisualStyleBackColor = true;
            this.btnHomeUpdate.Click += new global::System.EventHandler(this.btnHomeUpdate_Click);
            // 
            // pnlHomeFirst — первые шаги и подсказка о порте
            // 
            this.pnlHomeFirst.BackColor = global::System.Drawing.Color.FromArgb(230, 241, 252);
            this.pnlHomeFirst.Controls.Add(this.lblFirstTitle);
            this.pnlHomeFirst.Controls.Add(this.lblStepKey);
            this.pnlHomeFirst.Controls.Add(this.lblStepNode);
            this.pnlHomeFirst.Controls.Add(this.lblStepFile);
            this.pnlHomeFirst.Controls.Add(this.lblPortHint);
            this.pnlHomeFirst.Controls.Add(this.lnkHomeUpnp);
            this.pnlHomeFirst.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.pnlHomeFirst.Location = new global::System.Drawing.Point(0, 84);
            this.pnlHomeFirst.Margin = new global::System.Windows.Forms.Padding(0);
            this.pnlHomeFirst.Name = "pnlHomeFirst";
            this.pnlHomeFirst.Size = new global::System.Drawing.Size(776, 44);
            this.pnlHomeFirst.TabIndex = 2;
            this.pnlHomeFirst.Visible = false;
            // 
            // lblFirstTitle
            // 
            this.lblFirstTitle.AutoSize = true;
            this.lblFirstTitle.Font = new global::System.Drawing.Font("Segoe UI", 9F, global::System.Drawing.FontStyle.Bold);
            this.lblFirstTitle.Location = new global::System.Drawing.Point(12, 5);
            this.lblFirstTitle.Name = "lblFirstTitle";
            this.lblFirstTitle.Size = new global::System.Drawing.Size(95, 15);
            this.lblFirstTitle.TabIndex = 0;
            this.lblFirstTitle.Text = "С чего начать:";
            // 
            // lblStepKey
            // 
            this.lblStepKey.Location = new global::System.Drawing.Point(120, 5);
            this.lblStepKey.Name = "lblStepKey";
            this.lblStepKey.Size = new global::System.Drawing.Size(210, 16);
            this.lblStepKey.TabIndex = 1;
            // 
            // lblStepNode
            // 
            this.lblStepNode.Location = new global::System.Drawing.Point(335, 5);
            this.lblStepNode.Name = "lblStepNode";
            this.lblStepNode.Size = new global::System.Drawing.Size(210, 16);
            this.lblStepNode.TabIndex = 2;
            // 
            // lblStepFile
            // 
            this.lblStepFile.Location = new global::System.Drawing.Point(550, 5);
            this.lblStepFile.Name = "lblStepFile";
            this.lblStepFile.Size = new global::System.Drawing.Size(210, 16);
            this.lblStepFile.TabIndex = 3;
            // 
            // lblPortHint
            // 
            this.lblPortHint.AutoSize = true;
            this.lblPortHint.ForeColor = global::System.Drawing.Color.DimGray;
            this.lblPortHint.Location = new global::System.Drawing.Point(12, 24);
            this.lblPortHint.Name = "lblPortHint";
            this.lblPortHint.Size = new global::System.Drawing.Size(500, 15);
            this.lblPortHint.TabIndex = 4;
            this.lblPortHint.Text = "Чтобы другие участники могли хранить у вас фрагменты, откройте входящий TCP-порт 45001.";
            // 
            // lnkHomeUpnp
            // 
            this.lnkHomeUpnp.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.lnkHomeUpnp.AutoSize = true;
            this.lnkHomeUpnp.Location = new global::System.Drawing.Point(540, 24);
            this.lnkHomeUpnp.Name = "lnkHomeUpnp";
            this.lnkHomeUpnp.Size = new global::System.Drawing.Size(220, 15);
            this.lnkHomeUpnp.TabIndex = 5;
            this.lnkHomeUpnp.TabStop = true;
            this.lnkHomeUpnp.Text = "Открыть порт автоматически (UPnP)";
            this.lnkHomeUpnp.LinkClicked += new global::System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkHomeUpnp_LinkClicked);
            // 
            // grpHomeFiles — главный блок: файлы и действия над ними
            // 
            this.grpHomeFiles.Controls.Add(this.lvHomeFiles);
            this.grpHomeFiles.Controls.Add(this.btnHomeAddFiles);
            this.grpHomeFiles.Controls.Add(this.btnHomeFind);
            this.grpHomeFiles.Controls.Add(this.btnHomeDelete);
            this.grpHomeFiles.Controls.Add(this.btnHomeVerify);
            this.grpHomeFiles.Controls.Add(this.lnkHomeOpenFolder);
            this.grpHomeFiles.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.grpHomeFiles.Location = new global::System.Drawing.Point(8, 151);
            this.grpHomeFiles.Margin = new global::System.Windows.Forms.Padding(8, 3, 8, 3);
            this.grpHomeFiles.Name = "grpHomeFiles";
            this.grpHomeFiles.Size = new global::System.Drawing.Size(760, 176);
            this.grpHomeFiles.TabIndex = 3;
            this.grpHomeFiles.TabStop = false;
            this.grpHomeFiles.Text = "Мои файлы";
            // 
            // lvHomeFiles
            // 
            this.lvHomeFiles.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lvHomeFiles.FullRowSelect = true;
            this.lvHomeFiles.HideSelection = false;
            this.lvHomeFiles.Location = new global::System.Drawing.Point(10, 20);
            this.lvHomeFiles.Name = "lvHomeFiles";
            this.lvHomeFiles.Size = new global::System.Drawing.Size(540, 146);
            this.lvHomeFiles.TabIndex = 0;
            this.lvHomeFiles.UseCompatibleStateImageBehavior = false;
            this.lvHomeFiles.View = global::System.Windows.Forms.View.Details;
            // 
            // btnHomeAddFiles
            // 
            this.btnHomeAddFiles.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right);
            this.btnHomeAddFiles.Font = new global::System.Drawing.Font("Segoe UI", 9F, global::System.Drawing.FontStyle.Bold);
            this.btnHomeAddFiles.Location = new global::System.Drawing.Point(560, 20);
            this.btnHomeAddFiles.Name = "btnHomeAddFiles";
            this.btnHomeAddFiles.Size = new global::System.Drawing.Size(190, 30);
            this.btnHomeAddFiles.TabIndex = 1;
            this.btnHomeAddFiles.Text = "Добавить файлы…";
            this.toolTip1.SetToolTip(this.btnHomeAddFiles, "Копирует выбранные файлы в хранилище ДСХД; дальше они шифруются и размещаются в сети автоматически.");
            this.btnHomeAddFiles.UseVisualStyleBackColor = true;
            this.btnHomeAddFiles.Click += new global::System.EventHandler(this.btnHomeAddFiles_Click);
            // 
            // btnHomeFind
            // 
            this.btnHomeFind.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right);
            this.btnHomeFind.Location = new global::System.Drawing.Point(560, 56);
            this.btnHomeFind.Name = "btnHomeFind";
            this.btnHomeFind.Size = new global::System.Drawing.Size(190, 28);
            this.btnHomeFind.TabIndex = 2;
            this.btnHomeFind.Text = "Найти мои файлы";
            this.toolTip1.SetToolTip(this.btnHomeFind, "Ищет ваши файлы на всех узлах и восстанавливает их в папку outcoming_data.");
            this.btnHomeFind.UseVisualStyleBackColor = true;
            this.btnHomeFind.Click += new global::System.EventHandler(this.btnHomeFind_Click);
            // 
            // btnHomeDelete
            // 
            this.btnHomeDelete.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right);
            this.btnHomeDelete.Location = new global::System.Drawing.Point(560, 88);
            this.btnHomeDelete.Name = "btnHomeDelete";
            this.btnHomeDelete.Size = new global::System.Drawing.Size(190, 28);
            this.btnHomeDelete.TabIndex = 3;
            this.btnHomeDelete.Text = "Удалить выбранные";
            this.toolTip1.SetToolTip(this.btnHomeDelete, "Удаляет выделенные в списке файлы из ДСХД на всех узлах.");
            this.btnHomeDelete.UseVisualStyleBackColor = true;
            this.btnHomeDelete.Click += new global::System.EventHandler(this.btnHomeDelete_Click);
            // 
            // btnHomeVerify
            // 
            this.btnHomeVerify.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right);
            this.btnHomeVerify.Location = new global::System.Drawing.Point(560, 120);
            this.btnHomeVerify.Name = "btnHomeVerify";
            this.btnHomeVerify.Size = new global::System.Drawing.Size(190, 28);
            this.btnHomeVerify.TabIndex = 4;
            this.btnHomeVerify.Text = "Проверить хранение";
            this.toolTip1.SetToolTip(this.btnHomeVerify, "Проверяет, что узлы действительно хранят фрагменты ваших файлов.");
            this.btnHomeVerify.UseVisualStyleBackColor = true;
            this.btnHomeVerify.Click += new global::System.EventHandler(this.btnHomeVerify_Click);
            // 
            // lnkHomeOpenFolder
            // 
            this.lnkHomeOpenFolder.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right);
            this.lnkHomeOpenFolder.Location = new global::System.Drawing.Point(560, 152);
            this.lnkHomeOpenFolder.Name = "lnkHomeOpenFolder";
            this.lnkHomeOpenFolder.Size = new global::System.Drawing.Size(190, 16);
            this.lnkHomeOpenFolder.TabIndex = 5;
            this.lnkHomeOpenFolder.TabStop = true;
            this.lnkHomeOpenFolder.Text = "Открыть папку хранилища";
            this.lnkHomeOpenFolder.TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter;
            this.lnkHomeOpenFolder.LinkClicked += new global::System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkHomeOpenFolder_LinkClicked);
            // 
            // tlpHomeSettings — три рабочих блока рядом: место, участники сети, ключ
            // 
            this.tlpHomeSettings.ColumnCount = 3;
            this.tlpHomeSettings.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 33.33F));
            this.tlpHomeSettings.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 33.33F));
            this.tlpHomeSettings.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 33.34F));
            this.tlpHomeSettings.Controls.Add(this.grpHomeSpace, 0, 0);
            this.tlpHomeSettings.Controls.Add(this.grpHomeNet, 1, 0);
            this.tlpHomeSettings.Controls.Add(this.grpHomeKey, 2, 0);
            this.tlpHomeSettings.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.tlpHomeSettings.Location = new global::System.Drawing.Point(5, 330);
            this.tlpHomeSettings.Margin = new global::System.Windows.Forms.Padding(5, 0, 5, 0);
            this.tlpHomeSettings.Name = "tlpHomeSettings";
            this.tlpHomeSettings.RowCount = 1;
            this.tlpHomeSettings.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpHomeSettings.Size = new global::System.Drawing.Size(766, 126);
            this.tlpHomeSettings.TabIndex = 4;
            // 
            // grpHomeSpace
            // 
            this.grpHomeSpace.Controls.Add(this.lblHomeSpace);
            this.grpHomeSpace.Controls.Add(this.trkHomeSpace);
            this.grpHomeSpace.Controls.Add(this.lblHomeQuota);
            this.grpHomeSpace.Controls.Add(this.lblHomeSpaceHint);
            this.grpHomeSpace.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.grpHomeSpace.Name = "grpHomeSpace";
            this.grpHomeSpace.Size = new global::System.Drawing.Size(249, 120);
            this.grpHomeSpace.TabIndex = 0;
            this.grpHomeSpace.TabStop = false;
            this.grpHomeSpace.Text = "Место для других участников";
            // 
            // lblHomeSpace
            // 
            this.lblHomeSpace.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lblHomeSpace.Font = new global::System.Drawing.Font("Segoe UI", 9F, global::System.Drawing.FontStyle.Bold);
            this.lblHomeSpace.Location = new global::System.Drawing.Point(10, 19);
            this.lblHomeSpace.Name = "lblHomeSpace";
            this.lblHomeSpace.Size = new global::System.Drawing.Size(229, 16);
            this.lblHomeSpace.TabIndex = 0;
            // 
            // trkHomeSpace
            // 
            this.trkHomeSpace.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.trkHomeSpace.AutoSize = false;
            this.trkHomeSpace.LargeChange = 8;
            this.trkHomeSpace.Location = new global::System.Drawing.Point(4, 38);
            this.trkHomeSpace.Maximum = 1;
            this.trkHomeSpace.Minimum = 1;
            this.trkHomeSpace.Name = "trkHomeSpace";
            this.trkHomeSpace.Size = new global::System.Drawing.Size(241, 26);
            this.trkHomeSpace.TabIndex = 1;
            this.trkHomeSpace.TickStyle = global::System.Windows.Forms.TickStyle.None;
            this.toolTip1.SetToolTip(this.trkHomeSpace, "Шаг — 128 МБ. Значение сохраняется, когда вы отпускаете ползунок.");
            this.trkHomeSpace.Value = 1;
            this.trkHomeSpace.ValueChanged += new global::System.EventHandler(this.trkHomeSpace_ValueChanged);
            this.trkHomeSpace.MouseCaptureChanged += new global::System.EventHandler(this.trkHomeSpace_MouseCaptureChanged);
            // 
            // lblHomeQuota
            // 
            this.lblHomeQuota.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lblHomeQuota.Location = new global::System.Drawing.Point(10, 66);
            this.lblHomeQuota.Name = "lblHomeQuota";
            this.lblHomeQuota.Size = new global::System.Drawing.Size(229, 30);
            this.lblHomeQuota.TabIndex = 2;
            // 
            // lblHomeSpaceHint
            // 
            this.lblHomeSpaceHint.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lblHomeSpaceHint.ForeColor = global::System.Drawing.Color.DimGray;
            this.lblHomeSpaceHint.Location = new global::System.Drawing.Point(10, 98);
            this.lblHomeSpaceHint.Name = "lblHomeSpaceHint";
            this.lblHomeSpaceHint.Size = new global::System.Drawing.Size(229, 16);
            this.lblHomeSpaceHint.TabIndex = 3;
            this.lblHomeSpaceHint.Text = "Вам в сети доступна 1/10 отданного места.";
            // 
            // grpHomeNet
            // 
            this.grpHomeNet.Controls.Add(this.lblHomeNetInfo);
            this.grpHomeNet.Controls.Add(this.txtHomeNode);
            this.grpHomeNet.Controls.Add(this.btnHomeAddNode);
            this.grpHomeNet.Controls.Add(this.btnHomePing);
            this.grpHomeNet.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.grpHomeNet.Name = "grpHomeNet";
            this.grpHomeNet.Size = new global::System.Drawing.Size(249, 120);
            this.grpHomeNet.TabIndex = 1;
            this.grpHomeNet.TabStop = false;
            this.grpHomeNet.Text = "Участники сети";
            // 
            // lblHomeNetInfo
            // 
            this.lblHomeNetInfo.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lblHomeNetInfo.ForeColor = global::System.Drawing.Color.DimGray;
            this.lblHomeNetInfo.Location = new global::System.Drawing.Point(10, 19);
            this.lblHomeNetInfo.Name = "lblHomeNetInfo";
            this.lblHomeNetInfo.Size = new global::System.Drawing.Size(229, 32);
            this.lblHomeNetInfo.TabIndex = 0;
            this.lblHomeNetInfo.Text = "Подключитесь к любому участнику по IP — остальные найдутся сами.";
            // 
            // txtHomeNode
            // 
            this.txtHomeNode.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.txtHomeNode.Location = new global::System.Drawing.Point(10, 55);
            this.txtHomeNode.Name = "txtHomeNode";
            this.txtHomeNode.PlaceholderText = "IP-адрес участника";
            this.txtHomeNode.Size = new global::System.Drawing.Size(229, 23);
            this.txtHomeNode.TabIndex = 1;
            // 
            // btnHomeAddNode
            // 
            this.btnHomeAddNode.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left);
            this.btnHomeAddNode.Location = new global::System.Drawing.Point(10, 84);
            this.btnHomeAddNode.Name = "btnHomeAddNode";
            this.btnHomeAddNode.Size = new global::System.Drawing.Size(110, 28);
            this.btnHomeAddNode.TabIndex = 2;
            this.btnHomeAddNode.Text = "Подключить";
            this.btnHomeAddNode.UseVisualStyleBackColor = true;
            this.btnHomeAddNode.Click += new global::System.EventHandler(this.btnHomeAddNode_Click);
            // 
            // btnHomePing
            // 
            this.btnHomePing.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right);
            this.btnHomePing.Location = new global::System.Drawing.Point(129, 84);
            this.btnHomePing.Name = "btnHomePing";
            this.btnHomePing.Size = new global::System.Drawing.Size(110, 28);
            this.btnHomePing.TabIndex = 3;
            this.btnHomePing.Text = "Проверить";
            this.toolTip1.SetToolTip(this.btnHomePing, "Проверяет связь с участником по указанному IP.");
            this.btnHomePing.UseVisualStyleBackColor = true;
            this.btnHomePing.Click += new global::System.EventHandler(this.btnHomePing_Click);
            // 
            // grpHomeKey
            // 
            this.grpHomeKey.Controls.Add(this.lblHomeKey);
            this.grpHomeKey.Controls.Add(this.btnHomeKeyBackup);
            this.grpHomeKey.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.grpHomeKey.Name = "grpHomeKey";
            this.grpHomeKey.Size = new global::System.Drawing.Size(250, 120);
            this.grpHomeKey.TabIndex = 2;
            this.grpHomeKey.TabStop = false;
            this.grpHomeKey.Text = "Ключ электронной подписи";
            // 
            // lblHomeKey
            // 
            this.lblHomeKey.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lblHomeKey.ForeColor = global::System.Drawing.Color.DimGray;
            this.lblHomeKey.Location = new global::System.Drawing.Point(10, 19);
            this.lblHomeKey.Name = "lblHomeKey";
            this.lblHomeKey.Size = new global::System.Drawing.Size(230, 62);
            this.lblHomeKey.TabIndex = 0;
            // 
            // btnHomeKeyBackup
            // 
            this.btnHomeKeyBackup.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.btnHomeKeyBackup.Location = new global::System.Drawing.Point(10, 84);
            this.btnHomeKeyBackup.Name = "btnHomeKeyBackup";
            this.btnHomeKeyBackup.Size = new global::System.Drawing.Size(230, 28);
            this.btnHomeKeyBackup.TabIndex = 1;
            this.btnHomeKeyBackup.Text = "Сохранить копию ключа…";
            this.btnHomeKeyBackup.UseVisualStyleBackColor = true;
            this.btnHomeKeyBackup.Click += new global::System.EventHandler(this.btnHomeKeyBackup_Click);
            // 
            // tlpHomeBottom — активность и события; заполняет всё место до нижней полоски окна
            // 
            this.tlpHomeBottom.ColumnCount = 2;
            this.tlpHomeBottom.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 33.33F));
            this.tlpHomeBottom.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 66.67F));
            this.tlpHomeBottom.Controls.Add(this.grpHomeActivity, 0, 0);
            this.tlpHomeBottom.Controls.Add(this.grpHomeEvents, 1, 0);
            this.tlpHomeBottom.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.tlpHomeBottom.Location = new global::System.Drawing.Point(5, 456);
            this.tlpHomeBottom.Margin = new global::System.Windows.Forms.Padding(5, 0, 5, 0);
            this.tlpHomeBottom.Name = "tlpHomeBottom";
            this.tlpHomeBottom.RowCount = 1;
            this.tlpHomeBottom.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpHomeBottom.Size = new global::System.Drawing.Size(766, 140);
            this.tlpHomeBottom.TabIndex = 5;
            // 
            // grpHomeActivity
            // 
            this.grpHomeActivity.Controls.Add(this.lblHomeActivity);
            this.grpHomeActivity.Controls.Add(this.prgHomeActivity);
            this.grpHomeActivity.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.grpHomeActivity.Name = "grpHomeActivity";
            this.grpHomeActivity.Size = new global::System.Drawing.Size(249, 134);
            this.grpHomeActivity.TabIndex = 0;
            this.grpHomeActivity.TabStop = false;
            this.grpHomeActivity.Text = "Сейчас";
            // 
            // lblHomeActivity
            // 
            this.lblHomeActivity.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lblHomeActivity.Location = new global::System.Drawing.Point(10, 19);
            this.lblHomeActivity.Name = "lblHomeActivity";
            this.lblHomeActivity.Size = new global::System.Drawing.Size(229, 90);
            this.lblHomeActivity.TabIndex = 0;
            this.lblHomeActivity.Text = "Ничего не выполняется";
            // 
            // prgHomeActivity
            // 
            this.prgHomeActivity.Anchor = (global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.prgHomeActivity.Location = new global::System.Drawing.Point(10, 114);
            this.prgHomeActivity.MarqueeAnimationSpeed = 30;
            this.prgHomeActivity.Name = "prgHomeActivity";
            this.prgHomeActivity.Size = new global::System.Drawing.Size(229, 10);
            this.prgHomeActivity.Style = global::System.Windows.Forms.ProgressBarStyle.Marquee;
            this.prgHomeActivity.TabIndex = 1;
            this.prgHomeActivity.Visible = false;
            // 
            // grpHomeEvents
            // 
            this.grpHomeEvents.Controls.Add(this.lnkHomeLog);
            this.grpHomeEvents.Controls.Add(this.lstHomeEvents);
            this.grpHomeEvents.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.grpHomeEvents.Name = "grpHomeEvents";
            this.grpHomeEvents.Size = new global::System.Drawing.Size(504, 134);
            this.grpHomeEvents.TabIndex = 1;
            this.grpHomeEvents.TabStop = false;
            this.grpHomeEvents.Text = "Важные события";
            // 
            // lnkHomeLog
            // 
            this.lnkHomeLog.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right);
            this.lnkHomeLog.AutoSize = true;
            this.lnkHomeLog.Location = new global::System.Drawing.Point(410, 0);
            this.lnkHomeLog.Name = "lnkHomeLog";
            this.lnkHomeLog.Size = new global::System.Drawing.Size(84, 15);
            this.lnkHomeLog.TabIndex = 0;
            this.lnkHomeLog.TabStop = true;
            this.lnkHomeLog.Text = "Весь журнал →";
            this.lnkHomeLog.LinkClicked += new global::System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkHomeLog_LinkClicked);
            // 
            // lstHomeEvents
            // 
            this.lstHomeEvents.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lstHomeEvents.BorderStyle = global::System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstHomeEvents.HorizontalScrollbar = true;
            this.lstHomeEvents.IntegralHeight = false;
            this.lstHomeEvents.Items.AddRange(new object[] { "Ошибок и предупреждений нет" });
            this.lstHomeEvents.Location = new global::System.Drawing.Point(10, 19);
            this.lstHomeEvents.Name = "lstHomeEvents";
            this.lstHomeEvents.SelectionMode = global::System.Windows.Forms.SelectionMode.None;
            this.lstHomeEvents.Size = new global::System.Drawing.Size(484, 107);
            this.lstHomeEvents.TabIndex = 1;
            // 
            // tabTech — вкладки «Файлы» / «Узлы» / «Таблицы» / «Журнал и задачи»
            // 
            this.tabTech.Controls.Add(this.tabTechSub);
            this.tabTech.Location = new global::System.Drawing.Point(4, 24);
            this.tabTech.Name = "tabTech";
            this.tabTech.Padding = new global::System.Windows.Forms.Padding(3);
            this.tabTech.Size = new global::System.Drawing.Size(776, 511);
            this.tabTech.TabIndex = 1;
            this.tabTech.Text = "Подробности";
            this.tabTech.UseVisualStyleBackColor = true;
            // 
            // tabTechSub
            // 
            this.tabTechSub.Controls.Add(this.tabTechFiles);
            this.tabTechSub.Controls.Add(this.tabTechNodes);
            this.tabTechSub.Controls.Add(this.tabTechTables);
            this.tabTechSub.Controls.Add(this.tabTechLog);
            this.tabTechSub.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this.tabTechSub.Location = new global::System.Drawing.Point(3, 3);
            this.tabTechSub.Name = "tabTechSub";
            this.tabTechSub.SelectedIndex = 0;
            this.tabTechSub.Size = new global::System.Drawing.Size(770, 505);
            this.tabTechSub.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new global::System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new global::System.Drawing.Size(100, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "Топология (topo)";
            // 
            // dgvTopo
            // 
            this.dgvTopo.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right); // растягивается вправо
            this.dgvTopo.ColumnHeadersHeight = 24;
            this.dgvTopo.Location = new global::System.Drawing.Point(8, 28);
            this.dgvTopo.Name = "dgvTopo";
            this.dgvTopo.RowHeadersWidth = 24;
            this.dgvTopo.Size = new global::System.Drawing.Size(534, 210);
            this.dgvTopo.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new global::System.Drawing.Point(8, 246);
            this.label2.Name = "label2";
            this.label2.Size = new global::System.Drawing.Size(180, 15);
            this.label2.TabIndex = 2;
            this.label2.Text = "Статистика доступности (uptime)";
            // 
            // dgvUptime
            // 
            this.dgvUptime.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right); // растягивается вниз и вправо
            this.dgvUptime.ColumnHeadersHeight = 24;
            this.dgvUptime.Location = new global::System.Drawing.Point(8, 266);
            this.dgvUptime.Name = "dgvUptime";
            this.dgvUptime.RowHeadersWidth = 24;
            this.dgvUptime.Size = new global::System.Drawing.Size(534, 203);
            this.dgvUptime.TabIndex = 3;
            // 
            // txtBoxNewIP
            // 
            this.txtBoxNewIP.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.txtBoxNewIP.Location = new global::System.Drawing.Point(550, 28);
            this.txtBoxNewIP.Name = "txtBoxNewIP";
            this.txtBoxNewIP.PlaceholderText = "IP-адрес узла";
            this.txtBoxNewIP.Size = new global::System.Drawing.Size(204, 23);
            this.txtBoxNewIP.TabIndex = 4;
            // 
            // btnAddHost
            // 
            this.btnAddHost.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnAddHost.Location = new global::System.Drawing.Point(550, 56);
            this.btnAddHost.Name = "btnAddHost";
            this.btnAddHost.Size = new global::System.Drawing.Size(204, 28);
            this.btnAddHost.TabIndex = 5;
            this.btnAddHost.Text = "Добавить хост";
            this.toolTip1.SetToolTip(this.btnAddHost, "Добавляет узел по IP из поля выше: проверяет его версию и обменивается списком известных узлов.");
            this.btnAddHost.UseVisualStyleBackColor = true;
            this.btnAddHost.Click += new global::System.EventHandler(this.btnAddHost_Click);
            // 
            // btnPing
            // 
            this.btnPing.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnPing.Location = new global::System.Drawing.Point(550, 100);
            this.btnPing.Name = "btnPing";
            this.btnPing.Size = new global::System.Drawing.Size(204, 28);
            this.btnPing.TabIndex = 6;
            this.btnPing.Text = "Пинг узла";
            this.toolTip1.SetToolTip(this.btnPing, "Проверяет доступность выбранного в таблице узла командой ping и сверяет его версию.");
            this.btnPing.UseVisualStyleBackColor = true;
            this.btnPing.Click += new global::System.EventHandler(this.btnPing_Click);
            // 
            // btnEtalon
            // 
            this.btnEtalon.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnEtalon.Location = new global::System.Drawing.Point(550, 132);
            this.btnEtalon.Name = "btnEtalon";
            this.btnEtalon.Size = new global::System.Drawing.Size(204, 28);
            this.btnEtalon.TabIndex = 7;
            this.btnEtalon.Text = "Эталонное задание";
            this.toolTip1.SetToolTip(this.btnEtalon, "Проверяет выбранный узел эталонным заданием со случайной строкой 1 КБ и сверяет его версию.");
            this.btnEtalon.UseVisualStyleBackColor = true;
            this.btnEtalon.Click += new global::System.EventHandler(this.btnEtalon_Click);
            // 
            // btnRepIndex
            // 
            this.btnRepIndex.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnRepIndex.Location = new global::System.Drawing.Point(550, 164);
            this.btnRepIndex.Name = "btnRepIndex";
            this.btnRepIndex.Size = new global::System.Drawing.Size(204, 28);
            this.btnRepIndex.TabIndex = 8;
            this.btnRepIndex.Text = "Пересчитать репутацию";
            this.toolTip1.SetToolTip(this.btnRepIndex, "Пересчитывает индекс репутации всех узлов по их статистике и записывает результат в R1 со сдвигом R1 → R2 → R3.");
            this.btnRepIndex.UseVisualStyleBackColor = true;
            this.btnRepIndex.Click += new global::System.EventHandler(this.btnRepIndex_Click);
            // 
            // btnHourCheck
            // 
            this.btnHourCheck.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnHourCheck.Location = new global::System.Drawing.Point(550, 208);
            this.btnHourCheck.Name = "btnHourCheck";
            this.btnHourCheck.Size = new global::System.Drawing.Size(204, 28);
            this.btnHourCheck.TabIndex = 9;
            this.btnHourCheck.Text = "Регулярная проверка";
            this.toolTip1.SetToolTip(this.btnHourCheck, "Проверяет все узлы из топологии: обмен известными узлами, ping и эталонное задание. Повторный запуск во время работы пропускается.");
            this.btnHourCheck.UseVisualStyleBackColor = true;
            this.btnHourCheck.Click += new global::System.EventHandler(this.btnHourCheck_Click);
            // 
            // btnVerif
            // 
            this.btnVerif.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnVerif.Location = new global::System.Drawing.Point(550, 240);
            this.btnVerif.Name = "btnVerif";
            this.btnVerif.Size = new global::System.Drawing.Size(204, 28);
            this.btnVerif.TabIndex = 10;
            this.btnVerif.Text = "Верификация хранения";
            this.toolTip1.SetToolTip(this.btnVerif, "Проверяет, хранят ли узлы сохранённые у них фрагменты: запрашивает все фрагменты, для которых есть локальная копия в cache.");
            this.btnVerif.UseVisualStyleBackColor = true;
            this.btnVerif.Click += new global::System.EventHandler(this.btnVerif_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new global::System.Drawing.Point(8, 10);
            this.label3.Name = "label3";
            this.label3.Size = new global::System.Drawing.Size(140, 15);
            this.label3.TabIndex = 0;
            this.label3.Text = "Таблица «saved_data»";
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnRefresh.Location = new global::System.Drawing.Point(600, 4);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new global::System.Drawing.Size(154, 26);
            this.btnRefresh.TabIndex = 1;
            this.btnRefresh.Text = "Обновить таблицы";
            this.toolTip1.SetToolTip(this.btnRefresh, "Перечитывает из базы все таблицы на вкладках: топологию, uptime, сохранённые данные, настройки и фрагменты файлов.");
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new global::System.EventHandler(this.btnRefresh_Click);
            // 
            // dgvSaved_data
            // 
            this.dgvSaved_data.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right); // растягивается вправо
            this.dgvSaved_data.ColumnHeadersHeight = 24;
            this.dgvSaved_data.Location = new global::System.Drawing.Point(8, 34);
            this.dgvSaved_data.Name = "dgvSaved_data";
            this.dgvSaved_data.RowHeadersWidth = 24;
            this.dgvSaved_data.Size = new global::System.Drawing.Size(746, 200);
            this.dgvSaved_data.TabIndex = 2;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new global::System.Drawing.Point(8, 242);
            this.label4.Name = "label4";
            this.label4.Size = new global::System.Drawing.Size(110, 15);
            this.label4.TabIndex = 3;
            this.label4.Text = "Таблица «settings»";
            // 
            // dgvSettings
            // 
            this.dgvSettings.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left); // растягивается вниз
            this.dgvSettings.ColumnHeadersHeight = 24;
            this.dgvSettings.Location = new global::System.Drawing.Point(8, 262);
            this.dgvSettings.Name = "dgvSettings";
            this.dgvSettings.RowHeadersWidth = 24;
            this.dgvSettings.Size = new global::System.Drawing.Size(368, 207);
            this.dgvSettings.TabIndex = 4;
            // 
            // label7
            // 
            this.label7.Location = new global::System.Drawing.Point(386, 242);
            this.label7.Name = "label7";
            this.label7.Size = new global::System.Drawing.Size(368, 16);
            this.label7.TabIndex = 5;
            this.label7.Text = "Актуальность файлов-фрагментов (actual_files)";
            // 
            // dgvActual_files
            // 
            this.dgvActual_files.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right); // растягивается вниз и вправо
            this.dgvActual_files.ColumnHeadersHeight = 24;
            this.dgvActual_files.Location = new global::System.Drawing.Point(386, 262);
            this.dgvActual_files.Name = "dgvActual_files";
            this.dgvActual_files.RowHeadersWidth = 24;
            this.dgvActual_files.Size = new global::System.Drawing.Size(368, 207);
            this.dgvActual_files.TabIndex = 6;
            // 
            // dgvTasks
            // 
            this.dgvTasks.AllowUserToAddRows = false;
            this.dgvTasks.AllowUserToDeleteRows = false;
            this.dgvTasks.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Right);
            this.dgvTasks.AutoSizeColumnsMode = global::System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvTasks.ColumnHeadersHeight = 24;
            this.dgvTasks.Location = new global::System.Drawing.Point(450, 34);
            this.dgvTasks.MultiSelect = false;
            this.dgvTasks.Name = "dgvTasks";
            this.dgvTasks.ReadOnly = true;
            this.dgvTasks.RowHeadersVisible = false;
            this.dgvTasks.RowHeadersWidth = 24;
            this.dgvTasks.SelectionMode = global::System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvTasks.Size = new global::System.Drawing.Size(304, 435);
            this.dgvTasks.TabIndex = 4;
            // 
            // lblTasks
            // 
            this.lblTasks.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right);
            this.lblTasks.Location = new global::System.Drawing.Point(450, 10);
            this.lblTasks.Name = "lblTasks";
            this.lblTasks.Size = new global::System.Drawing.Size(304, 16);
            this.lblTasks.TabIndex = 3;
            this.lblTasks.Text = "Фоновые задачи";
            // 
            // cboLogFilter
            // 
            this.cboLogFilter.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboLogFilter.FormattingEnabled = true;
            this.cboLogFilter.Items.AddRange(new object[] { "Все записи", "Ошибки", "Предупреждения", "Ход работы", "Сеть", "Файлы и хранение", "Узлы и репутация", "Прочее" });
            this.cboLogFilter.Location = new global::System.Drawing.Point(66, 6);
            this.cboLogFilter.Name = "cboLogFilter";
            this.cboLogFilter.Size = new global::System.Drawing.Size(200, 23);
            this.cboLogFilter.TabIndex = 1;
            this.cboLogFilter.SelectedIndexChanged += new global::System.EventHandler(this.cboLogFilter_SelectedIndexChanged);
            // 
            // txtLog1
            // 
            this.txtLog1.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.txtLog1.BackColor = global::System.Drawing.SystemColors.Window;
            this.txtLog1.Font = new global::System.Drawing.Font("Consolas", 9F);
            this.txtLog1.Location = new global::System.Drawing.Point(8, 34);
            this.txtLog1.Multiline = true;
            this.txtLog1.Name = "txtLog1";
            this.txtLog1.ScrollBars = global::System.Windows.Forms.ScrollBars.Both;
            this.txtLog1.Size = new global::System.Drawing.Size(434, 435);
            this.txtLog1.TabIndex = 2;
            this.txtLog1.WordWrap = false;
            // 
            // label8
            // 
            this.label8.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.label8.Location = new global::System.Drawing.Point(550, 170);
            this.label8.Name = "label8";
            this.label8.Size = new global::System.Drawing.Size(204, 16);
            this.label8.TabIndex = 6;
            this.label8.Text = "Код Рида–Соломона (новые файлы):";
            // 
            // cboRSCode
            // 
            this.cboRSCode.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.cboRSCode.FormattingEnabled = true;
            this.cboRSCode.Location = new global::System.Drawing.Point(550, 188);
            this.cboRSCode.Name = "cboRSCode";
            this.cboRSCode.Size = new global::System.Drawing.Size(204, 23);
            this.cboRSCode.TabIndex = 7;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new global::System.Windows.Forms.ToolStripItem[] { this.lblServerStatus, this.lblInternet, this.lblSummary, this.lblActivity, this.prgActivity });
            this.statusStrip1.Location = new global::System.Drawing.Point(0, 539);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new global::System.Drawing.Size(784, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 1;
            // 
            // menuStrip1
            // 
            this.menuStrip1.Location = new global::System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new global::System.Drawing.Size(784, 24);
            this.menuStrip1.TabIndex = 2;
            // 
            // lblServerStatus
            // 
            this.lblServerStatus.Name = "lblServerStatus";
            this.lblServerStatus.Size = new global::System.Drawing.Size(118, 17);
            this.lblServerStatus.Text = "Сервер: не запущен";
            // 
            // lblInternet
            // 
            this.lblInternet.Name = "lblInternet";
            this.lblInternet.Size = new global::System.Drawing.Size(128, 17);
            this.lblInternet.Text = "Интернет: проверка…";
            // 
            // lblSummary
            // 
            this.lblSummary.Name = "lblSummary";
            this.lblSummary.Size = new global::System.Drawing.Size(360, 17);
            this.lblSummary.Spring = true;
            this.lblSummary.Text = "Узлов: 0 · Файлов: 0 · Верификация: —";
            this.lblSummary.TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblActivity
            // 
            this.lblActivity.Name = "lblActivity";
            this.lblActivity.Size = new global::System.Drawing.Size(160, 17);
            this.lblActivity.Text = "Фоновые задачи: ожидание";
            // 
            // prgActivity
            // 
            this.prgActivity.MarqueeAnimationSpeed = 30;
            this.prgActivity.Name = "prgActivity";
            this.prgActivity.Size = new global::System.Drawing.Size(100, 16);
            this.prgActivity.Style = global::System.Windows.Forms.ProgressBarStyle.Marquee;
            this.prgActivity.Visible = false;
            // 
            // btnSearch
            // 
            this.btnSearch.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnSearch.Location = new global::System.Drawing.Point(550, 60);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new global::System.Drawing.Size(204, 28);
            this.btnSearch.TabIndex = 3;
            this.btnSearch.Text = "Найти мои файлы в ДСХД";
            this.toolTip1.SetToolTip(this.btnSearch, "Ищет ваши файлы на всех узлах, скачивает недостающие фрагменты и восстанавливает исходные файлы в папку outcoming_data.");
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new global::System.EventHandler(this.btnSearch_Click);
            // 
            // btnKeyBackup
            // 
            this.btnKeyBackup.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnKeyBackup.Location = new global::System.Drawing.Point(550, 124);
            this.btnKeyBackup.Name = "btnKeyBackup";
            this.btnKeyBackup.Size = new global::System.Drawing.Size(204, 28);
            this.btnKeyBackup.TabIndex = 5;
            this.btnKeyBackup.Text = "Резервная копия ключа…";
            this.toolTip1.SetToolTip(this.btnKeyBackup, "Сохраняет зашифрованную паролем копию ключа электронной подписи. Храните её вне этого компьютера: при потере БД она нужна, чтобы удалять ранее размещённые файлы.");
            this.btnKeyBackup.UseVisualStyleBackColor = true;
            this.btnKeyBackup.Click += new global::System.EventHandler(this.btnKeyBackup_Click);
            // 
            // lblPerechen
            // 
            this.lblPerechen.AutoSize = true;
            this.lblPerechen.Location = new global::System.Drawing.Point(8, 8);
            this.lblPerechen.Name = "lblPerechen";
            this.lblPerechen.Size = new global::System.Drawing.Size(150, 15);
            this.lblPerechen.TabIndex = 0;
            this.lblPerechen.Text = "Перечень хранимых файлов:";
            // 
            // lvSaveFiles
            // 
            this.lvSaveFiles.Anchor = (global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right);
            this.lvSaveFiles.CheckBoxes = true;
            this.lvSaveFiles.FullRowSelect = true;
            this.lvSaveFiles.GridLines = true;
            this.lvSaveFiles.HideSelection = false;
            this.lvSaveFiles.Location = new global::System.Drawing.Point(8, 28);
            this.lvSaveFiles.Name = "lvSaveFiles";
            this.lvSaveFiles.Size = new global::System.Drawing.Size(534, 441);
            this.lvSaveFiles.TabIndex = 1;
            this.lvSaveFiles.UseCompatibleStateImageBehavior = false;
            this.lvSaveFiles.View = global::System.Windows.Forms.View.Details;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new global::System.Drawing.Point(8, 10);
            this.label6.Name = "label6";
            this.label6.Size = new global::System.Drawing.Size(50, 15);
            this.label6.TabIndex = 0;
            this.label6.Text = "Журнал:";
            // 
            // btnDeleteFiles
            // 
            this.btnDeleteFiles.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnDeleteFiles.Location = new global::System.Drawing.Point(550, 92);
            this.btnDeleteFiles.Name = "btnDeleteFiles";
            this.btnDeleteFiles.Size = new global::System.Drawing.Size(204, 28);
            this.btnDeleteFiles.TabIndex = 4;
            this.btnDeleteFiles.Text = "Удалить выделенные из ДСХД";
            this.toolTip1.SetToolTip(this.btnDeleteFiles, "Удаляет отмеченные в списке файлы из ДСХД: фрагменты удаляются на всех узлах, исходные файлы уходят в корзину.");
            this.btnDeleteFiles.UseVisualStyleBackColor = true;
            this.btnDeleteFiles.Click += new global::System.EventHandler(this.btnDeleteFiles_Click);
            // 
            // btnAddFiles
            // 
            this.btnAddFiles.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.btnAddFiles.Location = new global::System.Drawing.Point(550, 28);
            this.btnAddFiles.Name = "btnAddFiles";
            this.btnAddFiles.Size = new global::System.Drawing.Size(204, 28);
            this.btnAddFiles.TabIndex = 2;
            this.btnAddFiles.Text = "Открыть хранилище ДСХД";
            this.toolTip1.SetToolTip(this.btnAddFiles, "Открывает хранилище ДСХД в проводнике: файлы, которые нужно сохранить в ДСХД, кладутся туда.");
            this.btnAddFiles.UseVisualStyleBackColor = true;
            this.btnAddFiles.Click += new global::System.EventHandler(this.btnAddFiles_Click);
            // 
            // label5
            // 
            this.label5.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.label5.Location = new global::System.Drawing.Point(550, 222);
            this.label5.Name = "label5";
            this.label5.Size = new global::System.Drawing.Size(204, 16);
            this.label5.TabIndex = 8;
            this.label5.Text = "Резерв диска, МБ (шаг 128):";
            // 
            // nudStorageMb
            // 
            this.nudStorageMb.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.nudStorageMb.Increment = new global::System.Decimal(new int[] { 128, 0, 0, 0 });
            this.nudStorageMb.Location = new global::System.Drawing.Point(550, 240);
            this.nudStorageMb.Maximum = new global::System.Decimal(new int[] { 65536, 0, 0, 0 });
            this.nudStorageMb.Minimum = new global::System.Decimal(new int[] { 128, 0, 0, 0 });
            this.nudStorageMb.Name = "nudStorageMb";
            this.nudStorageMb.Size = new global::System.Drawing.Size(204, 23);
            this.nudStorageMb.TabIndex = 9;
            this.nudStorageMb.Value = new global::System.Decimal(new int[] { 128, 0, 0, 0 });
            this.nudStorageMb.ValueChanged += new global::System.EventHandler(this.nudStorageMb_ValueChanged);
            // 
            // lblRemoteQuota
            // 
            this.lblRemoteQuota.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            this.lblRemoteQuota.ForeColor = global::System.Drawing.Color.DimGray;
            this.lblRemoteQuota.Location = new global::System.Drawing.Point(550, 270);
            this.lblRemoteQuota.Name = "lblRemoteQuota";
            this.lblRemoteQuota.Size = new global::System.Drawing.Size(204, 34);
            this.lblRemoteQuota.TabIndex = 10;
            this.lblRemoteQuota.Text = "На других узлах: -";
            // 
            // tabTechFiles
            // 
            this.tabTechFiles.Controls.Add(this.lblPerechen);
            this.tabTechFiles.Controls.Add(this.lvSaveFiles);
            this.tabTechFiles.Controls.Add(this.btnAddFiles);
            this.tabTechFiles.Controls.Add(this.btnSearch);
            this.tabTechFiles.Controls.Add(this.btnDeleteFiles);
            this.tabTechFiles.Controls.Add(this.btnKeyBackup);
            this.tabTechFiles.Controls.Add(this.label8);
            this.tabTechFiles.Controls.Add(this.cboRSCode);
            this.tabTechFiles.Controls.Add(this.label5);
            this.tabTechFiles.Controls.Add(this.nudStorageMb);
            this.tabTechFiles.Controls.Add(this.lblRemoteQuota);
            this.tabTechFiles.Location = new global::System.Drawing.Point(4, 24);
            this.tabTechFiles.Name = "tabTechFiles";
            this.tabTechFiles.Size = new global::System.Drawing.Size(762, 477);
            this.tabTechFiles.TabIndex = 0;
            this.tabTechFiles.Text = "Файлы";
            this.tabTechFiles.UseVisualStyleBackColor = true;
            // 
            // tabTechNodes
            // 
            this.tabTechNodes.Controls.Add(this.label1);
            this.tabTechNodes.Controls.Add(this.dgvTopo);
            this.tabTechNodes.Controls.Add(this.label2);
            this.tabTechNodes.Controls.Add(this.dgvUptime);
            this.tabTechNodes.Controls.Add(this.txtBoxNewIP);
            this.tabTechNodes.Controls.Add(this.btnAddHost);
            this.tabTechNodes.Controls.Add(this.btnPing);
            this.tabTechNodes.Controls.Add(this.btnEtalon);
            this.tabTechNodes.Controls.Add(this.btnRepIndex);
            this.tabTechNodes.Controls.Add(this.btnHourCheck);
            this.tabTechNodes.Controls.Add(this.btnVerif);
            this.tabTechNodes.Location = new global::System.Drawing.Point(4, 24);
            this.tabTechNodes.Name = "tabTechNodes";
            this.tabTechNodes.Size = new global::System.Drawing.Size(762, 477);
            this.tabTechNodes.TabIndex = 1;
            this.tabTechNodes.Text = "Узлы";
            this.tabTechNodes.UseVisualStyleBackColor = true;
            // 
            // tabTechTables
            // 
            this.tabTechTables.Controls.Add(this.label3);
            this.tabTechTables.Controls.Add(this.btnRefresh);
            this.tabTechTables.Controls.Add(this.dgvSaved_data);
            this.tabTechTables.Controls.Add(this.label4);
            this.tabTechTables.Controls.Add(this.dgvSettings);
            this.tabTechTables.Controls.Add(this.label7);
            this.tabTechTables.Controls.Add(this.dgvActual_files);
            this.tabTechTables.Location = new global::System.Drawing.Point(4, 24);
            this.tabTechTables.Name = "tabTechTables";
            this.tabTechTables.Size = new global::System.Drawing.Size(762, 477);
            this.tabTechTables.TabIndex = 2;
            this.tabTechTables.Text = "Таблицы";
            this.tabTechTables.UseVisualStyleBackColor = true;
            // 
            // tabTechLog
            // 
            this.tabTechLog.Controls.Add(this.label6);
            this.tabTechLog.Controls.Add(this.cboLogFilter);
            this.tabTechLog.Controls.Add(this.txtLog1);
            this.tabTechLog.Controls.Add(this.lblTasks);
            this.tabTechLog.Controls.Add(this.dgvTasks);
            this.tabTechLog.Location = new global::System.Drawing.Point(4, 24);
            this.tabTechLog.Name = "tabTechLog";
            this.tabTechLog.Size = new global::System.Drawing.Size(762, 477);
            this.tabTechLog.TabIndex = 3;
            this.tabTechLog.Text = "Журнал и задачи";
            this.tabTechLog.UseVisualStyleBackColor = true;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new global::System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = global::System.Drawing.SystemColors.Control;
            this.ClientSize = new global::System.Drawing.Size(784, 585);
            this.Controls.Add(this.tabMain);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Font = new global::System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ДСХД";
            this.FormClosing += new global::System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Shown += new global::System.EventHandler(this.Form1_Shown);
            ((global::System.ComponentModel.ISupportInitialize)this.dgvTopo).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvUptime).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvSaved_data).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvSettings).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvActual_files).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)this.dgvTasks).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)this.nudStorageMb).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)this.trkHomeSpace).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.pnlHomeHeader.ResumeLayout(false);
            this.pnlHomeHeader.PerformLayout();
            this.pnlHomeUpdate.ResumeLayout(false);
            this.pnlHomeFirst.ResumeLayout(false);
            this.pnlHomeFirst.PerformLayout();
            this.grpHomeFiles.ResumeLayout(false);
            this.grpHomeSpace.ResumeLayout(false);
            this.grpHomeNet.ResumeLayout(false);
            this.grpHomeNet.PerformLayout();
            this.grpHomeKey.ResumeLayout(false);
            this.tlpHomeSettings.ResumeLayout(false);
            this.grpHomeActivity.ResumeLayout(false);
            this.grpHomeEvents.ResumeLayout(false);
            this.grpHomeEvents.PerformLayout();
            this.tlpHomeBottom.ResumeLayout(false);
            this.tlpHome.ResumeLayout(false);
            this.tabHome.ResumeLayout(false);
            this.tabHome.PerformLayout();
            this.tabTechFiles.ResumeLayout(false);
            this.tabTechFiles.PerformLayout();
            this.tabTechNodes.ResumeLayout(false);
            this.tabTechNodes.PerformLayout();
            this.tabTechTables.ResumeLayout(false);
            this.tabTechTables.PerformLayout();
            this.tabTechLog.ResumeLayout(false);
            this.tabTechLog.PerformLayout();
            this.tabTechSub.ResumeLayout(false);
            this.tabTech.ResumeLayout(false);
            this.tabMain.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
