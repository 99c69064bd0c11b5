/*
 * Lets the user sort channels into named groups by dragging them from a channel list into a group
 * tree, and then saves those groups. On load, the list view shows one row per channel with the
 * recorder kinds and providers behind it. The tree is filled with one root node per stored group.
 * Each root's Tag holds the List<Channel> of its members, and each child node's Tag holds its
 * Channel; every edit must keep these two in step. Group deletions are only recorded until OK is
 * pressed. buttonOK_Click then writes all group memberships and deletes unused group names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using NorveRix;
using TalneNia.Visible;

namespace TalneNia
{
	/// <summary>
	/// Summary description for ChannelGroupsForm.
	/// </summary>
	public partial class ChannelGroupsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Names of root group nodes removed with the Remove button; buttonOK_Click deletes their
		/// memberships unless a group of the same name still has members.
		/// </summary>
		List<string> removedGroups = new List<string>();
		/// <summary>
		/// Set once a tree drag starts so that further mouse moves during the same press do not
		/// start another drag.
		/// </summary>
		bool doingGroupsDrag = false;
		/// <summary>
		/// True between MouseDown and MouseUp on the tree; a tree drag can start only while it is
		/// set.
		/// </summary>
		bool mouseDownInGroups = false;


		public ChannelGroupsForm()
		{
			InitializeComponent();
		}

      private void GroupsForm_Load(object sender, EventArgs e)
      {

          // Maps a capture source OID to a short recorder label, so each channel mapping below can
          // be described without loading its recorder again.
          Dictionary<int, string> recorderDict = new Dictionary<int, string>();
          List<CaptureSource> captureSources = CaptureSource.LoadAll();
          foreach (CaptureSource cs in captureSources)
          {
              string recorder = "unknown";
              // The checks run in order, so a recorder that matches more than one type gets the
              // label of the first match; any unlisted type falls back to its class name.
              if (cs.Recorder is DigitalRecorder)
              {
                  recorder = ((DigitalRecorder)cs.Recorder).DeviceStandard;
              }
              else if (cs.Recorder is HDPVRRecorder)
              {
                  recorder = "HDPVR";
              }
              else if (cs.Recorder is AnalogRecorder)
              {
                  recorder = "Analog";
              }
              else if (cs.Recorder is ExtendRecorder)
              {
                  recorder = "Extend";
              }
              else if (cs.Recorder is  HDHomeRunRecorder)
              {
                  recorder = "HDHR";
              }
              else
              {
                  recorder = cs.Recorder.GetType().Name;
              }

              recorderDict[cs.OID] = recorder;
          }

         List<Channel> channels = Channel.LoadAll();
         foreach (Channel c in channels)
         {
            string pn = c.Number.ToString();
            string cn = c.Name;
            // The recorder column starts as "unknown" and keeps that value only when a single
            // mapping points at a capture source missing from recorderDict.
            string rt = "unknown";
            if(c.Mappings.Count == 0)
            {
               rt = "none";
            }

            string prov = "";
            // With several mappings, the recorder and provider labels are joined with commas, and
            // a label is skipped if it already appears as a substring of the text built so far.
            if (c.Mappings.Count > 1)
            {
                rt = "";
                foreach (ChannelMapping cm in c.Mappings)
                {
                    bool enc = cm.Encrypted;
                    // The comma is added before the duplicate check, so it is appended even when
                    // the label that follows is then skipped.
                    if (rt.Length > 0)
                    {
                        rt += ",";
                    }
                    string rec = "unknown";
                    if (recorderDict.ContainsKey(cm.captureSourceOID))
                    {
                        rec = recorderDict[cm.captureSourceOID];
                    }
                    if (!rt.Contains(rec))
                    {
                        rt += rec;
                    }

                    if (prov.Length > 0 && cm.Provider.Length > 0)
                    {
                        prov += ",";
                    }
                    string p = cm.Provider;
                    if (!prov.Contains(p))
                    {
                        prov += p;
                    }
                }
            }
            else if (c.Mappings.Count == 1)
            {
                // A single mapping sets both columns only when its capture source is known;
                // otherwise the provider column stays empty.
                if (recorderDict.ContainsKey(c.Mappings[0].captureSourceOID))
                {
                    rt = recorderDict[c.Mappings[0].captureSourceOID];
                    prov = c.Mappings[0].Provider;
                }
            }

            // An analog channel shows its first mapping's own readable type instead of the generic
            // "Analog" label. Only a single mapping can produce exactly "Analog".
            if (rt == "Analog")
            {
                rt = c.Mappings[0].ReadableType();
            }

                // Columns are number, name, recorder, provider and an empty fifth one; the Tag
                // carries the Channel for drags and sorting.
                ListViewItem first = new ListViewItem(new string[] {pn, cn, rt, prov, ""});
                first.Tag = c;
                this.listViewChannels.Items.Add(first);
         }

         List<string> groups = Channel.GetChannelGroups();
         foreach (string groupName in groups)
         {
            List<Channel> channelsForGroup = new List<Channel>();
            // The group node's Tag is the same list object that is filled below, so later edits to
            // the list and to the child nodes stay tied together.
            TreeNode groupNode = this.treeViewSuites.Nodes.Add(groupName); 
            groupNode.Tag = channelsForGroup;
            
            List<Channel> cgList = Channel.LoadForGroup(groupName);
            foreach (Channel cg in cgList)
            {
                // Only channels whose own Groups list names this group are shown, even if
                // LoadForGroup returned them.
                if (cg.Groups.Contains(groupName))
                {
                    channelsForGroup.Add(cg);
                    TreeNode cgNode = groupNode.Nodes.Add(cg.Number.ToString() + " - " + cg.Name);
                    cgNode.Tag = cg;
                }
            }
            
            // Each group in turn becomes selected, so the last group loaded is the one left
            // selected.
            this.treeViewSuites.SelectedNode = groupNode;
         }

      }



      private void buttonOK_Click(object sender, EventArgs e)
      {
         // Get the list of non-empty groups
         List<string> nonEmptyGroups = new List<string>();
         // Memberships are saved from freshly loaded channels. Their Groups lists are reset first,
         // so each channel ends up only in the groups still present in the tree.
         List<Channel> channels = Channel.LoadAll();
         Dictionary<int, Channel> cDict = new Dictionary<int, Channel>();
         foreach(Channel c in channels)
         {
            cDict[c.OID] = c;

            // clear current group info, will be updated if saving
            // group memberships
            c.Groups = new List<string>();
         }

         // Save channel groups
         foreach(TreeNode root in this.treeViewSuites.Nodes)
         {
            // "All Channels" is never saved as a group.
            if(root.Text == "All Channels")
			{
				continue;
			}

            List<Channel> cgList = new List<Channel>();
            foreach (TreeNode node in root.Nodes)
            {
               // The child's Tag is swapped for the freshly loaded channel with the same OID.
               cgList.Add(cDict[((Channel)node.Tag).OID]);
            }

            if (cgList.Count > 0)
            {
               nonEmptyGroups.Add(root.Text);
            }
            // Empty groups are saved too; only nonEmptyGroups decides which removed names keep
            // their rows.
            Channel.SaveGroupMemberships(root.Text, cgList);
         }

         DatabaseHelper dh = DatabaseHelper.GetInstance();
         System.Data.Common.DbConnection dbConn = dh.GetConnection();
         try
         {
            foreach (string groupName in removedGroups)
            {
               // A group that was removed and then re-created under the same name with members
               // keeps its memberships.
               if (!nonEmptyGroups.Contains(groupName))
               {
                  System.Data.Common.DbCommand dbCommand = dh.CreateCommand(dbConn, "delete from CHANNEL_GROUP where group_oid in (select oid from CHANNEL_GROUP_NAME where name = ?)");
                  dbCommand.Parameters.Add(dh.GetDatabaseParameter("@name", System.Data.DbType.String));
                  dbCommand.Parameters[0].Value = groupName;
                  dbCommand.Parameters[0].DbType = System.Data.DbType.String;

                  dbCommand.ExecuteNonQuery();
               }
            }

            // Any group name left with no membership rows is deleted, including groups emptied in
            // the tree.
            System.Data.Common.DbCommand cmd = dh.CreateCommand(dbConn, "delete from CHANNEL_GROUP_NAME where oid not in (select group_oid from CHANNEL_GROUP)");
            cmd.ExecuteNonQuery();

            dbConn.Close();
         }
         catch (Exception)
         {
            dbConn.Close();
         }

         DialogResult = DialogResult.OK;
         Close();
      }

      private void buttonCancel_Click(object sender, EventArgs e)
      {
         DialogResult = DialogResult.Cancel;
         Close();
      }

      private void treeViewSuites_DragEnter(object sender, DragEventArgs e)
      {
         // Any drag over the tree is accepted as a copy; DragDrop decides what the data is.
         e.Effect = DragDropEffects.Copy;
      }

      private void treeViewSuites_DragDrop(object sender, DragEventArgs e)
      {
         // Drop coordinates arrive in screen space and are converted to tree coordinates before
         // hit testing.
         System.Drawing.Point p = new System.Drawing.Point(e.X, e.Y);
         p = this.treeViewSuites.PointToClient(p);

         // Test for group->group drag
         if (e.Data.GetDataPresent("System.Windows.Forms.TreeNode", false))
         {
            TreeNode n = (TreeNode)e.Data.GetData("System.Windows.Forms.TreeNode");
            // Only channel nodes can be moved; a dragged group root is ignored.
            if(n.Parent == null)
            {
               return;
            }

            TreeNode target = this.treeViewSuites.GetNodeAt(p);

            // The drop must land on another channel node. Dropping onto a group root or empty
            // space leaves the tree unchanged.
            if (target != null && target.Parent != null)
            {
               int index = target.Parent.Nodes.IndexOf(target);
               // A copy of the dragged node is inserted before the target, and the original is
               // removed afterwards. The Contains check keeps the target group's list from holding
               // the channel twice, which also covers a move inside the same group.
               TreeNode addedNode = target.Parent.Nodes.Insert(index, n.Text);
               addedNode.Tag = n.Tag;
               ((List<Channel>)n.Parent.Tag).Remove((Channel)n.Tag);
               List<Channel> targetList = (List<Channel>)target.Parent.Tag;
               if (!targetList.Contains((Channel)n.Tag))
               {
                  targetList.Add((Channel)n.Tag);
               }
               n.Parent.Nodes.Remove(n);
            }
            Logger.Debug("Channel group->group tree drag");
         }
         else
         {
            // The normal listview drag

            ListView.SelectedListViewItemCollection selectedItems = (ListView.SelectedListViewItemCollection)e.Data.GetData("System.Windows.Forms.ListView+SelectedListViewItemCollection");

            TreeNode node = this.treeViewSuites.GetNodeAt(p);
            // Dropping list rows on empty tree space creates a "New Group" holding the selected
            // channels and opens its name for editing.
            if (node == null)
            {
                List<Channel> list = new List<Channel>();

               node = this.treeViewSuites.Nodes.Add("New Group");
               node.Tag = list;

               foreach (ListViewItem lvi in selectedItems)
               {
                  Channel c = (Channel)lvi.Tag;
                  if (!list.Contains(c))
                  {
                     list.Add(c);
                     TreeNode n = node.Nodes.Add(c.Number.ToString() + " - " + c.Name);
                     n.Tag = c;
                  }
               }
               this.treeViewSuites.SelectedNode = node;

               this.treeViewSuites.LabelEdit = true;

               node.Expand();
               node.BeginEdit();

            }
            else
            {
               // Dropping on a channel node adds to that node's group; channels already in it are
               // skipped.
               if (node.Parent != null)
               {
                  node = node.Parent;
               }

               List<Channel> currList = (List<Channel>)node.Tag;
               if(selectedItems != null)
               {
                  foreach (ListViewItem lvi in selectedItems)
                  {
                     Channel c = (Channel)lvi.Tag;
                     if (!currList.Contains(c))
                     {
                        currList.Add(c);
                        TreeNode n = node.Nodes.Add(c.Number.ToString() + " - " + c.Name);
                        n.Tag = c;
                     }
                  }
               }
               node.Expand();
            }
         }
      }

      private void OnChannelsMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
      {
         // Dragging with the left button and at least one row selected passes the selection
         // collection itself as the drag data; treeViewSuites_DragDrop reads it back by its type
         // name.
         if (e.Button == MouseButtons.Left && listViewChannels.SelectedItems.Count > 0)
         {
            ListView.SelectedListViewItemCollection selectedItems = this.listViewChannels.SelectedItems;
            this.listViewChannels.DoDragDrop(selectedItems, DragDropEffects.Copy | DragDropEffects.Move);
         }
      }


      /// <summary>
      /// Adds an empty group whose list is stored in the Tag and puts its label into edit mode at
      /// once.
      /// </summary>
      private void buttonAdd_Click(object sender, EventArgs e)
      {
         List<Channel> list = new List<Channel>();

         // Create a new node and select it.   Then start
         // immediate editing of the node text
         TreeNode node = this.treeViewSuites.Nodes.Add("New Group");
         node.Tag = list;

         this.treeViewSuites.SelectedNode = node;

         this.treeViewSuites.LabelEdit = true;

         node.BeginEdit(); 
      }

      private void buttonRename_Click(object sender, EventArgs e)
      {
         // Only group roots can be renamed; a selected channel node is ignored.
         if (this.treeViewSuites.SelectedNode != null && this.treeViewSuites.SelectedNode.Parent == null)
         {
            this.treeViewSuites.LabelEdit = true;
            this.treeViewSuites.SelectedNode.BeginEdit();
         }
      }

      private void buttonRemove_Click(object sender, EventArgs e)
      {
         if (this.treeViewSuites.SelectedNode != null)
         {
            // Removing a group root records its name for buttonOK_Click, while removing a channel
            // node drops it from its parent group's list and from the tree.
            if (this.treeViewSuites.SelectedNode.Parent == null)
            {
                if (this.treeViewSuites.SelectedNode.Text == "All Channels")
				{
					return;
				}

               this.removedGroups.Add(this.treeViewSuites.SelectedNode.Text);
               this.treeViewSuites.SelectedNode.Remove(); 
            }
            else
            {
               List<Channel> currList = (List<Channel>)this.treeViewSuites.SelectedNode.Parent.Tag;
               Channel cg = (Channel)this.treeViewSuites.SelectedNode.Tag;

               currList.Remove(cg);
               this.treeViewSuites.SelectedNode.Remove();
            }
         } 
      }

      private void treeViewSuites_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
      {
         // A tree drag starts only for a selected channel node, once per press, while the button
         // is held in the tree.
         if (e.Button == MouseButtons.Left && !doingGroupsDrag && mouseDownInGroups)
         {
            TreeNode n = this.treeViewSuites.SelectedNode;
            if (n != null && n.Parent != null)
            {
               doingGroupsDrag = true;
               this.treeViewSuites.DoDragDrop(n, DragDropEffects.Copy | DragDropEffects.Move);
            }
         }
      }

      private void treeViewSuites_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
      {
         mouseDownInGroups = true;
      }

      private void treeViewSuites_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
      {
         // Releasing the button ends the press, so the next press can start a new tree drag.
         mouseDownInGroups = false;
         doingGroupsDrag = false; 
      }

      private void treeViewSuites_AfterSelect(object sender, TreeViewEventArgs e)
      {

      }

      private void listViewChannels_ColumnClick(object sender, ColumnClickEventArgs e)
      {
	// Rows are rebuilt in key order from a SortedDictionary. A running count in each key keeps
	// rows with equal values from overwriting each other, and those rows keep their current
	// relative order.
	if(e.Column == 0)
	{
	                  SortedDictionary<long, ListViewItem> lvDict = new SortedDictionary<long, ListViewItem>();
         int count = 0;
         foreach (ListViewItem lvi in this.listViewChannels.Items)
         {
            Channel c = (Channel)lvi.Tag;
            // For channel 7.2 as the fourth row (count 3), the key is (7*100+2)*1000000+3 =
            // 702000003. The ordering holds while minors stay below 100 and there are fewer than a
            // million rows.
            long key = ((long)c.Number * 100 + c.Minor) * 1000000 + count;
            lvDict[key] = lvi;
            count++;
         }

         this.listViewChannels.Items.Clear();
         foreach (long key in lvDict.Keys)
         {
            ListViewItem lvi = lvDict[key];
            this.listViewChannels.Items.Add(lvi);
         }
	  }
	  else
	  {
		  SortedDictionary<string, ListViewItem> lvDict = new SortedDictionary<string, ListViewItem>();
		 int count = 0;
		 foreach (ListViewItem lvi in this.listViewChannels.Items)
		 {
             // Other columns sort by their text with the row count appended. Because the suffix is
             // compared as text, ":10" sorts before ":2" when two rows have the same text.
             string key = lvi.SubItems[e.Column].Text + ":" + count;
			 lvDict[key] = lvi;
			 count++;
		 }

		 this.listViewChannels.Items.Clear();
		 foreach (string key in lvDict.Keys)
		 {
			 ListViewItem lvi = lvDict[key];
			 this.listViewChannels.Items.Add(lvi);
		 }
	  }

      }

     
	}
}
