/*
 * Gathers Freesat guide data from one satellite transponder. LoadTuningPlan collects the channels
 * whose EPG source is Freesat and builds one EIT parser per PID for them. When a usable source
 * exists, it also adds a synthetic "Freesat EPG" channel whose mapping copies a real channel's
 * tuning with the transponder parameters swapped in. Write routes each transport stream packet on
 * those PIDs to its parser, GetListings joins what both parsers hold, and Reset clears them
 * between passes.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TalneNia.TS;
using TalneNia.Visible;
using NorveRix;

namespace TalneNia.EPGSource
{
    /// <summary>
    /// Freesat (UK) listings: the EIT of every Freesat channel is carried on one transponder, on
    /// PIDs 3002 (present/following) and 3003 (schedule). The plan is that one transponder, tuned
    /// with a Freesat channel's own mapping on a local DVB-S source (or, failing one, a SAT>IP
    /// source), with the frequency, polarity, symbol rate and FEC of FreesatEPGTuning. Events map
    /// to the Freesat channels by their SID/TSID/ONID (TSSectionParserEIT).
    /// </summary>
    public class SourceFreesat : SourceBase
    {
        /// <summary>
        /// Starts as an empty array, so Write, Reset and GetListings find no parsers before
        /// LoadTuningPlan runs.
        /// </summary>
        private TSSectionParserEIT[] parsers = new TSSectionParserEIT[0];
        /// <summary>
        /// Set once any packet on a parsed PID has arrived since the last Reset.
        /// </summary>
        private bool gotData;

        public override void LoadTuningPlan()
        {
            tuningPlan.Clear();
            channels.Clear();
            mappingChannelLookup.Clear();
            captureSourceOIDMap.Clear();

            List<Channel> freesatChannels = new List<Channel>();
            foreach (Channel channel in Channel.LoadAll())
            {
                if (channel.EPGSource == "Freesat (UK)")
                {
                    channels[channel.OID] = channel;
                    freesatChannels.Add(channel);
                }
            }
            parsers = new TSSectionParserEIT[] { new TSSectionParserEIT(3002, freesatChannels), new TSSectionParserEIT(3003, freesatChannels) };

            ChannelMapping found = null;
            CaptureSource source = null;
            // Every DVB-S source is tried before any SAT>IP one. The first enabled, present source
            // holding a mapping for a Freesat channel is used, together with the first such
            // channel's mapping.
            foreach (string sourceType in new string[] { "DVB-S", "SAT>IP" })
            {
                foreach (CaptureSource s in CaptureSource.LoadAll())
                {
                    if (!s.Enabled || !s.Present || s.SourceType != sourceType)
                        continue;
                    foreach (Channel channel in freesatChannels)
                    {
                        ChannelMapping cm = channel.GetChannelMapping(s.OID);
                        if (cm != null)
                        {
                            found = cm;
                            source = s;
                            break;
                        }
                    }
                    if (found != null)
                        break;
                }
                if (found != null)
                    break;
            }
            // Without such a source the parsers stay built but the tuning plan stays empty.
            if (found == null)
            {
                Logger.Debug("No DVB-S or SAT>IP source carries a Freesat channel; no Freesat EPG");
                return;
            }

            // The setting holds frequency, polarity, symbol rate and FEC, separated by commas;
            // with the default, tParts is {"11428", "H", "27500", "23"}.
            string[] tParts = SettingsHelper.GetInstance().GetSetting("/Settings/General/FreesatEPGTuning", "11428,H,27500,23").Split(',');
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(found.tuning);
            XmlNode url = doc.SelectSingleNode("/tuning/url");
            if (source.SourceType == "SAT>IP" && url != null)
            {
                // The server part of the channel's URL with the EPG transponder's parameters.
                string u = doc.SelectSingleNode("/tuning/locator/base").InnerText;
                // Only the text before the first '&' is kept, so a base ending "?src=1&freq=10714"
                // is cut back to "?src=1". The new parameters are then appended, with polarity
                // lowercased to "h" and pids limited to 0, 3002 and 3003.
                if (u.Contains("&"))
                    u = u.Substring(0, u.IndexOf("&"));
                u += "&freq=" + tParts[0] + "&sr=" + tParts[2] + "&pol=" + tParts[1].ToLower() + "&fec=" + tParts[3] + "&msys=dvbs&mtype=qpsk&ro=0.35&plts=on&pids=0,3002,3003";
                doc.SelectSingleNode("/tuning/locator/base").InnerText = u;
                url.InnerText = u;
            }
            else
            {
                // For other sources the copied locator's four fields are overwritten in place, so
                // each of these elements must already exist in the channel's tuning.
                doc.SelectSingleNode("/tuning/locator/frequency").InnerText = tParts[0];
                doc.SelectSingleNode("/tuning/locator/polarity").InnerText = tParts[1];
                doc.SelectSingleNode("/tuning/locator/symbol_rate").InnerText = tParts[2];
                doc.SelectSingleNode("/tuning/locator/fec").InnerText = tParts[3];
            }
            StringWriter sw = new StringWriter();
            doc.Save(sw);

            Channel fsChannel = new Channel();
            fsChannel.Name = "Freesat EPG";
            ChannelMapping mapping = new ChannelMapping(source.OID, 1, sw.ToString(), 1);
            fsChannel.SetChannelMapping(source.OID, mapping);
            tuningPlan.Add(mapping);
            mappingChannelLookup[mapping] = fsChannel;
            captureSourceOIDMap[source.OID] = source;
        }

        protected override int[] GetPIDS()
        {
            return new int[] { 3002, 3003 };
        }

        protected override void Reset()
        {
            base.Reset();
            gotData = false;
            foreach (TSSectionParserEIT parser in parsers)
                parser.Clear();
        }

        public override void Write(byte[] data, int offset, int length)
        {
            // Steps through whole 188-byte packets from offset. Trailing bytes short of a full
            // packet are ignored, and a packet not starting with the sync byte 0x47 is skipped.
            for (int i = offset; i + 188 <= offset + length; i += 188)
            {
                if (data[i] != 0x47)
                    continue;
                // The PID is the low 5 bits of byte 1 followed by all of byte 2; bytes 0x0B 0xBA
                // give 0xBBA, which is 3002.
                int pid = ((data[i + 1] & 0x1F) << 8) + data[i + 2];
                foreach (TSSectionParserEIT parser in parsers)
                {
                    if (parser.Pid() == pid)
                    {
                        parser.AddData(data, i, 188);
                        gotData = true;
                    }
                }
            }
            // Once listings have stopped growing the transponder is done.
            if (gotData && parsers.Length > 0 && parsers[1].EPGComplete())
                nextFrequency = true;
        }

        /// <summary>
        /// Joins the present/following parser's events with the schedule parser's, without removing
        /// duplicates.
        /// </summary>
        public override List<EPGEvent> GetListings()
        {
            List<EPGEvent> list = new List<EPGEvent>();
            foreach (TSSectionParserEIT parser in parsers)
                list.AddRange(parser.GetListings());
            return list;
        }
    }
}
