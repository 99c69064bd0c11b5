using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TalneNia.TS;
using Xunit;

namespace Tests
{
    public class TransportStreamTests
    {
        /// <summary>
        /// Two programs (101 "Alpha" by ProvA, 202 "Bêta" by ProvB), each a video and an audio
        /// stream, with the PMTs on 0x200/0x201 and the streams from 0x300 on.
        /// </summary>
        static string MakeTwoProgramStream()
        {
            string file = Path.Combine(TestEnvironment.UserData, "two-programs.ts");
            if (File.Exists(file))
                return file;
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] {
                "-hide_banner", "-loglevel", "error", "-y",
                "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=1",
                "-f", "lavfi", "-i", "sine=frequency=440:duration=1",
                "-f", "lavfi", "-i", "testsrc2=size=160x120:rate=25:duration=1",
                "-f", "lavfi", "-i", "sine=frequency=880:duration=1",
                "-map", "0", "-map", "1", "-map", "2", "-map", "3", "-c:v", "mpeg2video", "-c:a", "mp2",
                "-program", "program_num=101:title=Alpha:st=0:st=1",
                "-program", "program_num=202:title=Bêta:st=2:st=3",
                "-metadata:p:0", "service_provider=ProvA", "-metadata:p:1", "service_provider=ProvB",
                "-mpegts_pmt_start_pid", "0x200", "-mpegts_start_pid", "0x300",
                "-f", "mpegts", file })
                psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, "ffmpeg failed: " + err);
            }
            return file;
        }

        [Fact]
        public void ProcessorReportsBothProgramsWithPidsAndNames()
        {
            byte[] ts = File.ReadAllBytes(MakeTwoProgramStream());
            TSProcessor processor = new TSProcessor();
            // Fed one packet at a time, as the -test diagnostic does.
            for (int i = 0; i + 188 <= ts.Length; i += 188)
                processor.AddData(ts, i, 188);

            Assert.True(processor.HasPAT());
            Assert.True(processor.HasPMT());
            Assert.True(processor.HasSDT());

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(processor.GetXML());
            var services = doc.SelectNodes("service_information/services/service").Cast<XmlNode>()
                .ToDictionary(s => s.Attributes["id"].Value);
            Assert.Equal(new[] { "101", "202" }, services.Keys.OrderBy(k => k));
            Assert.Equal("Alpha", services["101"].SelectSingleNode("service_name").InnerText);
            Assert.Equal("ProvA", services["101"].SelectSingleNode("provider_name").InnerText);
            // ffmpeg marks a non-ASCII name as UTF-8 (table byte 0x15).
            Assert.Equal("Bêta", services["202"].SelectSingleNode("service_name").InnerText);
            Assert.Equal("ProvB", services["202"].SelectSingleNode("provider_name").InnerText);

            XmlNode pmt1 = doc.SelectSingleNode("service_information/pmt[@service_id='101']");
            XmlNode pmt2 = doc.SelectSingleNode("service_information/pmt[@service_id='202']");
            Assert.Equal("512", pmt1.Attributes["pid"].Value);
            Assert.Equal("513", pmt2.Attributes["pid"].Value);
            Assert.Equal(new[] { "768", "769" }, pmt1.SelectNodes("stream").Cast<XmlNode>().Select(s => s.Attributes["pid"].Value));
            Assert.Equal(new[] { "770", "771" }, pmt2.SelectNodes("stream").Cast<XmlNode>().Select(s => s.Attributes["pid"].Value));
            // MPEG-2 video is stream type 2, MPEG audio 3.
            Assert.Equal("2", pmt1.SelectSingleNode("stream[@pid='768']").Attributes["stream_type"].Value);
            Assert.Equal("3", pmt1.SelectSingleNode("stream[@pid='769']").Attributes["stream_type"].Value);
        }

        [Fact]
        public void Iso6937ServiceNameIsDecoded()
        {
            // No table byte, so the name is ISO 6937: 0xC2 (acute) + 'e' is é, 0xC1 (grave) + 'a'
            // is à, 0xC8 (diaeresis) + 'o' is ö, and a lone byte is kept as it is.
            byte[] name = { (byte)'C', (byte)'a', (byte)'f', 0xC2, (byte)'e', (byte)' ', 0xC1, (byte)'a', (byte)' ', (byte)'K', 0xC8, (byte)'o', (byte)'l', (byte)'n' };
            TSSectionParserSDT sdt = new TSSectionParserSDT(0x11);
            foreach (byte[] packet in Packets(0x11, 0, Sdt(0, 0, Service(7, name))))
                sdt.AddData(packet, 0, 188);

            Assert.Contains("<service_name>Café à Köln</service_name>", sdt.GetXML());
            Assert.Equal("Café à Köln", new ISO6937().GetString(name));
        }

        [Fact]
        public void TransportAndNetworkIdsKeepAllSixteenBits()
        {
            byte[] body = new byte[] { 0xA1, 0x23, 0xFF }.Concat(Service(7, Encoding.ASCII.GetBytes("High"))).ToArray();
            TSSectionParserSDT sdt = new TSSectionParserSDT(0x11, true);
            foreach (byte[] packet in Packets(0x11, 0, Section(0x42, 0xC345, 0, 0, body)))
                sdt.AddData(packet, 0, 188);

            TSSectionParserSDT.Service service = Assert.Single(sdt.GetOpenTVServices());
            Assert.Equal(0xC345, service.tsid);
            Assert.Equal(0xA123, service.onid);
        }

        [Fact]
        public void SectionsAreReassembledAcrossPacketsAndDroppedOnAGap()
        {
            // Section 0 is longer than one packet; section 1 starts in the packet that ends
            // section 0, after the pointer field.
            byte[] longName = Encoding.ASCII.GetBytes(new string('N', 200));
            List<byte[]> packets = Packets(0x11, 0, Sdt(0, 1, Service(1, longName)), Sdt(1, 1, Service(2, Encoding.ASCII.GetBytes("Second"))));
            Assert.Equal(2, packets.Count);

            // A skipped continuity counter drops the partial section, so nothing completes.
            TSSectionParserSDT broken = new TSSectionParserSDT(0x11);
            broken.AddData(packets[0], 0, 188);
            byte[] late = (byte[])packets[1].Clone();
            late[3] = (byte)((late[3] & 0xF0) | 2);
            broken.AddData(late, 0, 188);
            Assert.Null(broken.GetXML());

            // A damaged packet (transport error indicator) is not used either.
            TSSectionParserSDT damaged = new TSSectionParserSDT(0x11);
            byte[] bad = (byte[])packets[0].Clone();
            bad[1] |= 0x80;
            damaged.AddData(bad, 0, 188);
            damaged.AddData(packets[1], 0, 188);
            Assert.Null(damaged.GetXML());

            TSSectionParserSDT sdt = new TSSectionParserSDT(0x11);
            foreach (byte[] packet in packets)
                sdt.AddData(packet, 0, 188);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sdt.GetXML());
            Assert.Equal(new string('N', 200), doc.SelectSingleNode("services/service[@id='1']/service_name").InnerText);
            Assert.Equal("Second", doc.SelectSingleNode("services/service[@id='2']/service_name").InnerText);

            // An adaptation field (length 1, no flags) before the pointer field is skipped whole.
            byte[] adapted = new byte[] { 0x47, 0x40, 0x11, 0x30, 1, 0x00 }
                .Concat(Packets(0x11, 0, Sdt(0, 0, Service(3, Encoding.ASCII.GetBytes("Third"))))[0].Skip(4).Take(182)).ToArray();
            TSSectionParserSDT withField = new TSSectionParserSDT(0x11);
            withField.AddData(adapted, 0, 188);
            Assert.Contains("<service_name>Third</service_name>", withField.GetXML());
        }

        [Fact]
        public void NetworkTableGivesChannelNumbersOnceAllSectionsArrive()
        {
            // NIT section 0 of 1 names the network; section 1 carries a transport stream with two
            // logical channel numbers (descriptor 0x83).
            byte[] nameDescriptor = new byte[] { 0x40, 4 }.Concat(Encoding.ASCII.GetBytes("Test")).ToArray();
            byte[] lcn = { 0x83, 8, 0x00, 0x65, 0xFC, 0x07, 0x00, 0xCA, 0xFC, 0x0C };
            TSProcessor processor = new TSProcessor();
            List<byte[]> first = Packets(0x10, 0, Nit(0, 1, nameDescriptor, new byte[0]));
            List<byte[]> second = Packets(0x10, 1, Nit(1, 1, new byte[0], Transport(0x1234, 0x233A, lcn)));
            processor.AddData(first[0], 0, 188);
            Assert.DoesNotContain("<network", processor.GetXML());
            processor.AddData(second[0], 0, 188);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(processor.GetXML());
            XmlNode ts = doc.SelectSingleNode("service_information/network[@name='Test']/ts[@id='4660']");
            Assert.Equal("9018", ts.Attributes["onid"].Value);
            Assert.Equal("7", ts.SelectSingleNode("service[@id='101']").Attributes["number"].Value);
            Assert.Equal("12", ts.SelectSingleNode("service[@id='202']").Attributes["number"].Value);
        }

        [Fact]
        public void FreesatTextDecodesWithATableInTheDataFolder()
        {
            // A made-up table 2: each character's code depends on the one before; 'C' comes
            // through ESCAPE as 8 literal bits.
            string table = Path.Combine(NorveRix.SettingsHelper.GetInstance().GetDataDirectory(), "freesat.t2");
            Directory.CreateDirectory(Path.GetDirectoryName(table));
            File.WriteAllLines(table, new[] { "START:0:A:", "START:1:ESCAPE:", "A:0:B:", "A:1:STOP:", "B:0:A:", "B:1:STOP:", "0x43:1:A:", "0x43:0:STOP:" });
            try
            {
                // "ABA": 0 0 0 1; "CA": 1 01000011 1 1.
                TSSectionParserSDT sdt = new TSSectionParserSDT(0x11);
                foreach (byte[] packet in Packets(0x11, 0, Sdt(0, 0, Service(1, new byte[] { 0x1F, 0x02, 0x10 }).Concat(Service(2, new byte[] { 0x1F, 0x02, 0xA1, 0xE0 })).ToArray())))
                    sdt.AddData(packet, 0, 188);
                Assert.Contains("<service_name>ABA</service_name>", sdt.GetXML());
                Assert.Contains("<service_name>CA</service_name>", sdt.GetXML());
            }
            finally
            {
                File.Delete(table);
            }
        }

        [Fact]
        public void EventInformationBecomesListingsOfTheMappedChannel()
        {
            NorveRix.Channel channel = new NorveRix.Channel { OID = 5, Name = "Alpha" };
            channel.SetChannelMapping(1, new NorveRix.ChannelMapping(1, 1, "<tuning><sid>101</sid><tsid>4660</tsid><onid>9018</onid></tuning>", 1));
            TSSectionParserEIT eit = new TSSectionParserEIT(0x12, new List<NorveRix.Channel> { channel });

            // One event on 2024-03-10 at 20:15:30 for 1h30: a short event descriptor (0x4D) and a
            // content descriptor (0x54) for football.
            int mjd = (new System.DateTime(2024, 3, 10) - new System.DateTime(1858, 11, 17)).Days;
            List<byte> d = new List<byte> { 0x4D, 0 };
            d.AddRange(Encoding.ASCII.GetBytes("eng"));
            d.Add(5); d.AddRange(Encoding.ASCII.GetBytes("Match"));
            d.Add(10); d.AddRange(Encoding.ASCII.GetBytes("Highlights"));
            d[1] = (byte)(d.Count - 2);
            d.AddRange(new byte[] { 0x54, 2, 0x43, 0x00 });
            byte[] evt = new byte[] { 0x00, 0x01, (byte)(mjd >> 8), (byte)mjd, 0x20, 0x15, 0x30, 0x01, 0x30, 0x00, (byte)(0x80 | (d.Count >> 8)), (byte)d.Count }
                .Concat(d).ToArray();
            // Header after the extension: tsid, onid, segment_last_section_number, last_table_id.
            byte[] header = { 0x12, 0x34, 0x23, 0x3A, 0x00, 0x50 };
            foreach (byte[] packet in Packets(0x12, 0, Section(0x50, 101, 0, 0, header.Concat(evt).ToArray()), Section(0x50, 303, 0, 0, header.Concat(evt).ToArray())))
                eit.AddData(packet, 0, 188);

            // Service 303 has no channel, so only one listing comes back.
            NorveRix.EPGEvent listing = Assert.Single(eit.GetListings());
            Assert.Equal(5, listing.ChannelOID);
            Assert.Equal("Match", listing.Title);
            Assert.Equal("Highlights", listing.Description);
            Assert.Equal(new System.DateTime(2024, 3, 10, 20, 15, 30), listing.StartTime);
            Assert.Equal(new System.DateTime(2024, 3, 10, 21, 45, 30), listing.EndTime);
            Assert.Equal(new[] { "Sports", "Football / Soccer" }, listing.Genres);

            // The guide update stores the broadcast time (UTC) as it is on a server outside UTC.
            string zone = System.Environment.GetEnvironmentVariable("TZ");
            System.Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            System.TimeZoneInfo.ClearCachedData();
            try
            {
                TalneNia.EPGManager.GetInstance().SaveChannelListings(new Dictionary<NorveRix.Channel, List<NorveRix.EPGEvent>> { { channel, eit.GetListings() } });
                System.DateTime start = new System.DateTime(2024, 3, 10, 20, 15, 30, System.DateTimeKind.Utc);
                Assert.NotNull(NorveRix.EPGEvent.LoadByNameAndTime(5, "Match", start, start));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("TZ", zone);
                System.TimeZoneInfo.ClearCachedData();
                TalneNia.EPGManager.GetInstance().EmptyEPGForChannel(channel);
            }
        }

        [Fact]
        public void AtscEventTakesItsExtendedTextFromTheEtt()
        {
            // Source 3, event 5: "News" at 2024-03-10 20:00 UTC (GPS seconds) for 30 minutes; the
            // ETT with ETM_id source<<16 | event<<2 | 2 carries the description.
            long gps = (long)(new System.DateTime(2024, 3, 10, 20, 0, 0) - new System.DateTime(1980, 1, 6)).TotalSeconds;
            byte[] title = Mss("News");
            List<byte> evt = new List<byte> { 0x00, 0x05, (byte)(gps >> 24), (byte)(gps >> 16), (byte)(gps >> 8), (byte)gps, 0xD0, 0x07, 0x08, (byte)title.Length };
            evt.AddRange(title);
            evt.AddRange(new byte[] { 0xF0, 0x00 });
            byte[] eitBody = new byte[] { 0x00, 0x01 }.Concat(evt).ToArray();
            int etmId = (3 << 16) | (5 << 2) | 2;
            byte[] ettBody = new byte[] { 0x00, (byte)(etmId >> 24), (byte)(etmId >> 16), (byte)(etmId >> 8), (byte)etmId }.Concat(Mss("Local news")).ToArray();

            TSSectionParserEIT_ATSC parser = new TSSectionParserEIT_ATSC(0x1D00);
            foreach (byte[] packet in Packets(0x1D00, 0, Section(0xCB, 3, 0, 0, eitBody), Section(0xCC, 0, 0, 0, ettBody)))
                parser.AddData(packet, 0, 188);

            NorveRix.EPGEvent listing = Assert.Single(parser.GetListings());
            Assert.Equal(3, listing.ChannelOID);
            Assert.Equal("News", listing.Title);
            Assert.Equal("Local news", listing.Description);
            Assert.Equal(new System.DateTime(2024, 3, 10, 20, 0, 0), listing.StartTime);
            Assert.Equal(1800, (listing.EndTime - listing.StartTime).TotalSeconds);

            // The terrestrial VCT, version 0, names source 3's channel 7.1 "WXYZ" (service 5).
            byte[] channel = { 0, (byte)'W', 0, (byte)'X', 0, (byte)'Y', 0, (byte)'Z', 0, 0, 0, 0, 0, 0,
                0xF0, 0x1C, 0x01, 0x04, 0, 0, 0, 0, 0x12, 0x34, 0x00, 0x05, 0x0D, 0x02, 0x00, 0x03, 0xFC, 0x00 };
            byte[] vct = Section(0xC8, 0x1234, 0, 0, new byte[] { 0, 1 }.Concat(channel).Concat(new byte[] { 0xFC, 0x00 }).ToArray());
            vct[5] = 0xC1; // version 0 (the CRC is not checked)
            TSSectionParser0x1FFB psip = new TSSectionParser0x1FFB(0x1FFB);
            psip.AddData(Packets(0x1FFB, 0, vct)[0], 0, 188);
            Assert.Contains("<service id=\"5\" tsid=\"4660\">", psip.GetXML());
            Assert.Contains("<channel_number>7.1</channel_number>", psip.GetXML());
        }

        /// <summary>
        /// An ATSC multiple_string_structure: one English string in one uncompressed segment.
        /// </summary>
        static byte[] Mss(string text)
        {
            return new byte[] { 1, (byte)'e', (byte)'n', (byte)'g', 1, 0, 0, (byte)text.Length }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
        }

        static byte[] Service(int sid, byte[] name)
        {
            byte[] provider = Encoding.ASCII.GetBytes("P");
            List<byte> d = new List<byte> { 0x48, (byte)(3 + provider.Length + name.Length), 0x01, (byte)provider.Length };
            d.AddRange(provider);
            d.Add((byte)name.Length);
            d.AddRange(name);
            List<byte> s = new List<byte> { (byte)(sid >> 8), (byte)sid, 0xFC, (byte)(0x80 | (d.Count >> 8)), (byte)d.Count };
            s.AddRange(d);
            return s.ToArray();
        }

        static byte[] Sdt(int section, int last, byte[] services)
        {
            // transport_stream_id 1, original_network_id 2, then the service loop.
            byte[] body = new byte[] { 0x00, 0x02, 0xFF }.Concat(services).ToArray();
            return Section(0x42, 1, section, last, body);
        }

        static byte[] Transport(int tsid, int onid, byte[] descriptors)
        {
            return new byte[] { (byte)(tsid >> 8), (byte)tsid, (byte)(onid >> 8), (byte)onid, (byte)(0xF0 | (descriptors.Length >> 8)), (byte)descriptors.Length }
                .Concat(descriptors).ToArray();
        }

        static byte[] Nit(int section, int last, byte[] networkDescriptors, byte[] transports)
        {
            List<byte> body = new List<byte> { (byte)(0xF0 | (networkDescriptors.Length >> 8)), (byte)networkDescriptors.Length };
            body.AddRange(networkDescriptors);
            body.Add((byte)(0xF0 | (transports.Length >> 8)));
            body.Add((byte)transports.Length);
            body.AddRange(transports);
            return Section(0x40, 0x3001, section, last, body.ToArray());
        }

        /// <summary>
        /// A long-form section (ISO 13818-1 2.4.4.10) with version 1, current, and its CRC-32.
        /// </summary>
        static byte[] Section(int tableId, int extension, int section, int last, byte[] body)
        {
            int length = 5 + body.Length + 4;
            List<byte> s = new List<byte> { (byte)tableId, (byte)(0xB0 | (length >> 8)), (byte)length, (byte)(extension >> 8), (byte)extension, 0xC3, (byte)section, (byte)last };
            s.AddRange(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in s)
            {
                crc ^= (uint)b << 24;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            s.AddRange(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
            return s.ToArray();
        }

        /// <summary>
        /// Cuts sections into 188-byte packets. A packet in which a section starts has the payload
        /// unit start flag and a pointer field to it; stuffing 0xFF follows the last byte.
        /// </summary>
        static List<byte[]> Packets(int pid, int continuity, params byte[][] sections)
        {
            byte[] data = sections.SelectMany(x => x).ToArray();
            List<int> starts = new List<int>();
            for (int i = 0, at = 0; i < sections.Length; at += sections[i].Length, i++)
                starts.Add(at);
            List<byte[]> packets = new List<byte[]>();
            int pos = 0;
            while (pos < data.Length)
            {
                byte[] p = Enumerable.Repeat((byte)0xFF, 188).ToArray();
                int next = starts.Where(x => x >= pos && x < pos + 183).DefaultIfEmpty(-1).First();
                p[0] = 0x47;
                p[1] = (byte)((next >= 0 ? 0x40 : 0) | (pid >> 8));
                p[2] = (byte)pid;
                p[3] = (byte)(0x10 | (continuity++ & 0x0F));
                int at = 4;
                if (next >= 0)
                    p[at++] = (byte)(next - pos);
                int n = System.Math.Min(188 - at, data.Length - pos);
                System.Array.Copy(data, pos, p, at, n);
                pos += n;
                packets.Add(p);
            }
            return packets;
        }
    }
}
