// Stand-in for the MediaInfoLib .NET wrapper (MediaInfoDLL.cs, not served as a package): a thin
// P/Invoke layer over the MediaInfoA_* (char*) entry points of Debian's libmediainfo.so.0
// (package libmediainfo0v5). Only the members TalneNia.Utility.MediaInfoWrapper calls.
using System;
using System.Runtime.InteropServices;

namespace MediaInfoLib
{
    public enum StreamKind
    {
        General,
        Video,
        Audio,
        Text,
        Other,
        Image,
        Menu,
    }

    public enum InfoKind
    {
        Name,
        Text,
    }

    public class MediaInfo : IDisposable
    {
        private const string Library = "libmediainfo.so.0";

        [DllImport(Library)]
        private static extern IntPtr MediaInfoA_New();
        [DllImport(Library)]
        private static extern void MediaInfoA_Delete(IntPtr handle);
        [DllImport(Library)]
        private static extern IntPtr MediaInfoA_Option(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string option, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport(Library)]
        private static extern UIntPtr MediaInfoA_Open_Buffer_Init(IntPtr handle, long fileSize, long fileOffset);
        [DllImport(Library)]
        private static extern UIntPtr MediaInfoA_Open_Buffer_Continue(IntPtr handle, IntPtr buffer, IntPtr bufferSize);
        [DllImport(Library)]
        private static extern long MediaInfoA_Open_Buffer_Continue_GoTo_Get(IntPtr handle);
        [DllImport(Library)]
        private static extern UIntPtr MediaInfoA_Open_Buffer_Finalize(IntPtr handle);
        [DllImport(Library)]
        private static extern IntPtr MediaInfoA_Get(IntPtr handle, IntPtr streamKind, IntPtr streamNumber, [MarshalAs(UnmanagedType.LPUTF8Str)] string parameter, IntPtr kindOfInfo, IntPtr kindOfSearch);
        [DllImport(Library)]
        private static extern IntPtr MediaInfoA_Inform(IntPtr handle, IntPtr reserved);

        private IntPtr handle;

        public MediaInfo()
        {
            handle = MediaInfoA_New();
            // The char* interface speaks the C locale's encoding; UTF-8 keeps names intact.
            MediaInfoA_Option(handle, "CharSet", "UTF-8");
        }

        ~MediaInfo()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                MediaInfoA_Delete(handle);
                handle = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        // The library returns pointers into its own buffer, so each answer is copied at once.
        private static string ToText(IntPtr text)
        {
            if (text == IntPtr.Zero) return "";
            int length = 0;
            while (Marshal.ReadByte(text, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public string Option(string option, string value)
        {
            return ToText(MediaInfoA_Option(handle, option, value));
        }

        public int Open_Buffer_Init(long fileSize, long fileOffset)
        {
            return (int)MediaInfoA_Open_Buffer_Init(handle, fileSize, fileOffset);
        }

        /// <summary>
        /// A bit field: 1 accepted, 2 filled, 4 updated, 8 finished.
        /// </summary>
        public int Open_Buffer_Continue(IntPtr buffer, IntPtr bufferSize)
        {
            return (int)MediaInfoA_Open_Buffer_Continue(handle, buffer, bufferSize);
        }

        /// <summary>
        /// The file offset the library wants to read next, or -1 to go on reading in order.
        /// </summary>
        public long Open_Buffer_Continue_GoTo_Get()
        {
            return MediaInfoA_Open_Buffer_Continue_GoTo_Get(handle);
        }

        public int Open_Buffer_Finalize()
        {
            return (int)MediaInfoA_Open_Buffer_Finalize(handle);
        }

        public string Get(StreamKind streamKind, int streamNumber, string parameter)
        {
            return ToText(MediaInfoA_Get(handle, (IntPtr)streamKind, (IntPtr)streamNumber, parameter, (IntPtr)InfoKind.Text, (IntPtr)InfoKind.Name));
        }

        public string Inform()
        {
            return ToText(MediaInfoA_Inform(handle, IntPtr.Zero));
        }
    }
}
