using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

// Stand-in for the native side of 009 (Unmanaged.dll): the kernel32 and gdi32 calls its C++/CLI code
// makes, and the DLL's own EPG functions. No kernel object exists here: the named sections and
// mutexes of a timeshift buffer are made by the recorder's native writer, which is not rebuilt, so
// opening one finds nothing and a handle that was never handed out is refused the way kernel32
// refuses an invalid handle. Bitmaps are plain memory. Module1.Epg.cs holds the EPG functions.
internal static unsafe partial class Module1
{
    public const uint WAIT_FAILED = 0xFFFFFFFF;
    private static readonly void* INVALID_HANDLE_VALUE = (void*)-1;

    public static void Sleep(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }

    /// <summary>OpenFileMapping: the named section, or INVALID_HANDLE_VALUE when nobody made one.</summary>
    public static void* OpenFileMapping(string name)
    {
        return INVALID_HANDLE_VALUE;
    }

    /// <summary>OpenMutex: the named mutex, or INVALID_HANDLE_VALUE when nobody made one.</summary>
    public static void* OpenMutex(string name)
    {
        return INVALID_HANDLE_VALUE;
    }

    /// <summary>MapViewOfFile of a whole section; null for a handle that names no section.</summary>
    public static void* MapViewOfFile(void* hMap)
    {
        return null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool UnmapViewOfFile(SLIP_CTRL* view)
    {
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool UnmapViewOfFile(INPROGRESS_RECORDING* view)
    {
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool CloseHandle(void* handle)
    {
        return false;
    }

    public static uint WaitForSingleObject(void* handle, int milliseconds)
    {
        return WAIT_FAILED;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool ReleaseMutex(void* handle)
    {
        return false;
    }

    /// <summary>gdi32 CreateBitmap; the bits are copied into the bitmap.</summary>
    public static HBITMAP__* CreateBitmap(int width, int height, int planes, int bitCount, void* bits)
    {
        long size = (long)width * height * planes * bitCount / 8;
        HBITMAP__* bitmap = (HBITMAP__*)Marshal.AllocHGlobal((IntPtr)(sizeof(HBITMAP__) + size));
        bitmap->Width = width;
        bitmap->Height = height;
        bitmap->Planes = planes;
        bitmap->BitCount = bitCount;
        if (bits != null)
            Buffer.MemoryCopy(bits, bitmap + 1, size, size);
        return bitmap;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool DeleteObject(HBITMAP__* bitmap)
    {
        if (bitmap == null)
            return false;
        Marshal.FreeHGlobal((IntPtr)bitmap);
        return true;
    }
}
