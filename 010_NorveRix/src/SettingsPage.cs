using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NorveRix
{
    /// <summary>
    /// Base page for settings screens. Subclasses override SaveSettings and OnClose, whose base
    /// versions do nothing.
    /// </summary>
    public class SettingsPage : System.Windows.Forms.UserControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public SettingsPage()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        private void DeviceSetupPage_Load(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// Called by the host to save changes. The base version saves nothing.
        /// </summary>
        public virtual void SaveSettings()
        {

        }

        /// <summary>
        /// Called when the page closes. The base version releases nothing.
        /// </summary>
        public virtual void OnClose()
        {

        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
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
            this.SuspendLayout();
            // 
            // SettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "SettingsPage";
            this.Size = new System.Drawing.Size(596, 437);
            this.Load += new System.EventHandler(this.DeviceSetupPage_Load);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
