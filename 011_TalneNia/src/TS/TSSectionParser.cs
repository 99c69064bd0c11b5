/*
 * Reassembles table sections from 188-byte transport stream packets and hands each complete
 * section to the virtual Parse, which subclasses override. AddData checks each packet and tracks
 * the continuity counter. It then strips the header, adaptation field and pointer field, appends
 * the payload to a ring buffer, and cuts whole sections from the buffer's front. Any damage,
 * counter gap or oversized adaptation length empties the buffer and sets packetDirty, so data is
 * dropped until a packet with the payload unit start flag arrives.
 */
using System;
using System.Collections.Generic;
using NorveRix;

namespace TalneNia.TS {
    public class TSSectionParser {
        protected int pid = -1;
        protected int version = -1;
        protected List<int> sections = new List<int>();
        protected string xml;

        /// <summary>
        /// Holds payload bytes across packets until a whole section is present.
        /// </summary>
        private RingBuffer ringBuffer = new RingBuffer(32 * 1024);
        private int last_continuity_counter = -1;
        /// <summary>
        /// True while the buffer holds no known section start; it is set at construction, by Clear,
        /// and on the damage, counter-gap and adaptation-length error paths.
        /// </summary>
        private bool packetDirty = true;

        public TSSectionParser(int pid) {
            this.pid = pid;
        }

        public virtual void Clear() {
            version = -1;
            xml = null;
            ringBuffer.Empty();
            sections = new List<int>();
            packetDirty = true;
        }

        public int Pid() {
            return pid;
        }

        public bool HasData() {
            // Reports true once version is non-negative or xml is non-null; Clear resets both.
            if (version > -1 || xml != null) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The base version consumes nothing and returns false; AddData returns whatever the last
        /// call made during one packet returned.
        /// </summary>
        public virtual Boolean Parse(byte[] data, int length) {
            return false;
        }

        public string GetXML() {
            return xml;
        }

        private static void LogFirst6BytesAsHex(byte[] byteArray) {
            Int32 actualLength = Math.Min(byteArray.Length, 6);
            NorveRix.Logger.Debug(BitConverter.ToString(byteArray, 0, actualLength).Replace("-", ""));
        }

        public bool AddData(byte[] data, int offset, int length) {
            bool result = false;
            try {
                if (length != 188) {
                    NorveRix.Logger.Error("Invalid TS packet length");
                    return false;
                }

                if (data[offset] != 0x47) {
                    NorveRix.Logger.Error("TS Packet not aligned");
                    return false;
                }

                if ((data[offset + 1] & 0x80) > 0) {
                    // transport error
                    NorveRix.Logger.Error("TS packet damaged");
                    last_continuity_counter = -1;
                    packetDirty = true;
                    ringBuffer.Empty();
                    return false;
                }

                int continuity_counter = (data[offset + 3] & 0xF);

                // The 4-bit counter must step by one modulo 16, so after 15 the next must be 0; -1
                // means no previous packet and accepts any value.
                if (((last_continuity_counter != -1) && (((last_continuity_counter + 1) & 15) != continuity_counter))) {
                    // stream broken
                    NorveRix.Logger.Error("TS continuity counter indicates missing packets");
                    last_continuity_counter = -1;
                    packetDirty = true;
                    ringBuffer.Empty();
                    return false;
                }

                last_continuity_counter = continuity_counter;

                int paylod_unit_start_indicator = (data[offset + 1] & 0x40);

                // Until a start packet arrives, no section boundary is known, so continuation
                // packets are skipped.
                if (packetDirty && (paylod_unit_start_indicator == 0)) {
                    NorveRix.Logger.Verbose("Waiting for payload unit start");
                    return false;
                }

                int data_offset = offset + 4;
                int data_len = 188 - 4;
                int pointer_field = 0;

                // Bit 2 of this two-bit value flags an adaptation field and bit 1 a payload; both
                // may be set.
                int adaptionField = ((data[offset + 3] >> 4) & 0x03);

                // adaption field present?
                if ((adaptionField & 2) != 0) {
                    int payload_size = data[offset + 4];
                    if (payload_size >= data_len) {
                        NorveRix.Logger.Debug("Unexpectedly large adaption field size");
                        packetDirty = true;
                        ringBuffer.Empty();
                        return false;
                    }

                    // The extra 1 skips the length byte itself: a length of 7 moves data_offset to
                    // offset+12 and leaves data_len at 176.
                    data_len -= payload_size + 1;
                    data_offset += payload_size + 1;

                    if (NorveRix.Logger.VerboseEnabled()) {
                        NorveRix.Logger.Verbose("adaptationField");
                    }

                    if (NorveRix.Logger.VerboseEnabled()) {
                        NorveRix.Logger.Verbose("payloadsize=" + payload_size);
                    }
                }

                // payload present ?
                if ((adaptionField & 1) != 0) {
                    if (paylod_unit_start_indicator != 0) {
                        if (NorveRix.Logger.VerboseEnabled()) {
                            NorveRix.Logger.Verbose("payload start");
                        }

                        pointer_field = data[data_offset];
                        data_len -= 1;
                        data_offset += 1;

                        // Bytes before the pointer target finish the section already in the
                        // buffer; they are kept only if that section's start was seen, and
                        // otherwise skipped.
                        if (pointer_field > 0) {
                            if (!packetDirty) {
                                var buffer = new byte[pointer_field];
                                Buffer.BlockCopy(data, data_offset, buffer, 0, pointer_field);
                                ringBuffer.Write(buffer, 0);
                            }

                            data_len -= pointer_field;
                            data_offset += pointer_field;
                        }

                        packetDirty = false;

                        var buffer1 = new byte[data_len];
                        Buffer.BlockCopy(data, data_offset, buffer1, 0, data_len);
                        ringBuffer.Write(buffer1, 0);
                        byte test = data[data_offset];

                    } else {
                        var buffer = new byte[data_len];
                        Buffer.BlockCopy(data, data_offset, buffer, 0, data_len);
                        ringBuffer.Write(buffer, 0);
                    }

                    // A section header needs three bytes before its length can be read.
                    while (ringBuffer.Count > 3) {
                        byte table_id = ringBuffer[0];

                        // A 0xFF in the table id position is treated as filler and skipped one
                        // byte at a time.
                        while ((table_id == 0xff) && (ringBuffer.Count > 3)) {
                            ringBuffer.Read(1, false);
                            table_id = ringBuffer[0];
                        }

                        byte section_length_0 = ringBuffer[1];
                        byte section_length_1 = ringBuffer[2];
                        // The length is the low 12 bits of bytes 1–2 plus the 3 header bytes:
                        // 0xB0, 0x1D gives 29 + 3 = 32.
                        int section_length = (((section_length_0 & 0x0F) << 8) | section_length_1) + 3;

                        // Leaves an incomplete section in the buffer for the next packet.
                        if ((table_id == 0xff) || (ringBuffer.Count < section_length)) {
                            break;
                        }

                        if (NorveRix.Logger.VerboseEnabled()) {
                            NorveRix.Logger.Verbose("Processing section (table_id=" + table_id.ToString("X") + "). length=" + section_length);
                        }

                        byte[] section_data = ringBuffer.Read(section_length, false);
                        result = this.Parse(section_data, section_length);
                    }
                }
            } catch (Exception e) {
                // Any exception is only logged, and the result gathered so far is returned.
                NorveRix.Logger.Debug(e.ToString());
            }
            return result;
        }
    }
}
