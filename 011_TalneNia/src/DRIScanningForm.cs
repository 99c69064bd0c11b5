/*
 * Runs a channel scan against a DRI capture device and lets the user pick which of the found
 * channels to save. When the form loads, a one-shot startup timer first tries to read the lineup
 * as paged HTML from the device's web page. If page 0 yields rows, timer1 fetches one more page
 * per tick and appends its rows to the list. Otherwise the form subscribes to table sections from
 * the device's FDC service: ParseTable joins S-VCT entries (virtual number to source id) with NNT
 * entries (source id to name) into sortedChannels, and timer1 copies that map into the list until
 * 180 seconds pass without a change. The OK button saves the Channel objects attached to the
 * checked rows.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NorveRix;
using System.IO;
using System.Diagnostics;
using System.Xml;
using TalneNia.Net;
using System.Threading;
using ManagedUPnP;

namespace TalneNia
{
	/// <summary>
	/// The CableCard scanner form that is used with DCR units.
	/// </summary>
	public class DRIScanningForm : Form
	{
		/// <summary>
		/// Ticks every 5000 ms (set in InitializeComponent) and drives both scan modes: fetching
		/// HTML pages, or refreshing the list from sortedChannels.
		/// </summary>
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.TextBox textBoxStatus;
		private System.Windows.Forms.ListView listViewChannels;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem sortByAlphaOrderToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem sortByFoundOrderToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem enableAllToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem disableAllToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripMenuItem enableEncryptedToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem disableEncryptedToolStripMenuItem;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.TextBox textBoxQuality;
		private System.Windows.Forms.ToolStripMenuItem enableRadioToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem disableRadioChannelsToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private DRIRecorder driRecorder;
		private Process process;
		private System.Windows.Forms.Label labelWarnDRM;
		private System.Windows.Forms.Timer startupTimer;
		
		/// <summary>
		/// Set once the table scan times out; fdc1_TableSectionChanged then ignores every later
		/// section.
		/// </summary>
		private bool scanning = true;
		private bool scanComplete = false;
		private string completeText = "Scan complete.";
		private string ipAddress;
		private string tsid = "";
		private Queue<string> lines = new Queue<string>();
		
		private int tablesProcessed = 0;
		private string channelMapTable = "";
		private string channelMapNumber = "";
		/// <summary>
		/// Filled from S-VCT sections and read by NNT parsing, so that a name can be attached to a
		/// virtual channel number.
		/// </summary>
		private Dictionary<int,int> sourceToVirtualChannelMap = new Dictionary<int, int>();
		private SortedDictionary<int,int> virtualChannelToSourceMap = new SortedDictionary<int, int>();
		private Dictionary<int,string> sourceToChannelNameMap = new Dictionary<int, string>();
		/// <summary>
		/// Virtual channel number to name, kept in ascending key order so the rebuilt list comes
		/// out sorted by number. It is also the lock object shared by ParseTable and timer1_Tick,
		/// so the tick never copies it while a section is being parsed.
		/// </summary>
		private SortedDictionary<int,string> sortedChannels = new SortedDictionary<int, string>();
		/// <summary>
		/// Only refreshed when the list is rebuilt with a new count, so it measures how long the
		/// lineup has stayed unchanged; timer1_Tick ends the table scan after 180 seconds.
		/// </summary>
		private DateTime lastChannelFound = DateTime.Now;

		/// <summary>
		/// True once page 0 of the HTML lineup returned rows; timer1_Tick then pages through HTML
		/// instead of reading tables.
		/// </summary>
		private bool useCetonChannelList;
		private int cetonPage = 1;
		
		public DRIScanningForm(DRIRecorder driRecorder)
		{
			this.driRecorder = driRecorder;
			InitializeComponent();
		}
		
		/// <summary>
		/// Called when this form is closed.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			// Asks the child process to close its main window, then polls up to 10 times at 200 ms
			// (about 2 seconds) before killing it. An error while killing is ignored so that
			// closing the form still goes ahead.
			if (process != null && ! process.HasExited)
			{
				process.CloseMainWindow();
				for (int i=0; i<10; i++)
				{
					if (! process.HasExited)
						Thread.Sleep(200);
				}
				try
				{
					if (! process.HasExited)
						process.Kill();
				}
				catch (Exception)
				{
				}
				process = null;
			}
			
			base.OnClosing(e);
		}
		
		/// <summary>
		/// For a very few cable operators in Canada, there is no way to obtain the channel lineup from the device.
		/// The vast majority of these operators use Ceton recievers that provide this HTML page.
		/// So, we begin by assuming all channels are there, and then that in this case, we need to use this mechanism
		/// to query the channel lineup directly instead of parsing the tables slowly.
		/// </summary>
		/// <param name="page">the page of 10 channels to retrieve</param>
		bool LoadChannelsFromPage(int page)
		{
			try
			{
				List<ListViewItem> listViewItems = new List<ListViewItem>();
				
				// The device address is read from settings under "/" plus the device identifier,
				// with the fixed default used when nothing is stored.
				string ipAddress = SettingsHelper.GetInstance().GetSetting ("/" + driRecorder.DeviceIdentifier, "192.168.1.1");
				string url = "http://" + ipAddress + "/view_channel_map.cgi?page=" + page;

				Logger.Debug("Looking for line up at: " + url);
				
				WebClient wc = new WebClient();
				string result = wc.DownloadString(url);
				
				// This marker text means the requested page is past the end of the lineup. Paging
				// stops here and the final count is shown.
				if (result.Contains("does not exist"))
				{
					Logger.Debug ("Page not found.... (not looking any further)");
					timer1.Stop();
					textBoxStatus.Text = listViewChannels.Items.Count + " channels found";
					textBoxQuality.Text = "Scan Complete";
					return false;
				}

				// Keeps only the first table element. The +8 is the length of "</table>", so the
				// closing tag stays in the string.
				result = result.Substring(result.IndexOf("<table"));
				result = result.Substring(0, result.IndexOf("</table")+8);
				
				StringReader reader = new StringReader(result);
				// The first line holds the opening table tag. Each later line up to the closing
				// tag is taken as one row.
				reader.ReadLine(); // trim table
				Queue<string> queue = new Queue<string>();
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.StartsWith("</table"))
						break;
					
					// A bare ampersand would make LoadXml fail, so each one is escaped before the
					// row is parsed.
					queue.Enqueue(line.Replace("&", "&amp;")); // escape for XML
				}
				
				int channelsAdded = 0;
				while (queue.Count > 0)
				{
					string xml = queue.Dequeue();
					Logger.Debug(" - " + xml);
					try
					{
						XmlDocument node = new XmlDocument();
						// Each row is parsed as its own XML fragment. A row that is not
						// well-formed, lacks two td cells, or has a number Int32.Parse rejects
						// throws; it is logged and skipped, and the other rows are still used.
						node.LoadXml(xml);
						XmlNodeList nodeList = node.SelectNodes("/tr/td");
						
						//<tr><td>4</td><td>WEATHER_CBC</td><td>0</td><td>Available</td><td>0</td></tr>
						string number = nodeList[0].InnerText;
						string name = nodeList[1].InnerText;

						labelWarnDRM.Visible = true;
						lastChannelFound = DateTime.Now;

						// The channel number is used for both service_id and chan. The name is
						// escaped, so a name such as "A&E" is written as "A&amp;E".
						string tuningXML = "";
						tuningXML += "<tuning>\r\n";
						tuningXML += "  <type>DRI</type>\r\n";
						tuningXML += "  <service_id>" + number + "</service_id>\r\n";
						tuningXML += "  <locator>\r\n";
						tuningXML += "    <chan>" + number + "</chan>\r\n";
						tuningXML += "    <name>" + System.Security.SecurityElement.Escape(name) + "</name>\r\n";
						tuningXML += "  </locator>\r\n";
						tuningXML += "</tuning>\r\n";
						
						Channel channel = new Channel();
						channel.Number = Int32.Parse(number);
						channel.Name = name;
						channel.SetChannelMapping(driRecorder.CaptureSourceOID, new ChannelMapping(driRecorder.CaptureSourceOID, channel.Number, tuningXML, 1));
						
						listViewItems.Add( new ListViewItem(new string[]{number.ToString(), name}) );
						listViewItems[listViewItems.Count - 1].Checked = true;
						listViewItems[listViewItems.Count - 1].Tag = channel;
						channelsAdded++;
					}
					catch (Exception ex)
					{
						Logger.Debug (ex.ToString());
					}
				}
				
				listViewChannels.BeginUpdate();
				listViewChannels.Items.AddRange(listViewItems.ToArray());
				listViewChannels.EndUpdate();

				// Only page 0 can report failure through an empty result; that is how a device
				// without this page is detected. Any later page returns true even with no rows, so
				// paging stops only on the marker text or an exception. Example: page 0 has 10
				// rows and returns true; page 3 shows the marker and returns false.
				return page == 0 && listViewItems.Count == 0 ? false : true;
			}
			catch (Exception ex)
			{
				Logger.Debug (ex.ToString());
			}
			return false;
		}

		private void DRIScanningForm_Load(object sender1, EventArgs e)
		{
			// The startup work runs on the first startupTimer tick. This lets Load return and the
			// form appear before the blocking page download starts.
			startupTimer.Start();
		}

		/// <summary>
		/// This is called when any of the four table objects receives information.
		/// </summary>
		private void fdc1_TableSectionChanged(object sender, StateVariableChangedEventArgs<byte[]> e)
		{
			// After timeout the scan's maps are final, so sections that arrive later are dropped.
			if (scanComplete)
				return;
			
			byte[] state = e.StateVarValue;

			// ParseTable updates the shared maps; the summary lines it returns are not shown here.
			List<string> lines = ParseTable(state, false);
			foreach (string line in lines)
			{
			}
			
			tablesProcessed++;
			string found = "";
	        // Byte 2 of the section is the table id, as in ParseTable. Example: if the twelfth
	        // section has id 0xc4, the status reads "12 table sections processed (SVCT)". Ids
	        // 0xc6, 0xc8 and any unlisted id add no suffix.
	        switch (state[2])
	        {
	            case 0xc2:
	                found = " (NIT)";
	                break;
	            case 0xc3:
	            	found = " (NNT)";
	                break;
	            case 0xc4:
	                found = " (SVCT)";
	                break;
	            case 0xc5:
	            	found = " (STT)";
	                break;
	            case 0xc6:
	            	break;
	            case 0xc7:
	            	found = " (MGT)";
	                break;
	            case 0xc8:
	            	break;
	            case 0xc9:
	            	found = " (LVCT)";
	                break;
	            case 0xca:
	            	found = " (RRT)";
	                break;
	            case 0xd8:
	            	found = " (EAS)";
	                break;
	        }

			textBoxStatus.Text = tablesProcessed + " table sections processed" + found;
		}

		/// <summary>
		/// Skips a count byte and that many descriptors (tag byte, length byte, then length bytes of
		/// body), returning the index after them.
		/// </summary>
		private static int SkipDescriptors(byte[] data, int byteIndex)
		{
			// Example: count 2, with descriptors of length 3 and 0, moves the index from i to i +
			// 1 + (2 + 3) + (2 + 0) = i + 8.
			int descriptorCount = data[byteIndex];
			byteIndex += 1;
			for (int j = 0; j < descriptorCount; j++)
			{
				byteIndex += 1;
				int descriptorLength = data[byteIndex];
				byteIndex += 1;
				byteIndex += descriptorLength;
			}
			return byteIndex;
		}

		/// <summary>
		/// PSIP table parser derived from http://www.hauppauge.co.uk/support/psip_enabling_dcr2000_quickstart.html
		/// and sample source code from "PSIP_Decode_and_StreamTest.zip"
		/// </summary>
		public List<string> ParseTable(byte[] data, bool verbose)
		{
			List<string> ret = new List<string>();

			// The lock makes each section's map updates finish before timer1_Tick reads
			// sortedChannels.
			lock(sortedChannels)
			{
		    try
		    {
		        // Index 2 is the table id. All offsets below count from it, so sections are
		        // expected to arrive with that byte layout.
		        switch (data[2])
		        {
		            // -------------------------- NIT PARSING -----------------------
		            case 0xc2:
		                ret.Add("");
		                ret.Add("Got table: " + data[2].ToString("X2") + "   NIT");
		                break;
		            case 0xc3:
		                // -------------------------- NNT PARSING -----------------------
		                ret.Add("");
		                ret.Add("Got table: " + data[2].ToString("X2") + "   NNT");
		                {
		                    // Skips the id byte and the three header bytes that follow, landing on
		                    // the three characters read next.
		                    int byteIndex = 2;
		                    byteIndex += 1;
		                    byteIndex += 2;
		                    byteIndex += 1;
		                    string networkName = "";
		                    networkName += (char) data[byteIndex];
		                    networkName += (char) data[byteIndex + 1];
		                    networkName += (char) data[byteIndex + 2];
		                    byteIndex += 3;
		                    // Only the low nibble is used. Records are read only when it equals 6;
		                    // any other value adds nothing to the maps.
		                    int encoding = data[byteIndex] & 0x0f;
		                    byteIndex += 1;
		                    if (encoding == 0x06)
		                    {
		                        int length = data[byteIndex];
		                        byteIndex += 1;
		                        for (int i = 0; i < length; i++)
		                        {
		                            // The high bit of each record's first byte decides whether the
		                            // next two bytes go to s_byteIndex or to applicationId. Only
		                            // applicationId entries are added to the maps.
		                            int lastOctet = data[byteIndex] & 0x80;
		                            byteIndex += 1;
		                            int s_byteIndex = 0;
		                            int applicationId = 0;
		                            if (lastOctet != 0)
		                            {
		                                s_byteIndex = data[byteIndex] << 8 | data[byteIndex+1];
		                                byteIndex += 2;
		                            }
		                            else
		                            {
		                                applicationId = data[byteIndex] << 8 | data[byteIndex+1];
		                                byteIndex += 2;
		                            }
		                            int s_length = data[byteIndex];
		                            byteIndex += 1;
	
		                            string majorityCommentary = "";
		                            for (int j = 0; j < s_length; j++)
		                            {
		                                majorityCommentary += (char) data[byteIndex];
		                                byteIndex += 1;
		                            }
		                            if (majorityCommentary.Length > 0)
		                            {
		                                // seems to break for some table lengths, but not fatally
		                                int length1 = majorityCommentary[1];
		                                majorityCommentary = majorityCommentary.Substring(2, length1);
		                            }

		                            if (applicationId != 0 && majorityCommentary.Length > 0)
		                            {
						                if (verbose) ret.Add("  source: " + applicationId + "  Name: " + majorityCommentary);
		                                sourceToChannelNameMap[applicationId] = majorityCommentary;
		                                
		                                // A name only reaches sortedChannels when its source id
		                                // was already mapped by an earlier S-VCT section. An NNT
		                                // record seen first is stored by source id only, and is
		                                // not joined later when the S-VCT arrives.
		                                if (sourceToVirtualChannelMap.ContainsKey(applicationId))
		                                {
			                                // end result: virtualToName
			                                int virtualNumber = sourceToVirtualChannelMap[applicationId];
			                                // Virtual number 0 is never added to the list.
			                                if (virtualNumber != 0)
			                                {
			                                	sortedChannels[virtualNumber] = majorityCommentary;
			                                }
		                                }
		                            }
		                            else if (s_byteIndex != 0 && majorityCommentary.Length > 0) // 0 means "NOT USED" (p.24)
		                                Logger.Debug("NTT application_ID:" + s_byteIndex + " name:" + majorityCommentary);
		                            
		                            // Each record ends with a descriptor list, which must be
		                            // stepped over to reach the next record.
		                            byteIndex = SkipDescriptors(data, byteIndex);
		                        }
		                    }
		                }
		                break;
		            case 0xc4:
		                // ------------------------ S-VCT PARSING -----------------------
		                ret.Add("");
		                ret.Add("Got table: " + data[2].ToString("X2") + "   S-VCT");
		                {
		                    int byteIndex = 2;
		                    byteIndex += 1;
		                    byteIndex += 2;
		                    byteIndex += 1;
		                    // The low nibble selects the map kind. Only subtype 0 is decoded;
		                    // subtypes 1 and 2 only add a summary line.
		                    int tableSubType = data[byteIndex] & 0x0f;
		                    byteIndex += 1;
		                    int vctId = (data[byteIndex] << 8) | data[byteIndex + 1];
		                    byteIndex += 2;
		                    
		                    ret.Add("  VCT_ID: " + vctId);
		                    
		                    if (tableSubType == 0) // 0: VCM (Virtual Channel Map)
		                    {
		                        ret.Add("  table_subtype: " + tableSubType + "  VCM (Virtual Channel Map)");

		                        // Bit 0x20 of this byte decides whether each channel record below
		                        // carries a descriptor list. The five bytes after it are skipped
		                        // without reading.
		                        int descriptorsIncluded = data[byteIndex] & 0x20;
		                        byteIndex += 1;
		                        byteIndex += 1;
		                        byteIndex += 1;
		                        byteIndex += 1;
		                        byteIndex += 1;
		                        byteIndex += 1;
		                        int num_channels_in_section = data[byteIndex];
		                        byteIndex += 1;
		                        ret.Add("  " + num_channels_in_section + " channels");
		                        for (int i = 0; i < num_channels_in_section; i++)
		                        {
		                            // The channel number is 12 bits long. Example: bytes 0x02,
		                            // 0x0D give 0x20D = 525.
		                            int virtual_chan = (data[byteIndex] & 0x0f) << 8 | data[byteIndex + 1];
		                            byteIndex += 2;
		                            int application_virtual_channel = (data[byteIndex] & 0x80) >> 7;
		                            int hide_guide_hiddenInGuide = (data[byteIndex] & 0x10) >> 4;
		                            byteIndex += 1;
		                            
		                            // Entries flagged as application channels carry an application
		                            // id instead of a source id and are not mapped, so they never
		                            // get a list row.
		                            if (application_virtual_channel != 0)
		                            {
		                            	int application_id = (data[byteIndex] << 8) | data[byteIndex + 1];
		                                byteIndex += 2;
		                                if (verbose) ret.Add("  virtual_channel_number: " + virtual_chan + " application_id: " + application_id);
		                            }
		                            else
		                            {
		                            	int source_id = (data[byteIndex] << 8) | data[byteIndex + 1];
		                            	byteIndex += 2;
		                            	if (verbose) ret.Add("  virtual_channel_number: " + virtual_chan + " source_id: " + source_id);
		                            	// Both directions are stored. A repeated virtual number or
		                            	// source id overwrites the earlier entry.
		                            	sourceToVirtualChannelMap[source_id] = virtual_chan;
		                            	virtualChannelToSourceMap[virtual_chan] = source_id;
		                            }

		                            // The same four bytes are skipped whichever way the hidden bit
		                            // is set.
		                            if(hide_guide_hiddenInGuide!=1)
		                            {
		                            	byteIndex += 4; // don't parse some fields
		                            }
		                            else
		                            {
		                            	byteIndex += 4; // don't parse these fields
		                        	}
		                            
		                            // Skipping is needed even though nothing is read: without it
		                            // the next channel's fields would be read from descriptor
		                            // bytes.
		                            if (descriptorsIncluded != 0)
		                            {
		                                byteIndex = SkipDescriptors(data, byteIndex);
		                            }
		                        }
		                    }
		                    else if (tableSubType == 1) // 1 : DCM (Defined Channels Map)
		                        ret.Add("  table_subtype: " + tableSubType + "  DCM (Defined Channels Map)");
		                    else if (tableSubType == 2) // 2 : ICM (Inverse Channel Map)
		                        ret.Add("  table_subtype: " + tableSubType + "  ICM (Inverse Channel Map)");
		                }
		                break;
		            case 0xc5:
		                // -------------------------- STT PARSING -----------------------
		                // OK, this is kinda important, but not at all needed for us.
		                // It more-or-less gets you the current time of day.
		                ret.Add("");
		                ret.Add("Got table: " + data[2].ToString("X2") + "   STT");
		                break;
		            case 0xc7:
		                // -------------------------- MGT PARSING -----------------------
		                // Provides lots of info about tables, but unnecessary for us.
		                ret.Add("");
		                ret.Add("Got table: " + data[2].ToString("X2") + "   MGT");
		                break;
		            case 0xca:
		                // -------------------------- RRT PARSING -----------------------
		                // Not at all needed for us, could help if we were doing descriptions and regional information.
		                ret.Add("");
		                ret.Add("Got table: " + data[2].ToString("X2") + "   RRT");
		                break;
		            case 0xc9:
		                // -------------------------- LVCT PARSING -----------------------
		                ret.Add("");
		                ret.Add("Got table: " + data[2].ToString("X2") + "   LVCT");
		                break;
		            case 0xd8:
		                // ------------------------ EAS PARSING -----------------------
		                ret.Add("");
		                ret.Add("Got table: " + data[2].ToString("X2") + "   EAS");
		                break;
		            case 0xc6:
		            case 0xc8:
		            default:
		                break;
		        }
		    }
		    catch (Exception e)
		    {
		        // A short or malformed section throws out of the byte indexing. The error is
		        // logged, and any map updates made before the fault remain.
		        Logger.Error("Unexpected error parsing table: " + e.ToString());
		    }
			}

			return ret;
		}

		protected override void WndProc(ref Message m)
		{
			try
			{
				// An exception raised while handling a window message is logged, so it does not
				// escape the message loop.
				base.WndProc(ref m);
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error in scanning form: " + e.ToString());
			}
		}

		private void StartScanning()
		{
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			// HTML paging mode: each tick loads the next page. A false result (marker text, error,
			// or empty page 0) stops the timer.
			if (useCetonChannelList)
			{
				if (LoadChannelsFromPage(cetonPage))
					cetonPage ++;
				else
					timer1.Stop();
				return;
			}
		
			lock(sortedChannels)
			{
				// The list is only rebuilt when the entry count differs, so a renamed channel with
				// an unchanged count does not show until the count changes. A rebuild replaces all
				// rows and checks every box again, which undoes any boxes the user unchecked.
				if (listViewChannels.Items.Count != sortedChannels.Count)
				{
						labelWarnDRM.Visible = true;
						lastChannelFound = DateTime.Now;

						ListViewItem[] items = new ListViewItem[sortedChannels.Count];
						int ptr = 0;
						// The SortedDictionary yields keys in ascending order, so rows appear by
						// channel number.
						foreach (int number in sortedChannels.Keys)
						{
							string name = sortedChannels[number];
							
							string tuningXML = "";
							tuningXML += "<tuning>\r\n";
							tuningXML += "  <type>DRI</type>\r\n";
							tuningXML += "  <service_id>" + number + "</service_id>\r\n";
							tuningXML += "  <locator>\r\n";
							tuningXML += "    <chan>" + number + "</chan>\r\n";
							tuningXML += "    <name>" + System.Security.SecurityElement.Escape(name) + "</name>\r\n";
							tuningXML += "  </locator>\r\n";
							tuningXML += "</tuning>\r\n";
							
							Channel channel = new Channel();
							channel.Number = number;
							channel.Name = name;
							channel.SetChannelMapping(driRecorder.CaptureSourceOID, new ChannelMapping(driRecorder.CaptureSourceOID, channel.Number, tuningXML, 1));
							
							items[ptr] = new ListViewItem(new string[]{number.ToString(), name});
							items[ptr].Checked = true;
							items[ptr].Tag = channel;
							ptr++;
						}
						
						listViewChannels.BeginUpdate();
						listViewChannels.Items.Clear();
						listViewChannels.Items.AddRange(items);
						listViewChannels.EndUpdate();
						textBoxQuality.Text = sortedChannels.Count + " channels found";
				}

				// 3 minutes without new channels found = mission complete captain
				if (lastChannelFound.AddSeconds(180) < DateTime.Now)
				{
						driRecorder.GetDRIServiceFDC().TableSectionChanged += new StateVariableChangedEventHandler<byte[]>(fdc1_TableSectionChanged);
						driRecorder.GetDRIServiceFDC().RequestTables("");
				    
						textBoxQuality.Text = "Scan complete";
						// Setting scanComplete makes fdc1_TableSectionChanged return early for any
						// section delivered after this point.
						scanComplete = true;
						timer1.Stop();
				}
			}				
		}

		private void OnClosing(object sender, FormClosingEventArgs e)
		{
			// Stops ticks, so a page load or list rebuild cannot run against a closing form.
			timer1.Stop();
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			// Stopping first keeps a tick from replacing the rows while they are being read.
			timer1.Stop();
			List<Channel> channels = new List<Channel>();
			foreach (ListViewItem item in listViewChannels.Items)
			{
				if (! item.Checked)
					continue;
				
				// Each row's Tag holds the Channel, with its tuning mapping, built when the row
				// was added.
				Channel channel = (Channel)item.Tag;
				channels.Add(channel);
			}
			
			// SaveAll is only called when at least one row is checked. With none checked, nothing
			// is saved, but the dialog still closes with OK.
			if (channels.Count > 0)
			{
				Channel.SaveAll(channels);
			}
			
			DialogResult = DialogResult.OK;
			Close();
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			// Closes without saving any channels.
			DialogResult = DialogResult.OK;
			Close();
		}

		private void sortByAlphaOrderToolStripMenuItem_Click(object sender, EventArgs e)
		{
		}

		private void sortByFoundOrderToolStripMenuItem_Click(object sender, EventArgs e)
		{
		}

		private void enableAllToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Sets every row's check box, which decides what buttonOK_Click saves.
			foreach (ListViewItem item in listViewChannels.Items)
			{
				item.Checked = true;
			}
		}

		private void disableAllToolStripMenuItem_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in listViewChannels.Items)
			{
				item.Checked = false;
			}
		}

		private void enableEncryptedToolStripMenuItem_Click(object sender, EventArgs e)
		{
		}

		private void disableEncryptedToolStripMenuItem_Click(object sender, EventArgs e)
		{
		}

		private void enableRadioToolStripMenuItem_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in listViewChannels.Items)
			{
			}
		}

		private void disableRadioChannelsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in listViewChannels.Items)
			{
			}
		}

		private void startupTimer_Tick(object sender, EventArgs e)
		{
			// Stopped first so that this start-up work runs only once.
			startupTimer.Stop();

			try
			{
				// First we check to see if this is a Ceton unit. If so a special method is used for this mess.
				useCetonChannelList = false;
				// A true result for page 0 means the device served lineup rows over HTTP. Any
				// exception here falls through to the table scan below.
				if (LoadChannelsFromPage(0))
				{
					textBoxStatus.Text = listViewChannels.Items.Count + " channels found";
					textBoxQuality.Text = "Scanning...";
					// The next timer tick requests page 1. Each later tick moves forward one
					// page for as long as this method returns true.
					cetonPage = 1;
					useCetonChannelList = true;
					timer1.Start();
					return;
				}
				
			}
			catch (Exception ex)
			{
				Logger.Debug (ex.ToString());
			}
			
			Net.FDC1 fdc1 = null;
			// Uses the first device service whose string form contains the FDC service type.
			foreach (Service service in driRecorder.GetDRIServices())
			{
			    if (service.ToString().Contains("opencable-com:service:FDC"))
			    {
					fdc1 = new Net.FDC1(service);
					break;
			    }
			}
			if (fdc1 == null)
			{
				MessageBox.Show("CableCard FDC not found. Scanning is not possible at this time.");
				Close();
				return;
			}
			else
			{
				// The handler must be attached before RequestTables is called, so that sections
				// sent in reply are not missed.
				fdc1.TableSectionChanged += new StateVariableChangedEventHandler<byte[]>(fdc1_TableSectionChanged);
				fdc1.RequestTables("ALL"); // get all the tables
			}

			timer1.Start();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The designer container owns both timers and the context menu, so disposing it stops
			// and releases them.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the controls and wires their events: FormClosing goes to the OnClosing handler,
		/// which stops timer1, and Load goes to DRIScanningForm_Load. startupTimer has no Interval
		/// set, so it keeps the WinForms default of 100 ms.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.textBoxStatus = new System.Windows.Forms.TextBox();
			this.listViewChannels = new System.Windows.Forms.ListView();
			this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.columnHeader3 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.sortByAlphaOrderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.sortByFoundOrderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.enableAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.disableAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.enableEncryptedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.disableEncryptedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.enableRadioToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.disableRadioChannelsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.textBoxQuality = new System.Windows.Forms.TextBox();
			this.labelWarnDRM = new System.Windows.Forms.Label();
			this.startupTimer = new System.Windows.Forms.Timer(this.components);
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// timer1
			// 
			this.timer1.Interval = 5000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// textBoxStatus
			// 
			this.textBoxStatus.Location = new System.Drawing.Point(9, 10);
			this.textBoxStatus.Name = "textBoxStatus";
			this.textBoxStatus.ReadOnly = true;
			this.textBoxStatus.Size = new System.Drawing.Size(296, 20);
			this.textBoxStatus.TabIndex = 0;
			// 
			// listViewChannels
			// 
			this.listViewChannels.CheckBoxes = true;
			this.listViewChannels.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
									this.columnHeader1,
									this.columnHeader2,
									this.columnHeader3});
			this.listViewChannels.ContextMenuStrip = this.contextMenuStrip1;
			this.listViewChannels.FullRowSelect = true;
			this.listViewChannels.HideSelection = false;
			this.listViewChannels.Location = new System.Drawing.Point(9, 36);
			this.listViewChannels.Name = "listViewChannels";
			this.listViewChannels.Size = new System.Drawing.Size(595, 300);
			this.listViewChannels.TabIndex = 1;
			this.listViewChannels.UseCompatibleStateImageBehavior = false;
			this.listViewChannels.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Channel";
			this.columnHeader1.Width = 176;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Type";
			this.columnHeader2.Width = 137;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Details";
			this.columnHeader3.Width = 249;
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.sortByAlphaOrderToolStripMenuItem,
									this.sortByFoundOrderToolStripMenuItem,
									this.toolStripSeparator1,
									this.enableAllToolStripMenuItem,
									this.disableAllToolStripMenuItem,
									this.toolStripSeparator2,
									this.enableEncryptedToolStripMenuItem,
									this.disableEncryptedToolStripMenuItem,
									this.toolStripSeparator3,
									this.enableRadioToolStripMenuItem,
									this.disableRadioChannelsToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(221, 198);
			// 
			// sortByAlphaOrderToolStripMenuItem
			// 
			this.sortByAlphaOrderToolStripMenuItem.Name = "sortByAlphaOrderToolStripMenuItem";
			this.sortByAlphaOrderToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
			this.sortByAlphaOrderToolStripMenuItem.Text = "Sort by alpha order";
			this.sortByAlphaOrderToolStripMenuItem.Click += new System.EventHandler(this.sortByAlphaOrderToolStripMenuItem_Click);
			// 
			// sortByFoundOrderToolStripMenuItem
			// 
			this.sortByFoundOrderToolStripMenuItem.Name = "sortByFoundOrderToolStripMenuItem";
			this.sortByFoundOrderToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
			this.sortByFoundOrderToolStripMenuItem.Text = "Sort by found order";
			this.sortByFoundOrderToolStripMenuItem.Click += new System.EventHandler(this.sortByFoundOrderToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(217, 6);
			// 
			// enableAllToolStripMenuItem
			// 
			this.enableAllToolStripMenuItem.Name = "enableAllToolStripMenuItem";
			this.enableAllToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
			this.enableAllToolStripMenuItem.Text = "Enable All";
			this.enableAllToolStripMenuItem.Click += new System.EventHandler(this.enableAllToolStripMenuItem_Click);
			// 
			// disableAllToolStripMenuItem
			// 
			this.disableAllToolStripMenuItem.Name = "disableAllToolStripMenuItem";
			this.disableAllToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
			this.disableAllToolStripMenuItem.Text = "Disable All";
			this.disableAllToolStripMenuItem.Click += new System.EventHandler(this.disableAllToolStripMenuItem_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(217, 6);
			// 
			// enableEncryptedToolStripMenuItem
			// 
			this.enableEncryptedToolStripMenuItem.Name = "enableEncryptedToolStripMenuItem";
			this.enableEncryptedToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
			this.enableEncryptedToolStripMenuItem.Text = "Enable Encrypted Channels";
			this.enableEncryptedToolStripMenuItem.Click += new System.EventHandler(this.enableEncryptedToolStripMenuItem_Click);
			// 
			// disableEncryptedToolStripMenuItem
			// 
			this.disableEncryptedToolStripMenuItem.Name = "disableEncryptedToolStripMenuItem";
			this.disableEncryptedToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
			this.disableEncryptedToolStripMenuItem.Text = "Disable Encrypted Channels";
			this.disableEncryptedToolStripMenuItem.Click += new System.EventHandler(this.disableEncryptedToolStripMenuItem_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(217, 6);
			// 
			// enableRadioToolStripMenuItem
			// 
			this.enableRadioToolStripMenuItem.Name = "enableRadioToolStripMenuItem";
			this.enableRadioToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
			this.enableRadioToolStripMenuItem.Text = "Enable Radio Channels";
			this.enableRadioToolStripMenuItem.Click += new System.EventHandler(this.enableRadioToolStripMenuItem_Click);
			// 
			// disableRadioChannelsToolStripMenuItem
			// 
			this.disableRadioChannelsToolStripMenuItem.Name = "disableRadioChannelsToolStripMenuItem";
			this.disableRadioChannelsToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
			this.disableRadioChannelsToolStripMenuItem.Text = "Disable Radio Channels";
			this.disableRadioChannelsToolStripMenuItem.Click += new System.EventHandler(this.disableRadioChannelsToolStripMenuItem_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Location = new System.Drawing.Point(6, 360);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(601, 10);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(230, 375);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 5;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(311, 375);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 6;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// textBoxQuality
			// 
			this.textBoxQuality.Location = new System.Drawing.Point(311, 10);
			this.textBoxQuality.Name = "textBoxQuality";
			this.textBoxQuality.ReadOnly = true;
			this.textBoxQuality.Size = new System.Drawing.Size(293, 20);
			this.textBoxQuality.TabIndex = 7;
			this.textBoxQuality.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// labelWarnDRM
			// 
			this.labelWarnDRM.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.labelWarnDRM.ForeColor = System.Drawing.Color.Red;
			this.labelWarnDRM.Location = new System.Drawing.Point(6, 339);
			this.labelWarnDRM.Name = "labelWarnDRM";
			this.labelWarnDRM.Size = new System.Drawing.Size(598, 25);
			this.labelWarnDRM.TabIndex = 8;
			this.labelWarnDRM.Text = "WARNING: Some of these channels are likely to be copy-once/copy-never protected, and not useable in LandaRia. ";
			this.labelWarnDRM.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.labelWarnDRM.Visible = false;
			// 
			// startupTimer
			// 
			this.startupTimer.Tick += new System.EventHandler(this.startupTimer_Tick);
			// 
			// DRIScanningForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(616, 403);
			this.Controls.Add(this.labelWarnDRM);
			this.Controls.Add(this.textBoxQuality);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.listViewChannels);
			this.Controls.Add(this.textBoxStatus);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DRIScanningForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Device Channel Scan";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);
			this.Load += new System.EventHandler(this.DRIScanningForm_Load);
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
