/*
 * Decodes ATSC PSIP sections arriving on one PID. A Master Guide Table (table id 0xC7) yields
 * lists of EIT and ETT PIDs, which callers read through GetEitPIDS, GetEttPIDS and GotMGT. Virtual
 * Channel Tables (0xC8, 0xC9) yield a service list that is gathered per version from section 0 to
 * the last section. Once a cycle is complete, the list is written as XML into the inherited xml
 * field and logged. Alongside this, a map from each channel's source id to its service id grows
 * across calls until ResetSourceServiceMap replaces it.
 */
using NorveRix;
using System;
using System.Collections.Generic;
using System.Text;

namespace TalneNia.TS
{
    public class TSSectionParser0x1FFB : TSSectionParser
    {
        /// <summary>
        /// True from a VCT section 0 with a new version until that version's last section is
        /// processed; channels are added to services only while it is true.
        /// </summary>
        private bool collectingData;
        /// <summary>
        /// Both lists are null until the first MGT is parsed, and each parsed MGT replaces them
        /// with new lists.
        /// </summary>
        private List<int> eitPids;
        private List<int> ettPids;

        private bool gotMGT;
        /// <summary>
        /// An MGT is parsed again only when its section length differs from this value, so a repeat
        /// with the same length is skipped.
        /// </summary>
        private int mgtLength;
        /// <summary>
        /// Holds the version whose XML was last produced; -1 forces output at the end of the next
        /// completed cycle.
        /// </summary>
        private int reportedVersion;
        private List<Service> services = new List<Service>();
        /// <summary>
        /// The first sid seen for a source is kept, and later sids for that source are ignored.
        /// </summary>
        private Dictionary<int, int> sourceServiceMap = new Dictionary<int, int>();

        public TSSectionParser0x1FFB(int pid) : base(pid)
        {
        }

        public List<int> GetEitPIDS()
        {
            return eitPids;
        }

        public List<int> GetEttPIDS()
        {
            return ettPids;
        }

        public bool GotMGT()
        {
            return gotMGT;
        }

        public void ResetSourceServiceMap()
        {
            // Assigns a new empty dictionary, so a reference obtained earlier from
            // GetSourceServiceMap keeps its old contents.
            sourceServiceMap = new Dictionary<int, int>();
        }

        public Dictionary<int, int> GetSourceServiceMap()
        {
            // Returns the live dictionary, so later Parse calls keep adding to what the caller
            // holds.
            return sourceServiceMap;
        }

