namespace TalneNia
{
	partial class ChannelGroupsForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChannelGroupsForm));
			this.buttonRename = new System.Windows.Forms.Button();
			this.treeViewSuites = new System.Windows.Forms.TreeView();
			this.listViewChannels = new System.Windows.Forms.ListView();
			this.columnHeaderPreset = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderSource = new System.Windows.Forms.ColumnHeader();
			this.buttonRemove = new System.Windows.Forms.Button();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.columnHeaderProvider = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderEnc = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// buttonRename
			// 
			this.buttonRename.Location = new System.Drawing.Point(864, 9);
			this.buttonRename.Name = "buttonRename";
			this.buttonRename.Size = new System.Drawing.Size(68, 23);
			this.buttonRename.TabIndex = 21;
			this.buttonRename.Text = "Rename";
			this.buttonRename.UseVisualStyleBackColor = true;
			this.buttonRename.Click += new System.EventHandler(this.buttonRename_Click);
			// 
			// treeViewSuites
			// 
			this.treeViewSuites.AllowDrop = true;
			this.treeViewSuites.HideSelection = false;
			this.treeViewSuites.Location = new System.Drawing.Point(661, 38);
			this.treeViewSuites.Name = "treeViewSuites";
			this.treeViewSuites.Size = new System.Drawing.Size(346, 522);
			this.treeViewSuites.TabIndex = 20;
			this.treeViewSuites.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewSuites_AfterSelect);
			this.treeViewSuites.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeViewSuites_DragDrop);
			this.treeViewSuites.DragEnter += new System.Windows.Forms.DragEventHandler(this.treeViewSuites_DragEnter);
			this.treeViewSuites.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewSuites_MouseDown);
			this.treeViewSuites.MouseMove += new System.Windows.Forms.MouseEventHandler(this.treeViewSuites_MouseMove);
			this.treeViewSuites.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeViewSuites_MouseUp);
			// 
			// listViewChannels
			// 
			this.listViewChannels.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.columnHeaderPreset,
			this.columnHeaderName,
			this.columnHeaderSource,
			this.columnHeaderProvider,
			this.columnHeaderEnc});
			this.listViewChannels.FullRowSelect = true;
			this.listViewChannels.HideSelection = false;
			this.listViewChannels.Location = new System.Drawing.Point(10, 38);
			this.listViewChannels.Name = "listViewChannels";
			this.listViewChannels.Size = new System.Drawing.Size(645, 522);
			this.listViewChannels.TabIndex = 19;
			this.listViewChannels.UseCompatibleStateImageBehavior = false;
			this.listViewChannels.View = System.Windows.Forms.View.Details;
			this.listViewChannels.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listViewChannels_ColumnClick);
			this.listViewChannels.MouseMove += new System.Windows.Forms.MouseEventHandler(this.OnChannelsMouseMove);
			// 
			// columnHeaderPreset
			// 
			this.columnHeaderPreset.Text = "Preset";
			this.columnHeaderPreset.Width = 54;
			// 
			// columnHeaderName
			// 
			this.columnHeaderName.Text = "Channel Name";
			this.columnHeaderName.Width = 160;
			// 
			// columnHeaderSource
			// 
			this.columnHeaderSource.Text = "Channel Source";
			this.columnHeaderSource.Width = 140;
			// 
			// buttonRemove
			// 
			this.buttonRemove.Location = new System.Drawing.Point(938, 9);
			this.buttonRemove.Name = "buttonRemove";
			this.buttonRemove.Size = new System.Drawing.Size(68, 23);
			this.buttonRemove.TabIndex = 18;
			this.buttonRemove.Text = "Remove";
			this.buttonRemove.UseVisualStyleBackColor = true;
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// buttonAdd
			// 
			this.buttonAdd.Location = new System.Drawing.Point(790, 9);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.Size = new System.Drawing.Size(68, 23);
			this.buttonAdd.TabIndex = 17;
			this.buttonAdd.Text = "Add";
			this.buttonAdd.UseVisualStyleBackColor = true;
			this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(7, 14);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(534, 13);
			this.label1.TabIndex = 22;
			this.label1.Text = "Create channel groupings by dragging channels from the channels list on the left, to the favorites list on the right.";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(414, 580);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 23;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(495, 580);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 24;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Location = new System.Drawing.Point(10, 564);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(997, 10);
			this.groupBox1.TabIndex = 25;
			this.groupBox1.TabStop = false;
			// 
			// columnHeaderProvider
			// 
			this.columnHeaderProvider.Text = "Provider";
			this.columnHeaderProvider.Width = 120;
			// 
			// columnHeaderEnc
			// 
			this.columnHeaderEnc.Text = "Encypted";
			// 
			// ChannelGroupsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1018, 611);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonRename);
			this.Controls.Add(this.treeViewSuites);
			this.Controls.Add(this.listViewChannels);
			this.Controls.Add(this.buttonRemove);
			this.Controls.Add(this.buttonAdd);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ChannelGroupsForm";
			this.ShowInTaskbar = false;
			this.Text = "Channel Groups";
			this.Load += new System.EventHandler(this.GroupsForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Button buttonRename;
		private System.Windows.Forms.TreeView treeViewSuites;
		private System.Windows.Forms.ListView listViewChannels;
		private System.Windows.Forms.ColumnHeader columnHeaderPreset;
		private System.Windows.Forms.ColumnHeader columnHeaderName;
		private System.Windows.Forms.ColumnHeader columnHeaderSource;
		private System.Windows.Forms.Button buttonRemove;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ColumnHeader columnHeaderProvider;
		private System.Windows.Forms.ColumnHeader columnHeaderEnc;
	}
}
