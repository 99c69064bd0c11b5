/*
 * Dialog that adds or edits a DRI QAM channel for one recorder. The constructor takes the recorder
 * and, when editing, the existing channel. On Load, that channel's stored tuning XML is parsed
 * back into the program number and physical channel. Clicking OK builds a new tuning XML string
 * from the fields and closes with DialogResult.OK. GetChannel then copies the name, number and
 * that string into a mapping keyed by the recorder's capture source, so it only carries a tuning
 * after OK has run.
 */
using System;
using System.Linq.Expressions;
using System.Security;
using System.Windows.Forms;
using System.Xml;

using NorveRix;

namespace TalneNia
{
    public partial class DRIAddQAMForm : Form
    {
        /// <summary>
        /// Supplies CaptureSourceOID, the key under which the channel's mapping is read in Load and
        /// written in GetChannel.
        /// </summary>
        private DRIRecorder recorder;
        /// <summary>
        /// Null puts the dialog in add mode; otherwise this same instance is filled in and returned
        /// by GetChannel.
        /// </summary>
        private Channel existingChannel;
        /// <summary>
        /// Set only by buttonOK_Click and read by GetChannel.
        /// </summary>
        private string tuning;

        /// <summary>
        /// Both fields are stored before InitializeComponent, so they are ready when the Load event
        /// later reads them.
        /// </summary>
        public DRIAddQAMForm(DRIRecorder recorder, Channel existingChannel)
        {
            this.existingChannel = existingChannel;
            this.recorder = recorder;
            InitializeComponent();
        }

