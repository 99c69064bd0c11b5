using NorveRix;
using System.Windows.Forms;
using System;
namespace TalneNia
{
    partial class TVMediaEPGSourceUserControl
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
            this.comboBoxLineup = new LandaRia.CustomComboBox();
            this.label1 = new Label();
            this.SuspendLayout();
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
            this.comboBoxLineup.Size = new System.Drawing.Size(313, 21);
            this.comboBoxLineup.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(1, 14);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(42, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Lineup:";
            // 
            // TVMediaEPGSourceUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.comboBoxLineup);
            this.Controls.Add(this.label1);
            this.Name = "TVMediaEPGSourceUserControl";
            this.Size = new System.Drawing.Size(381, 99);
            this.Load += new System.EventHandler(TVMediaEPGSourceUserControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        private Label label1;
        private LandaRia.CustomComboBox comboBoxLineup;
        #endregion

    }
}
