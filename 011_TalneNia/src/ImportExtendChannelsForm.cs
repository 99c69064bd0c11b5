/*
 * Lets a user connect to another server by address and PIN, choose from its channel list and store
 * the chosen channels under the Extend capture source. Connect runs the session handshake and
 * fills the checkbox list, keeping each channel's server id in the item's Tag. OK then builds each
 * tuning from the text boxes and that id, and saves each channel separately. Connect must succeed
 * before OK can add anything, since the list starts empty.
 */
using System;
using System.Drawing;
using System.Net;
using System.Security;
using System.Windows.Forms;
using System.Xml;
using NorveRix;

namespace TalneNia
{
    /// <summary>
    /// Imports channels of another server into an Extend capture source: logs in with the server's
    /// address and PIN as ExtendRecorder does, lists the server's channels (channel.list) and, on
    /// OK, saves each ticked one with the tuning ExtendRecorder.StartStream reads (url, pin,
    /// channel_id).
    /// </summary>
    public class ImportExtendChannelsForm : Form
    {
        private ExtendRecorder extendRecorder;
        private Label labelURL;
        private TextBox textBoxURL;
        private Label labelPin;
        private TextBox textBoxPin;
        private Button buttonConnect;
        private ListView listViewChannels;
        private Button buttonOK;
        private Button buttonCancel;

        public ImportExtendChannelsForm(ExtendRecorder extendRecorder)
        {
            this.extendRecorder = extendRecorder;
            InitializeComponent();
        }

        /// <summary>
        /// Uppercase hex of the MD5 of the ASCII bytes: 32 characters once the dashes BitConverter
        /// inserts are removed.
        /// </summary>
        private static string GetMD5(string text)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(text))).Replace("-", "");
            }
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            listViewChannels.Items.Clear();
            // A trailing slash is dropped so the service paths join cleanly; OK trims the same
            // way, so the stored URL matches.
            string url = textBoxURL.Text.TrimEnd('/');
            try
            {
                WebClient client = new WebClient();
                client.Encoding = System.Text.Encoding.UTF8;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(client.DownloadString(url + "/service/services?method=session.initiate&ver=1.0&device=iphone"));
                // The sid ties the later calls to this session, and the salt goes into the login
                // digest.
                string sid = doc.SelectSingleNode("/rsp/sid").InnerText;
                string salt = doc.SelectSingleNode("/rsp/salt").InnerText;
                // The digest is the MD5 of ":" + the lowercase MD5 of the PIN + ":" + the salt.
                string digest = GetMD5(":" + GetMD5(textBoxPin.Text).ToLower() + ":" + salt);
                doc.LoadXml(client.DownloadString(url + "/service/services?method=session.login&sid=" + sid + "&md5=" + digest));
                // Login counts as refused unless the root element's stat attribute is ok.
                if (doc.DocumentElement.GetAttribute("stat") != "ok")
                {
                    MessageBox.Show(this, "The server refused the PIN.", Text);
                    return;
                }
                doc.LoadXml(client.DownloadString(url + "/service/services?method=channel.list&sid=" + sid));
                foreach (XmlNode node in doc.SelectNodes("/rsp/channel"))
                {
                    ListViewItem item = listViewChannels.Items.Add(new ListViewItem(new string[] {
                        node.SelectSingleNode("formatted-number").InnerText,
                        node.SelectSingleNode("name").InnerText
                    }));
                    // The server's channel id is kept in the Tag for OK to put into the tuning,
                    // and every channel starts ticked.
                    item.Tag = node.SelectSingleNode("id").InnerText;
                    item.Checked = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing XML element, is logged and shown; items added
                // before the failure stay in the list.
                Logger.Error("Unable to list the channels of " + url + ": " + ex.ToString());
                MessageBox.Show(this, "Unable to list the server's channels: " + ex.Message, Text);
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            int oid = extendRecorder.CaptureSourceOID;
            foreach (ListViewItem item in listViewChannels.CheckedItems)
            {
                Channel channel = new Channel();
                channel.Name = item.SubItems[1].Text;
                // "7" or "7.1": the number before the point.
                int number;
                // TryParse leaves 0 when the part before the point is not a number.
                int.TryParse(item.SubItems[0].Text.Split('.')[0], out number);
                channel.Number = number;
                // URL and PIN are read from the text boxes as they are when OK is pressed, not as
                // they were at Connect.
                string tuning =
                    "<tuning>\r\n" +
                    "  <type>Extend</type>\r\n" +
                    "  <locator>\r\n" +
                    "    <url>" + SecurityElement.Escape(textBoxURL.Text.TrimEnd('/')) + "</url>\r\n" +
                    "    <pin>" + SecurityElement.Escape(textBoxPin.Text) + "</pin>\r\n" +
                    "    <channel_id>" + SecurityElement.Escape((string)item.Tag) + "</channel_id>\r\n" +
                    "  </locator>\r\n" +
                    "</tuning>\r\n";
                // Each ticked channel is saved as soon as it is built.
                channel.SetChannelMapping(oid, new ChannelMapping(oid, number, tuning, 1));
                channel.Save();
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeComponent()
        {
            this.labelURL = new Label();
            this.textBoxURL = new TextBox();
            this.labelPin = new Label();
            this.textBoxPin = new TextBox();
            this.buttonConnect = new Button();
            this.listViewChannels = new ListView();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();

            this.labelURL.AutoSize = true;
            this.labelURL.Location = new Point(10, 15);
            this.labelURL.Text = "Server:";
            this.textBoxURL.Location = new Point(60, 12);
            this.textBoxURL.Size = new Size(240, 20);
            this.textBoxURL.Text = "http://";
            this.labelPin.AutoSize = true;
            this.labelPin.Location = new Point(310, 15);
            this.labelPin.Text = "PIN:";
            this.textBoxPin.Location = new Point(340, 12);
            this.textBoxPin.Size = new Size(50, 20);
            this.textBoxPin.UseSystemPasswordChar = true;
            this.buttonConnect.Location = new Point(396, 10);
            this.buttonConnect.Size = new Size(75, 23);
            this.buttonConnect.Text = "Connect";
            this.buttonConnect.Click += new EventHandler(this.buttonConnect_Click);
            this.listViewChannels.CheckBoxes = true;
            this.listViewChannels.Columns.Add("Number", 80);
            this.listViewChannels.Columns.Add("Name", 300);
            this.listViewChannels.FullRowSelect = true;
            this.listViewChannels.Location = new Point(10, 40);
            this.listViewChannels.Size = new Size(461, 300);
            this.listViewChannels.View = View.Details;
            this.buttonOK.Location = new Point(161, 350);
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.Location = new Point(242, 350);
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(481, 383);
            this.Controls.Add(this.labelURL);
            this.Controls.Add(this.textBoxURL);
            this.Controls.Add(this.labelPin);
            this.Controls.Add(this.textBoxPin);
            this.Controls.Add(this.buttonConnect);
            this.Controls.Add(this.listViewChannels);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Import Extend Channels";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
