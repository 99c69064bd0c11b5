/*
 * Reads text from a path opened through the Win32 CreateFile call and returns either its whole
 * content or its last non-empty line. Both methods return null when the path cannot be opened or
 * reading throws, so callers must check for null. The native handle is wrapped in a SafeFileHandle
 * and then in a FileStream.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using NorveRix;

namespace TalneNia.Streaming
{
    
    public class ADSHelper
    { 
        private const UInt32 GENERIC_WRITE = 0x40000000;
        private const UInt32 GENERIC_READ = 0x80000000;
        private const UInt32 FILE_SHARE_READ = 0x00000001;
        private const UInt32 FILE_SHARE_WRITE = 0x00000002;
        private const UInt32 CREATE_NEW = 1;
        private const UInt32 CREATE_ALWAYS = 2;
        private const UInt32 OPEN_EXISTING = 3;
        private const UInt32 OPEN_ALWAYS = 4;

        [DllImport("kernel32", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string filename, UInt32 desiredAccess, UInt32 shareMode, IntPtr attributes, UInt32 creationDisposition, UInt32 flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(uint hFile);

        public static string GetADS(string filename)
        {
            // Share mode 3 is FILE_SHARE_READ | FILE_SHARE_WRITE, so the open succeeds while
            // another handle is writing the same path. OPEN_EXISTING makes a missing path give an
            // invalid handle rather than a new file.
            SafeFileHandle handle = CreateFile(filename, GENERIC_READ, 3, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!handle.IsInvalid)
            {
                try
                {
                    string ret = "";
                    FileStream fsCatch = new FileStream(handle, System.IO.FileAccess.Read);
                    StreamReader readCatch = new StreamReader(fsCatch);
                    // Reads to the end of the stream, decoded by the StreamReader.
                    ret = readCatch.ReadToEnd();
                    handle.Close();
                    return ret;
                }
                catch (Exception)
                {
                }
            }

            // Reached when the handle is invalid or any read step threw, because the empty catch
            // swallows the exception.
            return null;
        }

        public static string GetADSLastLine(string filename)
        {
            string retVal = null;
            SafeFileHandle handle = CreateFile(filename, GENERIC_READ, 3, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!handle.IsInvalid)
            {
                try
                {
                    string temp = "";                    
                    FileStream fsCatch = new FileStream(handle, System.IO.FileAccess.Read);
                    StreamReader readCatch = new StreamReader(fsCatch);
                    // Keeps only the latest non-empty line. For lines "a", "", "b", "" the result
                    // is "b". It stays null when every line is empty or the stream has no content.
                    while (!readCatch.EndOfStream)
                    {
                        temp = readCatch.ReadLine();
                        if (temp != "")
                        {
                            retVal = temp;
                        }
                    }
                    handle.Close();
                    return retVal;
                }
                catch (Exception)
                {
                }
            }

            return retVal;
        }
    }
}
