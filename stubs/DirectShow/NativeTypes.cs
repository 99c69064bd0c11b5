// Stand-in for the Windows and DirectShow native types that 009 (Unmanaged.dll, decompiled C++/CLI)
// holds pointers to. They are plain structs so those pointers can exist off Windows; FilterGraph.cs
// and Module1.cs make and free them. No COM interface is behind them.

/// <summary>A filter graph (IGraphBuilder). State follows FILTER_STATE: 0 stopped, 2 running.</summary>
public struct IGraphBuilder
{
    public int State;
    public int FilterCount;
}

/// <summary>A filter in a graph (IBaseFilter).</summary>
public struct IBaseFilter
{
    public int InGraph;
}

/// <summary>The overlay mixer's manager (IOvMgr).</summary>
public struct IOvMgr
{
}

/// <summary>A window handle (HWND).</summary>
public struct HWND__
{
}

/// <summary>A GDI bitmap (HBITMAP).</summary>
public struct HBITMAP__
{
    public int Width;
    public int Height;
    public int Planes;
    public int BitCount;
}

/// <summary>The closed-caption push source filter of the playback graph.</summary>
public struct CPushCCSource
{
}

/// <summary>The demultiplexer's EPG section collector; Sections counts the EIT sections it has been given.</summary>
public struct EPGCallbackHandler
{
    public int Sections;
}

/// <summary>The timeshift (slip) buffer control block shared by the writer and the readers.</summary>
public struct SLIP_CTRL
{
    public SLIP_RAW Raw;
}

public struct SLIP_RAW
{
    public long llCurrentSize;
}

/// <summary>The control block of a recording still being written.</summary>
public struct INPROGRESS_RECORDING
{
    public long start;
    public long end;
    public long size;
    public int cardId;
}

// The native MPEG-2 analyser's namespace; 009 imports it but uses none of its classes.
namespace Mpeg2Analayser
{
}
