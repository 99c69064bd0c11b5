/*
 * Reads the aspect-ratio code from the first MPEG video sequence header found in a file. The
 * cached-value methods do no work, and GetCachedAR returns 0.
 */
using System;
using System.Net.Sockets;
using System.IO;

namespace TalneNia.Extend.RequestHandlers
{
    public class MediaInfo
    {
        public static int GetCachedAR(int channelID)
        {
            return 0;
        }

        public static int GetFileAR(string filename)
        {
            int ar = 0;
            try 
            {
                FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                byte[] buf = new byte[540032];
                // Up to three consecutive buffer-sized reads are scanned, each on its own.
                // Scanning stops after the first read that yields a nonzero code.
                for (int pass = 0; pass < 3; pass++)
                {
                    int bytesRead = fs.Read(buf, 0, buf.Length);

                    // Stops 30 bytes short of the data read so the header fields at i+4 to i+7
                    // stay inside it.
                    for (int i = 0; i < bytesRead - 30; i++)
                    {
                        // 00 00 01 B3 is the sequence header start code. Width and height follow
                        // as two 12-bit fields, then the 4-bit aspect-ratio code in the high
                        // nibble of byte i+7.
                        if ((buf[i] == 0x00)
                            && (buf[i + 1] == 0x00)
                            && (buf[i + 2] == 0x01)
                            && (buf[i + 3] == 0xb3)
                            && (buf[i + 3] == 0xb3))
                        {
                            int width = (buf[i + 4] << 4) | ((buf[i + 5] & 0xF0) >> 4);
                            int height = (buf[i + 5] & 0x0F) << 8;
                            height |= buf[i + 6];
                            if ((width == 3840) && (height == 1))
                            {
                                height = 1080;
                            }

                            ar = (buf[i + 7] & 0xF0) >> 4;

                            // Only the first header in each read is used; if its code is 0, the
                            // outer loop moves on to the next read.
                            break;
                        }
                    }

                    if (ar != 0)
                    {
                        break;
                    }
                }

                fs.Close();
            }
            catch (Exception e)
            {
            }

            // 0 means no header was found or the file could not be read, since all exceptions are
            // swallowed.
            return ar;
        }

        public static void UpdateCachedAR(int channelID, string filename)
        {
        }
    }
}
