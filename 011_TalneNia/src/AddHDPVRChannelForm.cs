/*
 * Builds and saves one channel for an HD PVR recorder from a number and a name entered in this
 * dialog. The constructor keeps the recorder, and OK reads its input, audio, channel-changer and
 * crossbar settings into an XML tuning locator. That locator becomes a channel mapping for the
 * recorder's capture source, which is attached to a new channel before the channel is saved.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Security;

namespace TalneNia
{
    public partial class AddHDPVRChannelForm : Form
    {
        /// <summary>
        /// Recorder whose settings fill the locator and whose capture source OID keys the mapping.
        /// </summary>
        HDPVRRecorder hdpvrRecorder;

        public AddHDPVRChannelForm(HDPVRRecorder hdpvrRecorder)
        {
            this.hdpvrRecorder = hdpvrRecorder;
            InitializeComponent();
        }

        /// <summary>
        /// buttonOK_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // A blank name keeps the dialog open and returns focus to the box, so no channel is
            // saved.
            if (textBoxChannelName.Text == "")
            {
                textBoxChannelName.Focus();
                return;
            }

            // The spin box limits the value to 1 to 9999, so the conversion to int cannot
            // overflow.
            int channelNumber = Convert.ToInt32(numericUpDownChannelNumber.Value);
            string name = textBoxChannelName.Text;

            string locator = "";
            locator += "<tuning>\r\n";
            locator += "  <type>HDPVR</type>\r\n";
            locator += "  <locator>\r\n";
            locator += "    <channel>" + channelNumber + "</channel>\r\n";
            locator += "    <input>" + hdpvrRecorder.InputSource + "</input>\r\n";
            locator += "    <audio_input>" + hdpvrRecorder.AudioInputSource + "</audio_input>\r\n";
            // The executable path and its arguments pass through SecurityElement.Escape so that
            // characters such as & or < keep the XML well formed.
            locator += "    <blaster_executable>" + SecurityElement.Escape(hdpvrRecorder.ChannelChangerExe) + "</blaster_executable>\r\n";
            locator += "    <blaster_args>" + SecurityElement.Escape(hdpvrRecorder.ChannelChangerArgs) + "</blaster_args>\r\n";
            locator += "  </locator>\r\n";
            locator += "</tuning>\r\n";

			// Service type is 25 by default and 4121 when the crossbar filter name contains either
			// of the two substrings checked below.
			int serviceType = 25;
        
			if (hdpvrRecorder.CrossbarFilter.Contains("Colossus") || hdpvrRecorder.CrossbarFilter.Contains("Siena"))
			{
				serviceType = 4121;
			}

            // The channel number is stored both in the mapping and on the channel itself.
            NorveRix.ChannelMapping cm = new NorveRix.ChannelMapping(hdpvrRecorder.CaptureSourceOID, channelNumber, locator, serviceType);

            NorveRix.Channel c = new NorveRix.Channel();
            c.Name = name;
            c.Number = channelNumber;
            c.SetChannelMapping(hdpvrRecorder.CaptureSourceOID, cm);
            c.Save();

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// buttonCancel_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
