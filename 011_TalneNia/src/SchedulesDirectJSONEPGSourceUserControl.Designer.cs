using NorveRix;

namespace TalneNia
{
  partial class SchedulesDirectJSONEPGSourceUserControl
  {
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Clean up any resources being used.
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

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.label1 = new System.Windows.Forms.Label();
      this.comboBoxLineup = new LandaRia.CustomComboBox();
      this.buttonManageLineup = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(1, 14);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(42, 13);
      this.label1.TabIndex = 0;
      this.label1.Text = "Lineup:";
      // 
      // comboBoxLineup
      // 
      this.comboBoxLineup.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
      this.comboBoxLineup.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxLineup.FormattingEnabled = true;
      this.comboBoxLineup.Items.AddRange(new object[] {
            "...manage lineups..."});
      this.comboBoxLineup.Location = new System.Drawing.Point(65, 11);
      this.comboBoxLineup.Name = "comboBoxLineup";
      this.comboBoxLineup.Size = new System.Drawing.Size(283, 21);
      this.comboBoxLineup.TabIndex = 1;
      this.comboBoxLineup.SelectedIndexChanged += new System.EventHandler(this.comboBoxLineup_SelectedIndexChanged);
      // 
      // buttonManageLineup
      // 
      this.buttonManageLineup.Location = new System.Drawing.Point(354, 11);
      this.buttonManageLineup.Name = "buttonManageLineup";
      this.buttonManageLineup.Size = new System.Drawing.Size(24, 21);
      this.buttonManageLineup.TabIndex = 19;
      this.buttonManageLineup.Text = "...";
      this.buttonManageLineup.UseVisualStyleBackColor = true;
      this.buttonManageLineup.Click += new System.EventHandler(this.buttonManageLineup_Click);
      // 
      // SchedulesDirectJSONEPGSourceUserControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.buttonManageLineup);
      this.Controls.Add(this.comboBoxLineup);
      this.Controls.Add(this.label1);
      this.Name = "SchedulesDirectJSONEPGSourceUserControl";
      this.Size = new System.Drawing.Size(381, 99);
      this.Load += new System.EventHandler(this.SchedulesDirectJSONEPGSourceUserControl_Load);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.ComboBox comboBoxLineup;
    private System.Windows.Forms.Button buttonManageLineup;
  }
}