        /// <summary>
        /// Does nothing in add mode, so the designer defaults stay in place.
        /// </summary>
        private void DRIAddQAMForm_Load(object sender, EventArgs e)
        {
            if (existingChannel != null)
            {
                this.Text = "Edit QAM Channel";
                textBoxChannelName.Text = existingChannel.Name;
                numericUpDownChannelNumber.Value = existingChannel.Number;
                XmlDocument doc = new XmlDocument();
                // Reads the tuning stored for this recorder's capture source, in the format
                // buttonOK_Click writes.
                doc.LoadXml(existingChannel.GetChannelMapping(recorder.CaptureSourceOID).tuning);
                numericUpDownProgramNumber.Value = int.Parse(doc.SelectSingleNode("/tuning/service_id").InnerText);
                int freq = int.Parse(doc.SelectSingleNode("/tuning/locator/frequency").InnerText);
                // Position in the table is 1-based to match the physical channel spinner. For
                // example, a stored frequency of 61250 matches the third entry, so the spinner is
                // set to 3. If no entry matches, the spinner keeps its current value.
                int i = 1;
                foreach (int value in channelFreqDefault)
                {
                    if (value == freq)
                    {
                        numericUpDownPhysicalChannel.Value = i;
                        break;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Call after the dialog closed with OK. It fills in and returns the existing channel when
        /// editing, or a new one when adding.
        /// </summary>
        public Channel GetChannel()
        {
            Channel channel = existingChannel;
            if (channel == null)
            {
                channel = new Channel();
            }
            channel.Name = textBoxChannelName.Text;
            channel.Number = Convert.ToInt32(numericUpDownChannelNumber.Value);
            // A mapping under the same capture source key is set again here, so an edited channel
            // gets the new tuning.
            channel.SetChannelMapping(recorder.CaptureSourceOID, new ChannelMapping(recorder.CaptureSourceOID, channel.Number, tuning, 1));
            return channel;
        }

        /// <summary>
        /// Frequency table indexed by physical channel minus one. buttonOK_Click writes from it and
        /// Load searches it, so the two map a physical channel to a frequency in the same way.
        /// </summary>
        static int[] channelFreqDefault = new int[] {
      73250,  55250,  61250,  67250,  77250,
    	83250, 175250, 181250, 187250, 193250,
    	199250, 205250, 211250, 121250, 127250,
    	133250, 139250, 145250, 151250, 157250,
    	163250, 169250, 217250, 223250, 229250,
    	235250, 241250, 247250, 253250, 259250,
    	265250, 271250, 277250, 283250, 289250,
    	295250, 301250, 307250, 313250, 319250,
    	325250, 331250, 337250, 343250, 349250,
    	355250, 361250, 367250, 373250, 379250,
    	385250, 391250, 397250, 403250, 409250,
    	415250, 421250, 427250, 433250, 439250,
    	445250, 451250, 457250, 463250, 469250,
    	475250, 481250, 487250, 493250, 499250,
    	505250, 511250, 517250, 523250, 529250,
    	535250, 541250, 547250, 553250, 559250,
    	565250, 571250, 577250, 583250, 589250,
    	595250, 601250, 607250, 613250, 619250,
    	625250, 631250, 637250, 643250,  91250,
    	97250, 103250, 109250, 115250, 649250,
    	655250, 661250, 667250, 673250, 679250,
    	685250, 691250, 697250, 703250, 709250,
    	715250, 721250, 727250, 733250, 739250,
    	745250, 751250, 757250, 763250, 769250,
    	775250, 781250, 787250, 793250, 799250,
    	805250, 811250, 817250, 823250, 829250,
    	835250, 841250, 847250, 853250, 859250,
    	865250, 871250, 877250, 883250, 889250,
    	895250, 901250, 907250, 913250, 919250,
    	925250, 931250, 937250, 943250, 949250,
    	955250, 961250, 967250, 973250, 979250,
    	985250, 991250, 997250
    };

        static int[] channelFreqHRC = new int[] {
      72000,  54000,  60000,  66000,  78000,
    	84000, 174000, 180000, 186000, 192000,
    	198000, 204000, 210000, 120000, 126000,
    	132000, 138000, 144000, 150000, 156000,
    	162000, 168000, 216000, 222000, 228000,
    	234000, 240000, 246000, 252000, 258000,
    	264000, 270000, 276000, 282000, 288000,
    	294000, 300000, 306000, 312000, 318000,
    	324000, 330000, 336000, 342000, 348000,
    	354000, 360000, 366000, 372000, 378000,
    	384000, 390000, 396000, 402000, 408000,
    	414000, 420000, 426000, 432000, 438000,
    	444000, 450000, 456000, 462000, 468000,
    	474000, 480000, 486000, 492000, 498000,
    	504000, 510000, 516000, 522000, 528000,
    	534000, 540000, 546000, 552000, 558000,
    	564000, 570000, 576000, 582000, 588000,
    	594000, 600000, 606000, 612000, 618000,
    	624000, 630000, 636000, 642000,  90000,
    	96000, 102000, 108000, 114000, 648000,
    	654000, 660000, 666000, 672000, 678000,
    	684000, 690000, 696000, 702000, 708000,
    	714000, 720000, 726000, 732000, 738000,
    	744000, 750000, 756000, 762000, 768000,
    	774000, 780000, 786000, 792000, 798000,
    	804000, 810000, 816000, 822000, 828000,
    	834000, 840000, 846000, 852000, 858000,
    	864000, 870000, 876000, 882000, 888000,
    	894000, 900000, 906000, 912000, 918000,
    	924000, 930000, 936000, 942000, 948000,
    	954000, 960000, 966000, 972000, 978000,
    	984000, 990000, 996000
    };

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Example: physical channel 2, program 123, channel 1 gives service_id 123, frequency
            // channelFreqDefault[1] = 55250 and chan 1. The name is escaped with
            // SecurityElement.Escape so that characters such as & or < keep the XML loadable by
            // Load.
            tuning = "";
            tuning =
            "<tuning>\r\n" +
            "  <type>DRI</type>\r\n" +
            "  <service_id>" + Convert.ToInt32(numericUpDownProgramNumber.Value) + "</service_id>\r\n" +
            "  <locator>\r\n" +
            "    <frequency>" + channelFreqDefault[Convert.ToInt32(numericUpDownPhysicalChannel.Value) - 1] + "</frequency>\r\n" +
            "    <chan>" + Convert.ToInt32(numericUpDownChannelNumber.Value) + "</chan>\r\n" +
            "    <name>" + SecurityElement.Escape(textBoxChannelName.Text) + "</name>\r\n" +
            "  </locator>\r\n" +
            "</tuning>\r\n";
            // Setting DialogResult makes ShowDialog return OK, which tells the caller that tuning
            // is filled and GetChannel can be used.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Cancel leaves tuning untouched.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
