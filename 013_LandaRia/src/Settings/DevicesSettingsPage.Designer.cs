namespace LandaRia.Settings
{
  partial class DevicesSettingsPage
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

    #region Component Designer generated code

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.timer1 = new System.Windows.Forms.Timer(this.components);
      this.listViewDevices = new System.Windows.Forms.ListView();
      this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
      this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
      this.buttonSettings = new System.Windows.Forms.Button();
      this.label1 = new System.Windows.Forms.Label();
      this.buttonPriorityUp = new System.Windows.Forms.Button();
      this.buttonPriorityDown = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // timer1
      // 
      this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
      // 
      // listViewDevices
      // 
      this.listViewDevices.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader5,
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
      this.listViewDevices.FullRowSelect = true;
      this.listViewDevices.HideSelection = false;
      this.listViewDevices.Location = new System.Drawing.Point(4, 5);
      this.listViewDevices.Name = "listViewDevices";
      this.listViewDevices.Size = new System.Drawing.Size(526, 313);
      this.listViewDevices.TabIndex = 1;
      this.listViewDevices.UseCompatibleStateImageBehavior = false;
      this.listViewDevices.View = System.Windows.Forms.View.Details;
      this.listViewDevices.SelectedIndexChanged += new System.EventHandler(this.listViewDevices_SelectedIndexChanged);
      this.listViewDevices.DoubleClick += new System.EventHandler(this.OnDeviceDoubleClick);
      // 
      // columnHeader5
      // 
      this.columnHeader5.Text = "Type";
      this.columnHeader5.Width = 44;
      // 
      // columnHeader1
      // 
      this.columnHeader1.Text = "Device";
      this.columnHeader1.Width = 255;
      // 
      // columnHeader2
      // 
      this.columnHeader2.Text = "Present";
      this.columnHeader2.Width = 48;
      // 
      // columnHeader3
      // 
      this.columnHeader3.Text = "Enabled";
      this.columnHeader3.Width = 52;
      // 
      // columnHeader4
      // 
      this.columnHeader4.Text = "Channels";
      this.columnHeader4.Width = 99;
      // 
      // buttonSettings
      // 
      this.buttonSettings.Location = new System.Drawing.Point(4, 324);
      this.buttonSettings.Name = "buttonSettings";
      this.buttonSettings.Size = new System.Drawing.Size(102, 23);
      this.buttonSettings.TabIndex = 2;
      this.buttonSettings.Text = "Device Setup";
      this.buttonSettings.UseVisualStyleBackColor = true;
      this.buttonSettings.Click += new System.EventHandler(this.buttonSettings_Click);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(358, 329);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(78, 13);
      this.label1.TabIndex = 3;
      this.label1.Text = "Device Priority:";
      // 
      // buttonPriorityUp
      // 
      this.buttonPriorityUp.Location = new System.Drawing.Point(433, 324);
      this.buttonPriorityUp.Name = "buttonPriorityUp";
      this.buttonPriorityUp.Size = new System.Drawing.Size(47, 23);
      this.buttonPriorityUp.TabIndex = 4;
      this.buttonPriorityUp.Text = "Up";
      this.buttonPriorityUp.UseVisualStyleBackColor = true;
      this.buttonPriorityUp.Click += new System.EventHandler(this.buttonPriorityUp_Click);
      // 
      // buttonPriorityDown
      // 
      this.buttonPriorityDown.Location = new System.Drawing.Point(483, 324);
      this.buttonPriorityDown.Name = "buttonPriorityDown";
      this.buttonPriorityDown.Size = new System.Drawing.Size(47, 23);
      this.buttonPriorityDown.TabIndex = 5;
      this.buttonPriorityDown.Text = "Down";
      this.buttonPriorityDown.UseVisualStyleBackColor = true;
      this.buttonPriorityDown.Click += new System.EventHandler(this.buttonPriorityDown_Click);
      // 
      // DevicesSettingsPage
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.buttonPriorityDown);
      this.Controls.Add(this.buttonPriorityUp);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.buttonSettings);
      this.Controls.Add(this.listViewDevices);
      this.Name = "DevicesSettingsPage";
      this.Load += new System.EventHandler(this.DevicesSettingsPage_Load);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Timer timer1;
    private System.Windows.Forms.ListView listViewDevices;
    private System.Windows.Forms.ColumnHeader columnHeader1;
    private System.Windows.Forms.ColumnHeader columnHeader2;
    private System.Windows.Forms.Button buttonSettings;
    private System.Windows.Forms.ColumnHeader columnHeader3;
    private System.Windows.Forms.ColumnHeader columnHeader4;
    private System.Windows.Forms.ColumnHeader columnHeader5;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Button buttonPriorityUp;
    private System.Windows.Forms.Button buttonPriorityDown;
  }
}
