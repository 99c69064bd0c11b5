/*
 * Walks a JPEG's marker segments to find the EXIF block, then reads the first image directory of
 * its TIFF structure and keeps only the tags listed in tagNames, as text keyed by name. The
 * constructor does all the reading, and the indexer only looks up what it stored. Reading stops
 * early and leaves the table empty when the file is not a JPEG or has no EXIF segment before the
 * image data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorveRix.EXIF
{
    /// <summary>
    /// Reads the first-image tags (IFD0) of a JPEG's EXIF block, e.g. exif["Orientation"] is "6"
    /// for a photo to be turned 90 degrees clockwise. A tag the file lacks reads as null; a file
    /// without EXIF has no tags.
    /// </summary>
    public class EXIFextractor
    {
        /// <summary>
        /// Only tags whose id is in this table are kept; every other directory entry is skipped.
        /// </summary>
        private static Dictionary<int, string> tagNames = new Dictionary<int, string>()
        {
            { 0x010F, "Make" },
            { 0x0110, "Model" },
            { 0x0112, "Orientation" },
            { 0x0132, "DateTime" }
        };

        private Dictionary<string, string> tags = new Dictionary<string, string>();

        /// <summary>
        /// The separators shape a text listing of the tags, which no caller asks for.
        /// </summary>
        public EXIFextractor(string file, string separator, string valueSeparator)
        {
            // The file is read here once and then closed; FileShare.Read lets other readers open
            // it in the meantime.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.ReadByte() != 0xFF || stream.ReadByte() != 0xD8)
                    return;
                // Walk the marker segments up to the start of scan, looking for APP1 "Exif".
                while (true)
                {
                    // ReadByte returns -1 at the end of the stream, so a header cut short fails
                    // the low < 0 check.
                    int ff = stream.ReadByte();
                    int marker = stream.ReadByte();
                    int high = stream.ReadByte();
                    int low = stream.ReadByte();
                    if (ff != 0xFF || low < 0 || marker == 0xDA || marker == 0xD9)
                        return;
                    // The two length bytes count themselves, so high 0x00 and low 0x10 give a
                    // 14-byte body.
                    byte[] segment = new byte[((high << 8) | low) - 2];
                    if (stream.Read(segment, 0, segment.Length) != segment.Length)
                        return;
                    // Only an APP1 segment that starts with the six bytes "Exif\0\0" counts; other
                    // segments are skipped and the walk goes on.
                    if (marker == 0xE1 && segment.Length > 14 && Encoding.ASCII.GetString(segment, 0, 6) == "Exif\0\0")
                    {
                        // The TIFF header starts after the six-byte prefix, and every offset
                        // inside it counts from that point.
                        ReadTiff(segment, 6);
                        return;
                    }
                }
            }
        }

        public object this[string name]
        {
            get
            {
                string value;
                return tags.TryGetValue(name, out value) ? value : null;
            }
        }

        private void ReadTiff(byte[] data, int tiff)
        {
            // A header that starts with 'I' is read little-endian; any other first byte means
            // big-endian.
            bool little = data[tiff] == (byte)'I';
            // The first directory offset is a 4-byte value at header+4, counted from the header
            // start; an offset of 8 puts the directory at data index 14.
            int ifd = tiff + (int)Read(data, tiff + 4, 4, little);
            int count = (int)Read(data, ifd, 2, little);
            for (int i = 0; i < count; i++)
            {
                // Each entry is 12 bytes, placed after the 2-byte count: tag, type, item count,
                // then a 4-byte value or offset.
                int entry = ifd + 2 + i * 12;
                if (entry + 12 > data.Length)
                    return;
                string name;
                if (!tagNames.TryGetValue((int)Read(data, entry, 2, little), out name))
                    continue;
                int type = (int)Read(data, entry + 2, 2, little);
                int items = (int)Read(data, entry + 4, 4, little);
                // Type 3 is read as 2 bytes and type 4 as 4 bytes from the entry's value field,
                // then stored as decimal text.
                if (type == 3)
                {
                    tags[name] = Read(data, entry + 8, 2, little).ToString();
                }
                else if (type == 4)
                {
                    tags[name] = Read(data, entry + 8, 4, little).ToString();
                }
                else if (type == 2)
                {
                    // Text of up to four bytes sits in the value field itself; longer text lies at
                    // an offset from the header start.
                    int at = items <= 4 ? entry + 8 : tiff + (int)Read(data, entry + 8, 4, little);
                    if (at + items <= data.Length)
                        tags[name] = Encoding.ASCII.GetString(data, at, items).TrimEnd('\0');
                }
            }
        }

        /// <summary>
        /// Builds a number from size bytes: the little-endian bytes 34 12 and the big-endian bytes
        /// 12 34 both give 0x1234.
        /// </summary>
        private static long Read(byte[] data, int offset, int size, bool little)
        {
            long value = 0;
            for (int i = 0; i < size; i++)
                value |= (long)data[offset + (little ? i : size - 1 - i)] << (8 * i);
            return value;
        }
    }
}
