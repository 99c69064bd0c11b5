/*
 * Demultiplexes a buffer of 188-byte MPEG transport stream packets by PID and hands each packet to
 * the section parser that owns that PID. It then reports which tables have been collected and
 * joins their XML. The PAT parser is given this object as its ICallbackPAT, and AddService adds a
 * PMT parser for each PMT PID reported to it, so PMT packets are routed only once such a parser
 * exists. PMT PIDs passed to the constructor get parsers up front and are rebuilt by Clear.
 */
using System;
using System.Collections.Generic;
using NorveRix;

namespace TalneNia.TS {
    public class TSProcessor : ICallbackPAT {
        private IPIDFilter pidFilterCallback = null;

        private TSSectionParser parserPAT;
        /// <summary>
        /// PID 0x11 feeds both the SDT and the BAT parser, and each receives every packet on that
        /// PID.
        /// </summary>
        private TSSectionParser parserSDT = new TSSectionParserSDT(0x11, false);
        private TSSectionParser parserBAT = new TSSectionParserBAT(0x11);
        private TSSectionParser parserNIT = new TSSectionParserNIT(0x10);
        private TSSectionParser parser0x1FFB = new TSSectionParser0x1FFB(0x1FFB);
        private List<int> startupPMTPIDs;
        private List<TSSectionParser> parserPMTs = new List<TSSectionParser>();

        public TSProcessor(IPIDFilter pidFilterCallback = null, List<int> pmtPIDs = null) {
            NorveRix.Logger.Verbose("TSProcessor()");
            this.pidFilterCallback = pidFilterCallback;
            // Created in the constructor body because it needs this as its callback.
            parserPAT = new TSSectionParserPAT(0x0, this);
            if (pmtPIDs != null && pmtPIDs.Count > 0) {
                NorveRix.Logger.Verbose("TSProcessor has startup PMTs");
                // List is a reference type, so the caller's list is kept and not copied; later
                // changes to it are seen by Clear and AddService.
                startupPMTPIDs = pmtPIDs;
                foreach (var pid in startupPMTPIDs) {
                    NorveRix.Logger.Verbose(" - " + pid);
                    parserPMTs.Add((TSSectionParser)new TSSectionParserPMT(pid));
                }
            }
        }

        public void Clear() {
            parserPAT.Clear();
            parserSDT.Clear();
            parserBAT.Clear();
            parserNIT.Clear();
            parser0x1FFB.Clear();
            // Clearing the list discards the parsers added through AddService. Only the startup
            // PIDs are rebuilt, each with a fresh parser.
            parserPMTs.Clear();
            if (startupPMTPIDs != null && startupPMTPIDs.Count > 0) {
                NorveRix.Logger.Verbose("TSProcessor cleared but using startup PMT pids: ");
                foreach (var pid in startupPMTPIDs) {
                    NorveRix.Logger.Verbose(" - " + pid);
                    parserPMTs.Add((TSSectionParser)new TSSectionParserPMT(pid));
                }
            }
        }

        public bool HasPAT() {
            return parserPAT.HasData();
        }

        public bool HasSDT() {
            return parserSDT.HasData();
        }

        public bool HasVCT() {
            return parser0x1FFB.HasData();
        }

        public bool HasNIT() {
            return parserNIT.HasData();
        }

        public bool HasBAT() {
            return parserBAT.HasData();
        }

        /// <summary>
        /// True only when the PAT has data and every PMT parser in the list has data. If the PAT is
        /// present and the list is empty, the loop does not run and the result is true.
        /// </summary>
        public bool HasPMT() {
            if (parserPAT.HasData()) {
                foreach (var parser in parserPMTs) {
                    if (!parser.HasData()) {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        public void CheckAllPMT() {
            NorveRix.Logger.Debug("PMT check");
            foreach (var parser in parserPMTs) {
                NorveRix.Logger.Debug("pmt pid: " + parser.Pid() + " hasData: " + parser.HasData());
            }
        }

        /// <summary>
        /// Output order is SDT, the 0x1FFB table, NIT, each PMT with data in list order, then BAT,
        /// all inside one service_information element. PAT content is not included, and tables
        /// without data are left out.
        /// </summary>
        public string GetXML() {
            string result = "";

            result += "<service_information>\n";
            if (HasSDT()) {
                result += parserSDT.GetXML() + "\n";
            }
            if (HasVCT()) {
                result += parser0x1FFB.GetXML() + "\n";
            }
            if (HasNIT()) {
                result += parserNIT.GetXML() + "\n";
            }
            foreach (var parser in parserPMTs) {
                if (parser.HasData()) {
                    result += parser.GetXML() + "\n";
                }
            }
            if (HasBAT()) {
                result += parserBAT.GetXML() + "\n";
            }
            result += "</service_information>\n";
            return result;
        }

        public void AddData(byte[] data, int offset, int length) {
            // Steps 188 bytes at a time from offset, so length is expected to be a multiple of 188
            // and each step needs a full packet inside data.
            for (int i = offset; i < (offset + length); i += 188) {
                // A packet that does not start with sync byte 0x47 is skipped. The error is logged
                // only when its first three bytes are not all zero.
                if (data[i] != 0x47) {
                    if ((data[i] != 0x00) || (data[(i) + 1] != 0x00) || (data[(i) + 2] != 0x00)) {
                        NorveRix.Logger.Error("data is not sync byte aligned");
                    }
                    continue;
                }
                // The PID is 13 bits: the low 5 bits of byte 1 followed by all of byte 2. For
                // example, 0x47 0x41 0x00 gives (0x01 << 8) + 0x00 = 0x100, which goes to any PMT
                // parser with that PID.
                int pid = ((data[(i) + 1] & 0x1F) << 8) + data[(i) + 2];
                if (pid == 0) {
                    parserPAT.AddData(data, i, 188);
                } else if (pid == 0x11) {
                    parserSDT.AddData(data, i, 188);
                    parserBAT.AddData(data, i, 188);
                } else if (pid == 0x10) {
                    parserNIT.AddData(data, i, 188);
                } else if (pid == 0x1FFB) {
                    parser0x1FFB.AddData(data, i, 188);
                } else {
                    // Every PMT parser whose PID matches gets the packet; if none matches, the
                    // packet is dropped.
                    foreach (var parserPMT in parserPMTs) {
                        if (pid == ((TSSectionParser)parserPMT).Pid()) {
                            ((TSSectionParser)parserPMT).AddData(data, i, 188);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Startup PIDs already have parsers from the constructor or Clear, so they are skipped
        /// here. Any other PID is passed to the filter, if one is set, and gets a new PMT parser.
        /// service_id is not used.
        /// </summary>
        public void AddService(int service_id, int pmt_pid) {
            if (startupPMTPIDs != null && startupPMTPIDs.Contains(pmt_pid)) {
                return;
            }
            if (pidFilterCallback != null) {
                pidFilterCallback.AddPid(pmt_pid);
            }
            parserPMTs.Add((TSSectionParser)new TSSectionParserPMT(pmt_pid));
        }
    }
}
