/*
 * Shows the library's video, music and picture folders as three two-column lists (name, directory)
 * and edits them. On page load each list is filled from the Directory children of its XML settings
 * node, obtained from the SettingsHelper singleton. The Add buttons ask for a folder and then a
 * display name, and the Remove buttons delete a row from the page's list only. SaveSettings later
 * replaces each node's element children with the rows currently shown, using the same element and
 * attribute layout that loading reads. The pageLoaded flag links the two.
 */
namespace LandaRia.Settings
{
	using System;
	using System.Windows.Forms;
	using NorveRix;
	using System.Xml;
	
	public class MediaFoldersPage : SettingsPage
	{		
		string lastStatus = "";
				
		private System.ComponentModel.IContainer components;
        private GroupBox groupBox1;
        private Label label3;
        private Label label2;
        private ListView listViewVideoFolders;
        private Label label1;
        private Button buttonRemovePicture;
        private Button buttonAddPicture;
        private Button buttonRemoveMusic;
        private Button buttonAddMusic;
        private Button buttonRemoveVideo;
        private Button buttonAddVideo;
		/// <summary>
		/// Releases the designer container only on an explicit Dispose, not from a finalizer; the
		/// base class then releases the child controls.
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
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ListView listViewPictureFolders;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        private ListView listViewMusicFolders;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>		
		private void InitializeComponent()
		{
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.listViewPictureFolders = new System.Windows.Forms.ListView();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.listViewMusicFolders = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.buttonRemovePicture = new System.Windows.Forms.Button();
            this.buttonAddPicture = new System.Windows.Forms.Button();
            this.buttonRemoveMusic = new System.Windows.Forms.Button();
            this.buttonAddMusic = new System.Windows.Forms.Button();
            this.buttonRemoveVideo = new System.Windows.Forms.Button();
            this.buttonAddVideo = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.listViewVideoFolders = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.listViewPictureFolders);
            this.groupBox1.Controls.Add(this.listViewMusicFolders);
            this.groupBox1.Controls.Add(this.buttonRemovePicture);
            this.groupBox1.Controls.Add(this.buttonAddPicture);
            this.groupBox1.Controls.Add(this.buttonRemoveMusic);
            this.groupBox1.Controls.Add(this.buttonAddMusic);
            this.groupBox1.Controls.Add(this.buttonRemoveVideo);
            this.groupBox1.Controls.Add(this.buttonAddVideo);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.listViewVideoFolders);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(3, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(531, 349);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Media Folders";
            this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
            // 
            // listViewPictureFolders
            // 
            this.listViewPictureFolders.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader5,
            this.columnHeader6});
            this.listViewPictureFolders.FullRowSelect = true;
            this.listViewPictureFolders.HideSelection = false;
            this.listViewPictureFolders.Location = new System.Drawing.Point(6, 251);
            this.listViewPictureFolders.Name = "listViewPictureFolders";
            this.listViewPictureFolders.Size = new System.Drawing.Size(516, 70);
            this.listViewPictureFolders.TabIndex = 13;
            this.listViewPictureFolders.UseCompatibleStateImageBehavior = false;
            this.listViewPictureFolders.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Name";
            this.columnHeader5.Width = 81;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Directory";
            this.columnHeader6.Width = 411;
            // 
            // listViewMusicFolders
            // 
            this.listViewMusicFolders.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4});
            this.listViewMusicFolders.FullRowSelect = true;
            this.listViewMusicFolders.HideSelection = false;
            this.listViewMusicFolders.Location = new System.Drawing.Point(7, 139);
            this.listViewMusicFolders.Name = "listViewMusicFolders";
            this.listViewMusicFolders.Size = new System.Drawing.Size(516, 70);
            this.listViewMusicFolders.TabIndex = 12;
            this.listViewMusicFolders.UseCompatibleStateImageBehavior = false;
            this.listViewMusicFolders.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Name";
            this.columnHeader3.Width = 81;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Directory";
            this.columnHeader4.Width = 410;
            // 
            // buttonRemovePicture
            // 
            this.buttonRemovePicture.Location = new System.Drawing.Point(464, 322);
            this.buttonRemovePicture.Name = "buttonRemovePicture";
            this.buttonRemovePicture.Size = new System.Drawing.Size(60, 20);
            this.buttonRemovePicture.TabIndex = 11;
            this.buttonRemovePicture.Text = "Remove";
            this.buttonRemovePicture.UseVisualStyleBackColor = true;
            this.buttonRemovePicture.Click += new System.EventHandler(this.buttonRemovePicture_Click);
            // 
            // buttonAddPicture
            // 
            this.buttonAddPicture.Location = new System.Drawing.Point(402, 322);
            this.buttonAddPicture.Name = "buttonAddPicture";
            this.buttonAddPicture.Size = new System.Drawing.Size(60, 20);
            this.buttonAddPicture.TabIndex = 10;
            this.buttonAddPicture.Text = "Add";
            this.buttonAddPicture.UseVisualStyleBackColor = true;
            this.buttonAddPicture.Click += new System.EventHandler(this.buttonAddPicture_Click);
            // 
            // buttonRemoveMusic
            // 
            this.buttonRemoveMusic.Location = new System.Drawing.Point(464, 212);
            this.buttonRemoveMusic.Name = "buttonRemoveMusic";
            this.buttonRemoveMusic.Size = new System.Drawing.Size(60, 20);
            this.buttonRemoveMusic.TabIndex = 9;
            this.buttonRemoveMusic.Text = "Remove";
            this.buttonRemoveMusic.UseVisualStyleBackColor = true;
            this.buttonRemoveMusic.Click += new System.EventHandler(this.buttonRemoveMusic_Click);
            // 
            // buttonAddMusic
            // 
            this.buttonAddMusic.Location = new System.Drawing.Point(402, 212);
            this.buttonAddMusic.Name = "buttonAddMusic";
            this.buttonAddMusic.Size = new System.Drawing.Size(60, 20);
            this.buttonAddMusic.TabIndex = 8;
            this.buttonAddMusic.Text = "Add";
            this.buttonAddMusic.UseVisualStyleBackColor = true;
            this.buttonAddMusic.Click += new System.EventHandler(this.buttonAddMusic_Click);
            // 
            // buttonRemoveVideo
            // 
            this.buttonRemoveVideo.Location = new System.Drawing.Point(464, 102);
            this.buttonRemoveVideo.Name = "buttonRemoveVideo";
            this.buttonRemoveVideo.Size = new System.Drawing.Size(60, 20);
            this.buttonRemoveVideo.TabIndex = 7;
            this.buttonRemoveVideo.Text = "Remove";
            this.buttonRemoveVideo.UseVisualStyleBackColor = true;
            this.buttonRemoveVideo.Click += new System.EventHandler(this.buttonRemoveVideo_Click);
            // 
            // buttonAddVideo
            // 
            this.buttonAddVideo.Location = new System.Drawing.Point(402, 102);
            this.buttonAddVideo.Name = "buttonAddVideo";
            this.buttonAddVideo.Size = new System.Drawing.Size(60, 20);
            this.buttonAddVideo.TabIndex = 6;
            this.buttonAddVideo.Text = "Add";
            this.buttonAddVideo.UseVisualStyleBackColor = true;
            this.buttonAddVideo.Click += new System.EventHandler(this.buttonAddVideo_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(7, 235);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(80, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Picture Folders:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 125);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(75, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Music Folders:";
            // 
            // listViewVideoFolders
            // 
            this.listViewVideoFolders.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.listViewVideoFolders.FullRowSelect = true;
            this.listViewVideoFolders.HideSelection = false;
            this.listViewVideoFolders.Location = new System.Drawing.Point(8, 31);
            this.listViewVideoFolders.Name = "listViewVideoFolders";
            this.listViewVideoFolders.Size = new System.Drawing.Size(516, 70);
            this.listViewVideoFolders.TabIndex = 1;
            this.listViewVideoFolders.UseCompatibleStateImageBehavior = false;
            this.listViewVideoFolders.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 78;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Directory";
            this.columnHeader2.Width = 411;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(74, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Video Folders:";
            // 
            // MediaFoldersPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "MediaFoldersPage";
            this.Load += new System.EventHandler(this.StatusPage_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

        /// <summary>
        /// Set only after all three lists have been filled from settings. SaveSettings checks it so
        /// that a page that never loaded cannot overwrite the stored folders.
        /// </summary>
        bool pageLoaded = false;
		
		public MediaFoldersPage()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
        			
		/// <summary>
		/// Reads the three library nodes in a fixed order (video, music, picture) and appends one
		/// row per Directory element. Other child nodes under a library node are skipped.
		/// </summary>
		private void StatusPage_Load(object sender, EventArgs e)
		{				
			SettingsHelper settings = SettingsHelper.GetInstance();
			XmlNode directories = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
			foreach (XmlNode directory in directories)
			{
				if (directory.Name == "Directory")
				{
                    // Every Directory element must carry a name attribute; the path is the
                    // element's text.
                    string directoryName = directory.Attributes["name"].InnerText;
					string directoryPath = directory.InnerText;
					// Normalises stored paths to end in a backslash, e.g. C:\Media becomes
					// C:\Media\ while D:\ stays D:\.
					if (!directoryPath.EndsWith("\\"))
					{
						directoryPath += "\\";
					}
					listViewVideoFolders.Items.Add(new ListViewItem(new string[] {directoryName, directoryPath}));
				}
			}
			
            // Same read and normalisation as the video block, filling the music list.
            directories = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/MusicLibrary");
            foreach (XmlNode directory in directories)
            {
                if (directory.Name == "Directory")
                {
                    string directoryName = directory.Attributes["name"].InnerText;
                    string directoryPath = directory.InnerText;
                    if (!directoryPath.EndsWith("\\"))
                    {
                        directoryPath += "\\";
                    }
                    listViewMusicFolders.Items.Add(new ListViewItem(new string[] { directoryName, directoryPath }));
                }
            }

            // Same again for the picture list.
            directories = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary");
            foreach (XmlNode directory in directories)
            {
                if (directory.Name == "Directory")
                {
                    string directoryName = directory.Attributes["name"].InnerText;
                    string directoryPath = directory.InnerText;
                    if (!directoryPath.EndsWith("\\"))
                    {
                        directoryPath += "\\";
                    }
                    listViewPictureFolders.Items.Add(new ListViewItem(new string[] { directoryName, directoryPath }));
                }
            }
            
            // Set last, so SaveSettings only writes back after a complete load.
            pageLoaded = true;
		}

		public override void OnClose()
		{			
			base.OnClose();
		}
		
		/// <summary>
		/// Rewrites all three library nodes from the current list rows, after the base class has
		/// saved its own part.
		/// </summary>
		public override void SaveSettings()
		{
			base.SaveSettings();
			
			// Without this guard the lists would still be empty, and saving would erase every
			// stored directory.
			if (pageLoaded)
			{
				SettingsHelper settingsHelper = SettingsHelper.GetInstance();
				XmlNode settingsNode = settingsHelper.GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
				// Clears only element children, which SelectNodes("*") matches; text or comment
				// nodes under the library node are left in place.
				foreach (XmlNode childNode in settingsNode.SelectNodes("*"))
				{
					settingsNode.RemoveChild(childNode);
				}
				// Column 0 becomes the name attribute and column 1 the element text, the reverse
				// of how loading builds each row.
				foreach (ListViewItem item in listViewVideoFolders.Items)
				{
					// New nodes are created by the settings backing document because
					// XmlNode.AppendChild accepts only nodes owned by the same document.
					XmlElement newElement = settingsHelper.GetBackingDocument().CreateElement("Directory");
					newElement.InnerText = item.SubItems[1].Text;
					XmlAttribute nameAttrib = settingsHelper.GetBackingDocument().CreateAttribute("name");
					nameAttrib.InnerText = item.SubItems[0].Text;
					newElement.Attributes.Append(nameAttrib);
					settingsNode.AppendChild(newElement);
				}
								
				
				// Same clear-and-rebuild for the music node.
				settingsNode = settingsHelper.GetSettingsNode("/Settings/LibraryDirectories/MusicLibrary");
				foreach (XmlNode childNode in settingsNode.SelectNodes("*"))
				{
					settingsNode.RemoveChild(childNode);
				}
				foreach (ListViewItem item in listViewMusicFolders.Items)
				{
					XmlElement newElement = settingsHelper.GetBackingDocument().CreateElement("Directory");
					newElement.InnerText = item.SubItems[1].Text;
					XmlAttribute nameAttrib = settingsHelper.GetBackingDocument().CreateAttribute("name");
					nameAttrib.InnerText = item.SubItems[0].Text;
					newElement.Attributes.Append(nameAttrib);
					settingsNode.AppendChild(newElement);
				}

                // Same clear-and-rebuild for the picture node.
                settingsNode = settingsHelper.GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary");
                foreach (XmlNode childNode in settingsNode.SelectNodes("*"))
                {
                    settingsNode.RemoveChild(childNode);
                }
                foreach (ListViewItem item in listViewPictureFolders.Items)
                {
                    XmlElement newElement = settingsHelper.GetBackingDocument().CreateElement("Directory");
                    newElement.InnerText = item.SubItems[1].Text;
                    XmlAttribute nameAttrib = settingsHelper.GetBackingDocument().CreateAttribute("name");
                    nameAttrib.InnerText = item.SubItems[0].Text;
                    newElement.Attributes.Append(nameAttrib);
                    settingsNode.AppendChild(newElement);
                }

            }
		}
 
        /// <summary>
        /// Needs two confirmations: a folder from the browser, then a display name from
        /// VirtualFolderNameForm. Cancelling either dialog adds nothing.
        /// </summary>
        private void buttonAddVideo_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            DialogResult result = dialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                VirtualFolderNameForm subDialog = new VirtualFolderNameForm();
                result = subDialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    // SelectedPath is stored as the browser returns it, without a trailing
                    // backslash; it gains one only when the page is next loaded from settings.
                    listViewVideoFolders.Items.Add(new ListViewItem(new string[] { subDialog.FolderName, dialog.SelectedPath }));
                }

            }
        }

        /// <summary>
        /// Does nothing when no row is selected.
        /// </summary>
        private void buttonRemoveVideo_Click(object sender, EventArgs e)
        {
            if (listViewVideoFolders.SelectedItems.Count > 0)
            {
                // Removes only the first selected row, even if several rows are selected.
                listViewVideoFolders.Items.Remove(listViewVideoFolders.SelectedItems[0]);
            }

        }

        /// <summary>
        /// Same two-dialog flow as the video Add button, targeting the music list.
        /// </summary>
        private void buttonAddMusic_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            DialogResult result = dialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                VirtualFolderNameForm subDialog = new VirtualFolderNameForm();
                result = subDialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    listViewMusicFolders.Items.Add(new ListViewItem(new string[] { subDialog.FolderName, dialog.SelectedPath }));
                }

            }

        }

        /// <summary>
        /// Removes the first selected music row, if any.
        /// </summary>
        private void buttonRemoveMusic_Click(object sender, EventArgs e)
        {
            if (listViewMusicFolders.SelectedItems.Count > 0)
            {
                listViewMusicFolders.Items.Remove(listViewMusicFolders.SelectedItems[0]);
            }

        }

        /// <summary>
        /// Same two-dialog flow, targeting the picture list.
        /// </summary>
        private void buttonAddPicture_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            DialogResult result = dialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                VirtualFolderNameForm subDialog = new VirtualFolderNameForm();
                result = subDialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    listViewPictureFolders.Items.Add(new ListViewItem(new string[] { subDialog.FolderName, dialog.SelectedPath }));
                }

            }
        }

        /// <summary>
        /// Removes the first selected picture row, if any.
        /// </summary>
        private void buttonRemovePicture_Click(object sender, EventArgs e)
        {
            if (listViewPictureFolders.SelectedItems.Count > 0)
            {
                listViewPictureFolders.Items.Remove(listViewPictureFolders.SelectedItems[0]);
            }
        }

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }
	}
}
