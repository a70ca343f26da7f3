namespace DbMigrate
{
    partial class DbMigrate
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DbMigrate));
            this.buttonSource = new System.Windows.Forms.Button();
            this.tabControlSource = new System.Windows.Forms.TabControl();
            this.tabSource = new System.Windows.Forms.TabPage();
            this.listBoxSummary = new System.Windows.Forms.ListBox();
            this.tabMigrate = new System.Windows.Forms.TabPage();
            this.textBoxNULL = new System.Windows.Forms.TextBox();
            this.labelNULL = new System.Windows.Forms.Label();
            this.textBoxLineFeed = new System.Windows.Forms.TextBox();
            this.labelLineFeed = new System.Windows.Forms.Label();
            this.textBoxTextEncloser = new System.Windows.Forms.TextBox();
            this.labelTxtEncloser = new System.Windows.Forms.Label();
            this.textBoxColDelimiter = new System.Windows.Forms.TextBox();
            this.labelFieldDel = new System.Windows.Forms.Label();
            this.textBoxCPULoad = new System.Windows.Forms.TextBox();
            this.pictureBoxTiming = new System.Windows.Forms.PictureBox();
            this.labelCPULoad = new System.Windows.Forms.Label();
            this.textBoxWorkers = new System.Windows.Forms.TextBox();
            this.labelWorkers = new System.Windows.Forms.Label();
            this.textBoxCPUCore = new System.Windows.Forms.TextBox();
            this.labelCPUCores = new System.Windows.Forms.Label();
            this.tabControlTask = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.labelTask1 = new System.Windows.Forms.Label();
            this.listBoxTaskLog1 = new System.Windows.Forms.ListBox();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.labelTask2 = new System.Windows.Forms.Label();
            this.listBoxTaskLog2 = new System.Windows.Forms.ListBox();
            this.tabPageUserLog = new System.Windows.Forms.TabPage();
            this.labelEvents = new System.Windows.Forms.Label();
            this.groupBoxTime = new System.Windows.Forms.GroupBox();
            this.labelTimeLeft = new System.Windows.Forms.Label();
            this.labelTimeElapsed = new System.Windows.Forms.Label();
            this.textBoxElapsed = new System.Windows.Forms.TextBox();
            this.textBoxTimeLeft = new System.Windows.Forms.TextBox();
            this.groupBoxSpace = new System.Windows.Forms.GroupBox();
            this.textBoxFreeSpace = new System.Windows.Forms.TextBox();
            this.labelFree = new System.Windows.Forms.Label();
            this.textBoxEstimate = new System.Windows.Forms.TextBox();
            this.labelEstimate = new System.Windows.Forms.Label();
            this.groupBoxDays = new System.Windows.Forms.GroupBox();
            this.textBoxDaysLeft = new System.Windows.Forms.TextBox();
            this.labelLeftDays = new System.Windows.Forms.Label();
            this.textBoxTotalDays = new System.Windows.Forms.TextBox();
            this.labelTotalDays = new System.Windows.Forms.Label();
            this.listBoxUserLog = new System.Windows.Forms.ListBox();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.buttonStart = new System.Windows.Forms.Button();
            this.timerUpdate = new System.Windows.Forms.Timer(this.components);
            this.buttonExportTo = new System.Windows.Forms.Button();
            this.textBoxExportTo = new System.Windows.Forms.TextBox();
            this.comboBoxSource = new System.Windows.Forms.ComboBox();
            this.labelExportTo = new System.Windows.Forms.Label();
            this.labelGardeRo = new System.Windows.Forms.Label();
            this.buttonReset = new System.Windows.Forms.Button();
            this.checkBoxMigrate = new System.Windows.Forms.CheckBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.tabControlSource.SuspendLayout();
            this.tabSource.SuspendLayout();
            this.tabMigrate.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxTiming)).BeginInit();
            this.tabControlTask.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPageUserLog.SuspendLayout();
            this.groupBoxTime.SuspendLayout();
            this.groupBoxSpace.SuspendLayout();
            this.groupBoxDays.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonSource
            // 
            resources.ApplyResources(this.buttonSource, "buttonSource");
            this.buttonSource.Name = "buttonSource";
            this.buttonSource.UseVisualStyleBackColor = true;
            this.buttonSource.Click += new System.EventHandler(this.buttonSource_Click);
            // 
            // tabControlSource
            // 
            resources.ApplyResources(this.tabControlSource, "tabControlSource");
            this.tabControlSource.Controls.Add(this.tabSource);
            this.tabControlSource.Controls.Add(this.tabMigrate);
            this.tabControlSource.Controls.Add(this.tabPageUserLog);
            this.tabControlSource.Name = "tabControlSource";
            this.tabControlSource.SelectedIndex = 0;
            // 
            // tabSource
            // 
            this.tabSource.Controls.Add(this.listBoxSummary);
            resources.ApplyResources(this.tabSource, "tabSource");
            this.tabSource.Name = "tabSource";
            this.tabSource.UseVisualStyleBackColor = true;
            // 
            // listBoxSummary
            // 
            resources.ApplyResources(this.listBoxSummary, "listBoxSummary");
            this.listBoxSummary.FormattingEnabled = true;
            this.listBoxSummary.Name = "listBoxSummary";
            // 
            // tabMigrate
            // 
            this.tabMigrate.Controls.Add(this.textBoxNULL);
            this.tabMigrate.Controls.Add(this.labelNULL);
            this.tabMigrate.Controls.Add(this.textBoxLineFeed);
            this.tabMigrate.Controls.Add(this.labelLineFeed);
            this.tabMigrate.Controls.Add(this.textBoxTextEncloser);
            this.tabMigrate.Controls.Add(this.labelTxtEncloser);
            this.tabMigrate.Controls.Add(this.textBoxColDelimiter);
            this.tabMigrate.Controls.Add(this.labelFieldDel);
            this.tabMigrate.Controls.Add(this.textBoxCPULoad);
            this.tabMigrate.Controls.Add(this.pictureBoxTiming);
            this.tabMigrate.Controls.Add(this.labelCPULoad);
            this.tabMigrate.Controls.Add(this.textBoxWorkers);
            this.tabMigrate.Controls.Add(this.labelWorkers);
            this.tabMigrate.Controls.Add(this.textBoxCPUCore);
            this.tabMigrate.Controls.Add(this.labelCPUCores);
            this.tabMigrate.Controls.Add(this.tabControlTask);
            resources.ApplyResources(this.tabMigrate, "tabMigrate");
            this.tabMigrate.Name = "tabMigrate";
            this.tabMigrate.UseVisualStyleBackColor = true;
            // 
            // textBoxNULL
            // 
            resources.ApplyResources(this.textBoxNULL, "textBoxNULL");
            this.textBoxNULL.Name = "textBoxNULL";
            // 
            // labelNULL
            // 
            resources.ApplyResources(this.labelNULL, "labelNULL");
            this.labelNULL.Name = "labelNULL";
            // 
            // textBoxLineFeed
            // 
            resources.ApplyResources(this.textBoxLineFeed, "textBoxLineFeed");
            this.textBoxLineFeed.Name = "textBoxLineFeed";
            // 
            // labelLineFeed
            // 
            resources.ApplyResources(this.labelLineFeed, "labelLineFeed");
            this.labelLineFeed.Name = "labelLineFeed";
            // 
            // textBoxTextEncloser
            // 
            resources.ApplyResources(this.textBoxTextEncloser, "textBoxTextEncloser");
            this.textBoxTextEncloser.Name = "textBoxTextEncloser";
            // 
            // labelTxtEncloser
            // 
            resources.ApplyResources(this.labelTxtEncloser, "labelTxtEncloser");
            this.labelTxtEncloser.Name = "labelTxtEncloser";
            // 
            // textBoxColDelimiter
            // 
            resources.ApplyResources(this.textBoxColDelimiter, "textBoxColDelimiter");
            this.textBoxColDelimiter.Name = "textBoxColDelimiter";
            // 
            // labelFieldDel
            // 
            resources.ApplyResources(this.labelFieldDel, "labelFieldDel");
            this.labelFieldDel.Name = "labelFieldDel";
            // 
            // textBoxCPULoad
            // 
            resources.ApplyResources(this.textBoxCPULoad, "textBoxCPULoad");
            this.textBoxCPULoad.Name = "textBoxCPULoad";
            this.textBoxCPULoad.ReadOnly = true;
            this.textBoxCPULoad.TabStop = false;
            // 
            // pictureBoxTiming
            // 
            resources.ApplyResources(this.pictureBoxTiming, "pictureBoxTiming");
            this.pictureBoxTiming.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.pictureBoxTiming.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxTiming.Name = "pictureBoxTiming";
            this.pictureBoxTiming.TabStop = false;
            // 
            // labelCPULoad
            // 
            resources.ApplyResources(this.labelCPULoad, "labelCPULoad");
            this.labelCPULoad.Name = "labelCPULoad";
            // 
            // textBoxWorkers
            // 
            resources.ApplyResources(this.textBoxWorkers, "textBoxWorkers");
            this.textBoxWorkers.Name = "textBoxWorkers";
            // 
            // labelWorkers
            // 
            resources.ApplyResources(this.labelWorkers, "labelWorkers");
            this.labelWorkers.Name = "labelWorkers";
            // 
            // textBoxCPUCore
            // 
            resources.ApplyResources(this.textBoxCPUCore, "textBoxCPUCore");
            this.textBoxCPUCore.Name = "textBoxCPUCore";
            this.textBoxCPUCore.ReadOnly = true;
            this.textBoxCPUCore.TabStop = false;
            // 
            // labelCPUCores
            // 
            resources.ApplyResources(this.labelCPUCores, "labelCPUCores");
            this.labelCPUCores.Name = "labelCPUCores";
            // 
            // tabControlTask
            // 
            resources.ApplyResources(this.tabControlTask, "tabControlTask");
            this.tabControlTask.Controls.Add(this.tabPage1);
            this.tabControlTask.Controls.Add(this.tabPage2);
            this.tabControlTask.Name = "tabControlTask";
            this.tabControlTask.SelectedIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.labelTask1);
            this.tabPage1.Controls.Add(this.listBoxTaskLog1);
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // labelTask1
            // 
            resources.ApplyResources(this.labelTask1, "labelTask1");
            this.labelTask1.Name = "labelTask1";
            // 
            // listBoxTaskLog1
            // 
            resources.ApplyResources(this.listBoxTaskLog1, "listBoxTaskLog1");
            this.listBoxTaskLog1.FormattingEnabled = true;
            this.listBoxTaskLog1.Name = "listBoxTaskLog1";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.labelTask2);
            this.tabPage2.Controls.Add(this.listBoxTaskLog2);
            resources.ApplyResources(this.tabPage2, "tabPage2");
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // labelTask2
            // 
            resources.ApplyResources(this.labelTask2, "labelTask2");
            this.labelTask2.Name = "labelTask2";
            // 
            // listBoxTaskLog2
            // 
            resources.ApplyResources(this.listBoxTaskLog2, "listBoxTaskLog2");
            this.listBoxTaskLog2.FormattingEnabled = true;
            this.listBoxTaskLog2.Name = "listBoxTaskLog2";
            // 
            // tabPageUserLog
            // 
            this.tabPageUserLog.Controls.Add(this.labelEvents);
            this.tabPageUserLog.Controls.Add(this.groupBoxTime);
            this.tabPageUserLog.Controls.Add(this.groupBoxSpace);
            this.tabPageUserLog.Controls.Add(this.groupBoxDays);
            this.tabPageUserLog.Controls.Add(this.listBoxUserLog);
            this.tabPageUserLog.Controls.Add(this.progressBar);
            resources.ApplyResources(this.tabPageUserLog, "tabPageUserLog");
            this.tabPageUserLog.Name = "tabPageUserLog";
            this.tabPageUserLog.UseVisualStyleBackColor = true;
            // 
            // labelEvents
            // 
            resources.ApplyResources(this.labelEvents, "labelEvents");
            this.labelEvents.Name = "labelEvents";
            // 
            // groupBoxTime
            // 
            this.groupBoxTime.Controls.Add(this.labelTimeLeft);
            this.groupBoxTime.Controls.Add(this.labelTimeElapsed);
            this.groupBoxTime.Controls.Add(this.textBoxElapsed);
            this.groupBoxTime.Controls.Add(this.textBoxTimeLeft);
            resources.ApplyResources(this.groupBoxTime, "groupBoxTime");
            this.groupBoxTime.Name = "groupBoxTime";
            this.groupBoxTime.TabStop = false;
            // 
            // labelTimeLeft
            // 
            resources.ApplyResources(this.labelTimeLeft, "labelTimeLeft");
            this.labelTimeLeft.Name = "labelTimeLeft";
            // 
            // labelTimeElapsed
            // 
            resources.ApplyResources(this.labelTimeElapsed, "labelTimeElapsed");
            this.labelTimeElapsed.Name = "labelTimeElapsed";
            // 
            // textBoxElapsed
            // 
            resources.ApplyResources(this.textBoxElapsed, "textBoxElapsed");
            this.textBoxElapsed.Name = "textBoxElapsed";
            this.textBoxElapsed.ReadOnly = true;
            this.textBoxElapsed.TabStop = false;
            this.toolTip.SetToolTip(this.textBoxElapsed, resources.GetString("textBoxElapsed.ToolTip"));
            // 
            // textBoxTimeLeft
            // 
            resources.ApplyResources(this.textBoxTimeLeft, "textBoxTimeLeft");
            this.textBoxTimeLeft.Name = "textBoxTimeLeft";
            this.textBoxTimeLeft.ReadOnly = true;
            this.textBoxTimeLeft.TabStop = false;
            this.toolTip.SetToolTip(this.textBoxTimeLeft, resources.GetString("textBoxTimeLeft.ToolTip"));
            // 
            // groupBoxSpace
            // 
            this.groupBoxSpace.Controls.Add(this.textBoxFreeSpace);
            this.groupBoxSpace.Controls.Add(this.labelFree);
            this.groupBoxSpace.Controls.Add(this.textBoxEstimate);
            this.groupBoxSpace.Controls.Add(this.labelEstimate);
            resources.ApplyResources(this.groupBoxSpace, "groupBoxSpace");
            this.groupBoxSpace.Name = "groupBoxSpace";
            this.groupBoxSpace.TabStop = false;
            // 
            // textBoxFreeSpace
            // 
            resources.ApplyResources(this.textBoxFreeSpace, "textBoxFreeSpace");
            this.textBoxFreeSpace.Name = "textBoxFreeSpace";
            this.textBoxFreeSpace.ReadOnly = true;
            this.toolTip.SetToolTip(this.textBoxFreeSpace, resources.GetString("textBoxFreeSpace.ToolTip"));
            // 
            // labelFree
            // 
            resources.ApplyResources(this.labelFree, "labelFree");
            this.labelFree.Name = "labelFree";
            // 
            // textBoxEstimate
            // 
            resources.ApplyResources(this.textBoxEstimate, "textBoxEstimate");
            this.textBoxEstimate.Name = "textBoxEstimate";
            this.textBoxEstimate.ReadOnly = true;
            this.toolTip.SetToolTip(this.textBoxEstimate, resources.GetString("textBoxEstimate.ToolTip"));
            // 
            // labelEstimate
            // 
            resources.ApplyResources(this.labelEstimate, "labelEstimate");
            this.labelEstimate.Name = "labelEstimate";
            // 
            // groupBoxDays
            // 
            this.groupBoxDays.Controls.Add(this.textBoxDaysLeft);
            this.groupBoxDays.Controls.Add(this.labelLeftDays);
            this.groupBoxDays.Controls.Add(this.textBoxTotalDays);
            this.groupBoxDays.Controls.Add(this.labelTotalDays);
            resources.ApplyResources(this.groupBoxDays, "groupBoxDays");
            this.groupBoxDays.Name = "groupBoxDays";
            this.groupBoxDays.TabStop = false;
            // 
            // textBoxDaysLeft
            // 
            resources.ApplyResources(this.textBoxDaysLeft, "textBoxDaysLeft");
            this.textBoxDaysLeft.Name = "textBoxDaysLeft";
            this.textBoxDaysLeft.ReadOnly = true;
            this.toolTip.SetToolTip(this.textBoxDaysLeft, resources.GetString("textBoxDaysLeft.ToolTip"));
            // 
            // labelLeftDays
            // 
            resources.ApplyResources(this.labelLeftDays, "labelLeftDays");
            this.labelLeftDays.Name = "labelLeftDays";
            // 
            // textBoxTotalDays
            // 
            resources.ApplyResources(this.textBoxTotalDays, "textBoxTotalDays");
            this.textBoxTotalDays.Name = "textBoxTotalDays";
            this.textBoxTotalDays.ReadOnly = true;
            this.toolTip.SetToolTip(this.textBoxTotalDays, resources.GetString("textBoxTotalDays.ToolTip"));
            // 
            // labelTotalDays
            // 
            resources.ApplyResources(this.labelTotalDays, "labelTotalDays");
            this.labelTotalDays.Name = "labelTotalDays";
            // 
            // listBoxUserLog
            // 
            resources.ApplyResources(this.listBoxUserLog, "listBoxUserLog");
            this.listBoxUserLog.FormattingEnabled = true;
            this.listBoxUserLog.Name = "listBoxUserLog";
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            // 
            // buttonStart
            // 
            resources.ApplyResources(this.buttonStart, "buttonStart");
            this.buttonStart.Name = "buttonStart";
            this.toolTip.SetToolTip(this.buttonStart, resources.GetString("buttonStart.ToolTip"));
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // timerUpdate
            // 
            this.timerUpdate.Interval = 200;
            this.timerUpdate.Tick += new System.EventHandler(this.timerUpdate_Tick);
            // 
            // buttonExportTo
            // 
            resources.ApplyResources(this.buttonExportTo, "buttonExportTo");
            this.buttonExportTo.Name = "buttonExportTo";
            this.buttonExportTo.UseVisualStyleBackColor = true;
            this.buttonExportTo.Click += new System.EventHandler(this.buttonExportTo_Click);
            // 
            // textBoxExportTo
            // 
            resources.ApplyResources(this.textBoxExportTo, "textBoxExportTo");
            this.textBoxExportTo.Cursor = System.Windows.Forms.Cursors.No;
            this.textBoxExportTo.Name = "textBoxExportTo";
            this.textBoxExportTo.ReadOnly = true;
            this.textBoxExportTo.TabStop = false;
            // 
            // comboBoxSource
            // 
            resources.ApplyResources(this.comboBoxSource, "comboBoxSource");
            this.comboBoxSource.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSource.FormattingEnabled = true;
            this.comboBoxSource.Name = "comboBoxSource";
            this.comboBoxSource.SelectedIndexChanged += new System.EventHandler(this.comboBoxSource_SelectedIndexChanged);
            // 
            // labelExportTo
            // 
            resources.ApplyResources(this.labelExportTo, "labelExportTo");
            this.labelExportTo.Name = "labelExportTo";
            // 
            // labelGardeRo
            // 
            resources.ApplyResources(this.labelGardeRo, "labelGardeRo");
            this.labelGardeRo.Name = "labelGardeRo";
            // 
            // buttonReset
            // 
            resources.ApplyResources(this.buttonReset, "buttonReset");
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.UseVisualStyleBackColor = true;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // checkBoxMigrate
            // 
            resources.ApplyResources(this.checkBoxMigrate, "checkBoxMigrate");
            this.checkBoxMigrate.Name = "checkBoxMigrate";
            this.checkBoxMigrate.UseVisualStyleBackColor = true;
            this.checkBoxMigrate.CheckedChanged += new System.EventHandler(this.checkBoxMigrate_CheckedChanged);
            // 
            // toolTip
            // 
            this.toolTip.AutoPopDelay = 3000;
            this.toolTip.InitialDelay = 500;
            this.toolTip.ReshowDelay = 100;
            this.toolTip.ShowAlways = true;
            // 
            // DbMigrate
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.checkBoxMigrate);
            this.Controls.Add(this.buttonReset);
            this.Controls.Add(this.labelGardeRo);
            this.Controls.Add(this.labelExportTo);
            this.Controls.Add(this.comboBoxSource);
            this.Controls.Add(this.tabControlSource);
            this.Controls.Add(this.textBoxExportTo);
            this.Controls.Add(this.buttonExportTo);
            this.Controls.Add(this.buttonSource);
            this.Controls.Add(this.buttonStart);
            this.Name = "DbMigrate";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DbMigrate_FormClosing);
            this.Load += new System.EventHandler(this.DbMigrate_Load);
            this.Resize += new System.EventHandler(this.DbMigrate_Resize);
            this.tabControlSource.ResumeLayout(false);
            this.tabSource.ResumeLayout(false);
            this.tabMigrate.ResumeLayout(false);
            this.tabMigrate.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxTiming)).EndInit();
            this.tabControlTask.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPageUserLog.ResumeLayout(false);
            this.tabPageUserLog.PerformLayout();
            this.groupBoxTime.ResumeLayout(false);
            this.groupBoxTime.PerformLayout();
            this.groupBoxSpace.ResumeLayout(false);
            this.groupBoxSpace.PerformLayout();
            this.groupBoxDays.ResumeLayout(false);
            this.groupBoxDays.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button buttonSource;
        private System.Windows.Forms.TabControl tabControlSource;
        private System.Windows.Forms.TabPage tabSource;
        private System.Windows.Forms.TabPage tabMigrate;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.TextBox textBoxCPUCore;
        private System.Windows.Forms.Label labelCPUCores;
        private System.Windows.Forms.TabControl tabControlTask;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Label labelTask1;
        private System.Windows.Forms.ListBox listBoxTaskLog1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Timer timerUpdate;
        private System.Windows.Forms.ListBox listBoxSummary;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.TextBox textBoxWorkers;
        private System.Windows.Forms.Label labelWorkers;
        private System.Windows.Forms.TextBox textBoxCPULoad;
        private System.Windows.Forms.Label labelCPULoad;
        private System.Windows.Forms.Label labelTask2;
        private System.Windows.Forms.ListBox listBoxTaskLog2;
        private System.Windows.Forms.PictureBox pictureBoxTiming;
        private System.Windows.Forms.TextBox textBoxTextEncloser;
        private System.Windows.Forms.Label labelTxtEncloser;
        private System.Windows.Forms.TextBox textBoxColDelimiter;
        private System.Windows.Forms.Label labelFieldDel;
        private System.Windows.Forms.Button buttonExportTo;
        private System.Windows.Forms.TextBox textBoxExportTo;
        private System.Windows.Forms.TextBox textBoxTimeLeft;
        private System.Windows.Forms.TextBox textBoxElapsed;
        private System.Windows.Forms.TextBox textBoxLineFeed;
        private System.Windows.Forms.Label labelLineFeed;
        private System.Windows.Forms.TextBox textBoxNULL;
        private System.Windows.Forms.Label labelNULL;
        private System.Windows.Forms.ComboBox comboBoxSource;
        private System.Windows.Forms.TabPage tabPageUserLog;
        private System.Windows.Forms.ListBox listBoxUserLog;
        private System.Windows.Forms.GroupBox groupBoxDays;
        private System.Windows.Forms.GroupBox groupBoxTime;
        private System.Windows.Forms.Label labelTimeLeft;
        private System.Windows.Forms.Label labelTimeElapsed;
        private System.Windows.Forms.GroupBox groupBoxSpace;
        private System.Windows.Forms.Label labelFree;
        private System.Windows.Forms.TextBox textBoxEstimate;
        private System.Windows.Forms.Label labelEstimate;
        private System.Windows.Forms.TextBox textBoxDaysLeft;
        private System.Windows.Forms.Label labelLeftDays;
        private System.Windows.Forms.TextBox textBoxTotalDays;
        private System.Windows.Forms.Label labelTotalDays;
        private System.Windows.Forms.Label labelEvents;
        private System.Windows.Forms.Label labelExportTo;
        private System.Windows.Forms.Label labelGardeRo;
        private System.Windows.Forms.TextBox textBoxFreeSpace;
        private System.Windows.Forms.Button buttonReset;
        private System.Windows.Forms.CheckBox checkBoxMigrate;
        private System.Windows.Forms.ToolTip toolTip;
    }
}