        public override bool Parse(byte[] data, int length)
        {
            // Parse returns false on every path; results are read through the getters and the xml
            // field.
            if (data.Length == 0)
                return false;

            var tableid = data[0];

            if (tableid == 0xC7) // MGT
            {
                // The 11 fixed header bytes are needed because the table count sits in bytes 9–10.
                if (data.Length >= 11 && (!gotMGT || length != mgtLength))
                {
                    if (gotMGT && length != mgtLength)
                        Logger.Debug("parsing updated MGT " + tableid.ToString("X"));
                    else
                        Logger.Debug("parsing MGT " + tableid.ToString("X"));

                    var mgt = data;
                    var numTables = (mgt[9] << 8) | mgt[10];
                    eitPids = new List<int>();
                    ettPids = new List<int>();

                    // Each table entry is 11 bytes: a 2-byte type, a PID in the low 13 bits of the
                    // next two bytes, a version byte, four bytes not read here, and a 12-bit
                    // descriptor length whose descriptors are skipped.
                    var offset = 11;
                    for (var i = 0; i < numTables; i++)
                    {
                        if (offset + 11 > mgt.Length)
                            break;

                        var type = (mgt[offset + 0] << 8) | mgt[offset + 1];
                        var pid = ((mgt[offset + 2] & 31) << 8) | mgt[offset + 3];
                        var version = mgt[offset + 4];
                        var tableLength = ((mgt[offset + 9] & 15) << 8) | mgt[offset + 10];
                        offset += 11;

                        // Types 0x0100–0x017F map to EIT-0..EIT-127 and types 0x0200–0x027F map to
                        // ETT-0..ETT-127; for example, type 0x0103 logs as EIT-3.
                        if (type >= (0x0100) && type < (0x0100 + 128))
                        {
                            var source = type - (0x0100);

                            Logger.Debug("EIT-" + source + ": 0x" + pid.ToString("x"));
                            eitPids.Add(pid);
                        }
                        else if (type >= (0x0200) && type < (0x0200 + 128))
                        {
                            var source = type - (0x0200);

                            Logger.Debug("ETT-" + source + ": 0x" + pid.ToString("x"));
                            ettPids.Add(pid);
                        }
                        else
                        {
                            switch (type)
                            {
                                case 0x0000:
                                    Logger.Debug("TVCT (1): 0x" + pid.ToString("x"));
                                    break;

                                case 0x0001:
                                    Logger.Debug("TVCT (0): 0x" + pid.ToString("x"));
                                    break;

                                case 0x0002:
                                    Logger.Debug("CVCT (1): 0x" + pid.ToString("x"));
                                    break;

                                case 0x0003:
                                    Logger.Debug("CVCT (0): 0x" + pid.ToString("x"));
                                    break;

                                default:
                                    Logger.Debug("unknown table (0x" + type.ToString("x") + "): 0x" + pid.ToString("x"));
                                    break;
                            }
                        }
                        offset += tableLength;
                    }

                    if (eitPids.Count == 0 && ettPids.Count == 0)
                    {
                        // assume EIT PIDs. should always be the case.
                        eitPids.Add(0x1d00);
                        eitPids.Add(0x1d01);
                        eitPids.Add(0x1d02);
                        eitPids.Add(0x1d03);

                        ettPids.Add(0x1d00);
                        ettPids.Add(0x1d01);
                        ettPids.Add(0x1d02);
                        ettPids.Add(0x1d03);
                    }

                    // These are set after the loop, so an MGT whose loop stopped early at the
                    // buffer end still counts as seen.
                    gotMGT = true;
                    mgtLength = length;

                    Logger.Debug("got MGT [EIT pids " + eitPids.Count + ", ETT pids " + ettPids.Count + "]");
                }
            }

            // At least 10 bytes are required because the channel count is byte 9; the version is
            // bits 1–5 of byte 5.
            if ((tableid == 0xC8 || tableid == 0xC9) && data.Length >= 10)
            {
                Logger.Verbose("parsing VCT " + tableid.ToString("X"));
                var section_number = data[6];
                var last_section_number = data[7];
                var v = data[5];
                var versionNum = (v & 0x3E) >> 1;
                Logger.Verbose("parsing current VCT (0x" + tableid.ToString("X") + ")  (sec=" + section_number + ", last_sec=" + last_section_number + ")");

                // A section 0 whose version differs from the stored one starts a new cycle. It
                // clears the XML and the services and resets reportedVersion; a section 0 with the
                // same version leaves collection off.
                if (section_number == 0)
                    if ((versionNum != version))
                    {
                        xml = "";
                        services = new List<Service>();
                        collectingData = true;
                        reportedVersion = -1;
                    }
                version = versionNum;

                var numChannels = data[9];

                var offset = 10;

                // Each channel entry is 32 fixed bytes plus its descriptors, and an entry that
                // would run past the buffer ends the loop.
                for (var i = 0; i < numChannels; i++)
                {
                    if (offset + 32 > data.Length)
                        break;

                    var sourceIDBytes = new byte[14];
                    var characters = 0;

                    // The 7-unit short name is big-endian UTF-16. Byte pairs are swapped for
                    // Encoding.Unicode, and units whose low byte is nonzero are counted; for 00 57
                    // 00 58 00 00… the count is 2 and the name decodes as "WX".
                    for (var c = 0; c < 7; c++)
                    {
                        sourceIDBytes[c * 2] = data[offset + c * 2 + 1];
                        sourceIDBytes[c * 2 + 1] = data[offset + c * 2];

                        if (sourceIDBytes[c * 2] != 0)
                            characters++;
                    }

                    var s = Encoding.Unicode.GetString(sourceIDBytes, 0, characters * 2);

                    // c1 puts the low 4 bits of byte 14 above the top 6 bits of byte 15. c2
                    // combines bit 1 of byte 15 with byte 16. With c1 = 7 and c2 = 1, number
                    // becomes "7.1".
                    var c1 = ((data[offset + 14] & 0xF) << 6) | ((data[offset + 15] & 0xFC) >> 2);
                    var c2 = ((data[offset + 15] & 0x2) << 8) | data[offset + 16];
                    var sid = (data[offset + 24] << 8) | data[offset + 25];
                    var access_controlled = (data[offset + 17]);
                    var path_select = (data[offset + 18]);
                    var hidden = (data[offset + 19]);
                    var hide_guide = (data[offset + 20]);
                    var ff = (data[offset + 21]);

                    var tsid = (data[offset + 22] << 8) | data[offset + 23];
                    var serviceType = (data[offset + 27] & 0x3f);
                    var changed_source = (data[offset + 28] << 8) | data[offset + 29];

                    // The key is bytes 28–29 of the entry, and the value is the sid from bytes
                    // 24–25.
                    if (!sourceServiceMap.ContainsKey(changed_source))
                        sourceServiceMap[changed_source] = sid;

                    // Type 1 becomes 30, type 2 becomes 1 and type 3 becomes 2; any other value
                    // keeps its 6-bit value.
                    switch (serviceType)
                    {
                        case 1: // analog
                            serviceType = 30;
                            break;

                        case 2: // ATSC mpeg video
                            serviceType = 1;
                            break;

                        case 3: // audio
                            serviceType = 2;
                            break;
                    }

                    var svc = new Service
                    {
                        service_type = serviceType,
                        sid = sid,
                        tsid = tsid,
                        name = s,
                        number = c1 + "." + c2,
                        provider = "",
                        encrypted = false
                    };

                    if (collectingData)
                        services.Add(svc);

                    // The descriptor length is the 10-bit value in entry bytes 30–31. The offset
                    // then moves past byte 31 and over the descriptors.
                    offset += 27;

                    var descriptors_length = ((data[offset + 3] & 0x3) << 8) | data[offset + 4];
                    offset += 5;
                    offset += descriptors_length;
                }

                // On the last section, XML is built only if this version has not been reported
                // yet. Collection then stops until a section 0 arrives with another version.
                if (section_number == last_section_number)
                    if (collectingData)
                    {
                        if (reportedVersion != version)
                        {
                            reportedVersion = version;
                            xml = "";
                            xml += "<services>" + "\n";
                            foreach (var svc in services)
                            {
                                xml += "  <service id=\"" + svc.sid + "\" tsid=\"" + svc.tsid + "\">" + "\n";
                                // Only the name needs escaping; the other values are numbers, the
                                // dotted number string and the lowercased boolean.
                                xml += "    <service_name>" + System.Security.SecurityElement.Escape(svc.name) + "</service_name>" + "\n";
                                xml += "    <service_type>" + svc.service_type + "</service_type>" + "\n";
                                xml += "    <channel_number>" + svc.number + "</channel_number>" + "\n";
                                xml += "    <provider_name></provider_name>" + "\n";
                                xml += "    <encrypted>" + svc.encrypted.ToString().ToLower() + "</encrypted>" + "\n";
                                xml += "  </service>" + "\n";
                            }
                            xml += "</services>" + "\n";

                            Logger.Info(xml);
                        }

                        collectingData = false;
                    }
            }

            return false;
        }

        /// <summary>
        /// Holds one channel while a VCT cycle is being collected.
        /// </summary>
        private class Service
        {
            public int sid;
            public int tsid;
            public string name;
            public string number;
            public string provider;
            public int service_type;
            public bool encrypted;
        }
    }
}
