namespace WifiCredentialsLoader
{
    partial class MainForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private ComboBox comboBoxComPort;
        private Label labelComPort;
        private TextBox textBoxSsid;
        private Label labelSsid;
        private TextBox textBoxPassword;
        private Label labelPassword;
        private Button buttonStart;
        private Label labelState;
        private Label labelStateInfo;
        private GroupBox groupBoxConfig;
        private Button buttonComPortRefresh;
        private System.Windows.Forms.Timer timerTick;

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
            components = new System.ComponentModel.Container();
            comboBoxComPort = new ComboBox();
            labelComPort = new Label();
            textBoxSsid = new TextBox();
            labelSsid = new Label();
            textBoxPassword = new TextBox();
            labelPassword = new Label();
            buttonStart = new Button();
            labelState = new Label();
            labelStateInfo = new Label();
            groupBoxConfig = new GroupBox();
            buttonComPortRefresh = new Button();
            timerTick = new System.Windows.Forms.Timer(components);
            groupBoxConfig.SuspendLayout();
            SuspendLayout();
            // 
            // comboBoxComPort
            // 
            comboBoxComPort.FormattingEnabled = true;
            comboBoxComPort.Location = new Point(111, 24);
            comboBoxComPort.Name = "comboBoxComPort";
            comboBoxComPort.Size = new Size(301, 23);
            comboBoxComPort.TabIndex = 0;
            // 
            // labelComPort
            // 
            labelComPort.AutoSize = true;
            labelComPort.Location = new Point(40, 27);
            labelComPort.Name = "labelComPort";
            labelComPort.Size = new Size(60, 15);
            labelComPort.TabIndex = 1;
            labelComPort.Text = "COM Port";
            labelComPort.Click += labelComPort_Click;
            // 
            // textBoxSsid
            // 
            textBoxSsid.Location = new Point(111, 53);
            textBoxSsid.Name = "textBoxSsid";
            textBoxSsid.Size = new Size(382, 23);
            textBoxSsid.TabIndex = 2;
            // 
            // labelSsid
            // 
            labelSsid.AutoSize = true;
            labelSsid.Location = new Point(70, 56);
            labelSsid.Name = "labelSsid";
            labelSsid.Size = new Size(30, 15);
            labelSsid.TabIndex = 3;
            labelSsid.Text = "SSID";
            labelSsid.Click += labelSsid_Click;
            // 
            // textBoxPassword
            // 
            textBoxPassword.Location = new Point(111, 82);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.Size = new Size(382, 23);
            textBoxPassword.TabIndex = 4;
            textBoxPassword.TextChanged += textBoxPassword_TextChanged;
            // 
            // labelPassword
            // 
            labelPassword.AutoSize = true;
            labelPassword.Location = new Point(48, 85);
            labelPassword.Name = "labelPassword";
            labelPassword.Size = new Size(57, 15);
            labelPassword.TabIndex = 5;
            labelPassword.Text = "Password";
            // 
            // buttonStart
            // 
            buttonStart.Location = new Point(357, 122);
            buttonStart.Name = "buttonStart";
            buttonStart.RightToLeft = RightToLeft.Yes;
            buttonStart.Size = new Size(136, 23);
            buttonStart.TabIndex = 6;
            buttonStart.Text = "Start";
            buttonStart.UseVisualStyleBackColor = true;
            buttonStart.Click += buttonStart_Click;
            // 
            // labelState
            // 
            labelState.AutoSize = true;
            labelState.Location = new Point(12, 207);
            labelState.Name = "labelState";
            labelState.Size = new Size(39, 15);
            labelState.TabIndex = 7;
            labelState.Text = "Status";
            labelState.Click += labelState_Click;
            // 
            // labelStateInfo
            // 
            labelStateInfo.AutoSize = true;
            labelStateInfo.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            labelStateInfo.Location = new Point(110, 196);
            labelStateInfo.Name = "labelStateInfo";
            labelStateInfo.Size = new Size(154, 28);
            labelStateInfo.TabIndex = 8;
            labelStateInfo.Text = "Not Connected";
            // 
            // groupBoxConfig
            // 
            groupBoxConfig.Controls.Add(buttonComPortRefresh);
            groupBoxConfig.Controls.Add(buttonStart);
            groupBoxConfig.Controls.Add(comboBoxComPort);
            groupBoxConfig.Controls.Add(labelComPort);
            groupBoxConfig.Controls.Add(labelPassword);
            groupBoxConfig.Controls.Add(textBoxSsid);
            groupBoxConfig.Controls.Add(textBoxPassword);
            groupBoxConfig.Controls.Add(labelSsid);
            groupBoxConfig.Location = new Point(12, 11);
            groupBoxConfig.Name = "groupBoxConfig";
            groupBoxConfig.Size = new Size(499, 164);
            groupBoxConfig.TabIndex = 9;
            groupBoxConfig.TabStop = false;
            groupBoxConfig.Text = "Config";
            // 
            // buttonComPortRefresh
            // 
            buttonComPortRefresh.Location = new Point(418, 24);
            buttonComPortRefresh.Name = "buttonComPortRefresh";
            buttonComPortRefresh.Size = new Size(75, 23);
            buttonComPortRefresh.TabIndex = 7;
            buttonComPortRefresh.Text = "Refresh";
            buttonComPortRefresh.UseVisualStyleBackColor = true;
            buttonComPortRefresh.Click += buttonComPortRefresh_Click;
            // 
            // timerTick
            // 
            timerTick.Interval = 1;
            timerTick.Tick += timerTick_Tick;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(523, 244);
            Controls.Add(labelStateInfo);
            Controls.Add(labelState);
            Controls.Add(groupBoxConfig);
            Name = "MainForm";
            Text = "Northwind Wifi Credential Loader v1.0.0";
            Load += MainForm_Load;
            groupBoxConfig.ResumeLayout(false);
            groupBoxConfig.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
