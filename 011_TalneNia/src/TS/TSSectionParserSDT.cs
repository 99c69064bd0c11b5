/*
 * Parses DVB Service Description Table sections into Service records, one section per Parse call.
 * A section numbered 0 starts a fresh capture, and later sections are accepted only while a
 * capture is running. The inherited sections set records which section numbers have arrived. In
 * the default mode, a complete table is rendered as XML into the inherited xml field. With
 * includeSdtOther set, services from both actual and other tables are collected without duplicates
 * in allServices, and no XML is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using NorveRix;

namespace TalneNia.TS
{
    public class TSSectionParserSDT : TSSectionParser
    {
        /// <summary>
        /// Replaced with an empty list at each section 0, and filled only when includeSdtOther is
        /// false.
        /// </summary>
        private List<Service> services = new List<Service>();
        /// <summary>
        /// Filled only when includeSdtOther is true; Parse never empties it, so it keeps growing
        /// across tables.
        /// </summary>
        public List<Service> allServices = new List<Service>();
        bool includeSdtOther;
        bool capturing;

        /// <summary>
        /// Equality uses name, onid, tsid and sid, and List.Contains relies on it to skip
        /// duplicates in allServices.
        /// </summary>
        public class Service : IEquatable<Service>
        {
            public int onid;
            public int sid;
            public int tsid;
            public string name;
            public string provider;
            public int service_type;
            public int lcn;
            public bool encrypted;

            public bool Equals(Service other)
            {
                //Check whether the compared object is null. 
                if (Object.ReferenceEquals(other, null)) return false;
                
                //Check whether the Service's properties are equal. 
                return name.Equals(other.name) && onid == other.onid && tsid == other.tsid && sid == other.sid;
            }
        }

        public TSSectionParserSDT(int pid, bool includeSdtOther = false) : base(pid)
        {
            this.includeSdtOther = includeSdtOther;
        }

        //this method returns services that are available at openTV section
        public List<Service> GetOpenTVServices()
        {
            // Returns a copy, so the caller can change the list without affecting allServices.
            return allServices.ToList();
        }

        public override void Clear()
        {
            base.Clear();
            capturing = false;
        }

        /// <summary>
        /// Parse a section.
        /// </summary>
        public override bool Parse(byte[] data, int length)
        {
            // Accepts table id 0x42, the SDT for the actual transport stream, and, only when
            // includeSdtOther is set, 0x46, the SDT for other transport streams.
            byte sectionType = data[0];
            if (!(sectionType == 0x42 || (includeSdtOther && sectionType == 0x46)))
                return false;
            // Rejects sections whose current_next_indicator bit is 0, meaning they are not yet
            // valid.
            if ((data[5] & 0x01) <= 0)
                return false;
            int section_number = data[6];
            int last_section_number = data[7];
            // The version is bits 1–5 of byte 5. For example, 0xC5 & 0x3E = 0x04, and shifting
            // right by 1 gives version 2.
            int v = (data[5] & 0x3E) >> 1;

            version = -1;
            version = v;

            if (section_number == 0)
            {
                services = new List<Service>();
                capturing = true;
            }
            else
            {
                if (!capturing)
                    return false;
            }



            // Excludes the 4-byte CRC_32 at the end of the section from the service loop.
            length -= 4;

            Logger.Debug("Got SDT (" + section_number.ToString() + " of " + last_section_number.ToString() + ")");

            // transport_stream_id is in bytes 3–4 and original_network_id in bytes 8–9. The
            // service loop starts at byte 11, after one reserved byte.
            int transport_id = ((data[3] << 8) + data[4]);
            int on_id = data[8] << 8 | data[9];

            int pos = 11;

            while (pos < length)
            {
                int sid = (data[pos + 0] << 8 | data[pos + 1]);
                // Bit 0x10 of the fourth byte, which DVB defines as free_CA_mode, is what sets
                // encrypted further down.
                int eit_flag = (data[pos + 3] & 0x10) >> 4;

                Service s = new Service();
                s.tsid = transport_id;
                s.sid = sid;

                // The descriptor loop length has 12 bits: the low nibble of the fourth byte
                // followed by the fifth byte.
                int descriptorLoopLength = ((data[pos + 3] & 0x0F) << 8) + data[pos + 4];
                pos += 5;

                int p = 0;
                while (p < descriptorLoopLength)
                {
                    int pp = pos + p;
                    int tag = data[pp++];
                    int taglen = data[pp++];
                    if (tag == 0x81 && taglen == 0x06)  //this is probably Ziggo
                    {
                        // A descriptor with tag 0x81 and length 6 supplies lcn from its fifth and
                        // sixth payload bytes.
                        int lcn_id = (data[pp + 4]<<8 | data[pp + 5]);
                        s.lcn = lcn_id;

                        Logger.Debug("Ziggo LCN: " + lcn_id.ToString());

                    }
                   else if (tag == 0x48) // service_descriptor
                    {
                        // service_descriptor layout: the type, then a length-prefixed provider
                        // name, then a length-prefixed service name. A service is kept only if it
                        // carries this descriptor.
                        int service_type = data[pp++];
                        int service_provider_length = data[pp++];
                        string provider = DVBString.ParseString(data, pp, service_provider_length);
                        pp += service_provider_length;
                        int service_name_length = data[pp++];
                        string service_name = DVBString.ParseString(data, pp, service_name_length);
                        pp += service_name_length;

                        s.service_type = service_type;
                        s.name = service_name;
                        s.provider = provider;
                        s.onid = on_id;

                        if (eit_flag != 0)
                        {
                            s.encrypted = true;
                        }

                        if (includeSdtOther)
                        {
                            if (allServices.Contains(s) == false)
                            {
                                Logger.Debug(string.Format("{0} - {1} {2}:{3}", provider, service_name, s.sid, s.tsid));
                                allServices.Add(s);
                            }
                            else
                            {
                                Logger.Debug("Duplicate serviceName - " + service_name);
                            }
                        }
                        else
                        {
                            Logger.Debug(provider + " - " + service_name);
                            services.Add(s);
                        }
                    }
                    // Skips the 2-byte tag and length header plus the payload, whether or not the
                    // tag was recognised.
                    p += 2 + taglen;
                }
                pos += descriptorLoopLength;
            }


            if (!sections.Contains(section_number))
            {
                sections.Add(section_number);
            }

            // The table counts as complete when every number from 0 to last_section_number has
            // been seen. For example, last 2 needs sections {0, 1, 2}.
            if (sections.Count == last_section_number + 1)
            {
                if (includeSdtOther == false)
                {
                    string res = "";
                    res += "<services>\n";
                    foreach (Service s in services)
                    {
                        res += "  <service id=\"" + s.sid.ToString() + "\" tsid=\"" + s.tsid.ToString() + "\">\n";
                        res += "    <service_name>" + SecurityElement.Escape(s.name) + "</service_name>\n";
                        res += "    <service_type>" + s.service_type + "</service_type>\n";
                        res += "    <provider_name>" + SecurityElement.Escape(s.provider) + "</provider_name>\n";
                        res += "    <encrypted>" + s.encrypted.ToString().ToLower() + "</encrypted>\n";
                        // lcn stays 0 unless a 0x81 descriptor set it, so 0 is treated as "no
                        // lcn".
                        if (s.lcn!=0)
                        {
                            res += "    <lcn>" + s.lcn + "</lcn>\n";
                        }
                        res += "  </service>\n";
                    }
                    res += "</services>\n";

                    xml = res;
                }
            }
            // Any accepted section returns true, even when the table is not yet complete.
            return true;
        }
    }
}
