using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Stand-in for the DirectShow/BDA runtime that 009 (Unmanaged.dll) drives: the filter graph manager,
// the system device enumerator and the filter registry. It is not a device layer. On this machine
// the device enumerator lists no tuners or capture devices and no DirectShow filter is registered,
// so looking a device up finds none and creating a filter fails; 009 hands that on as its reason.
// A graph itself can be created, run, stopped and released.
public static unsafe class FilterGraph
{
    public const string BdaNetworkTuners = "BDA Network Tuners";
    public const string VideoCaptureSources = "Video Capture Sources";
    public const string CrossbarDevices = "WDM Streaming Crossbar Devices";

    /// <summary>CoCreateInstance(CLSID_FilterGraph): an empty, stopped graph.</summary>
    public static IGraphBuilder* Create()
    {
        IGraphBuilder* pGB = (IGraphBuilder*)Marshal.AllocHGlobal(sizeof(IGraphBuilder));
        *pGB = new IGraphBuilder();
        return pGB;
    }

    public static void Release(IGraphBuilder* pGB)
    {
        if (pGB != null)
            Marshal.FreeHGlobal((IntPtr)pGB);
    }

    /// <summary>
    /// The friendly names of the devices in a category, one per device; a name may be followed by
    /// "@" and the device path. No device of any category is present here.
    /// </summary>
    public static List<string> EnumerateDevices(string category)
    {
        return new List<string>();
    }

    /// <summary>
    /// Binds the instance-th (1-based) device of a category with the friendly name; null, and the
    /// reason set, when there is no such device.
    /// </summary>
    public static IBaseFilter* FindDevice(string category, string friendlyName, int instance, ref string reason)
    {
        int seen = 0;
        foreach (string name in EnumerateDevices(category))
        {
            string plain = name.Contains("@") ? name.Substring(0, name.IndexOf('@')) : name;
            if (plain == friendlyName && ++seen == Math.Max(instance, 1))
            {
                IBaseFilter* filter = (IBaseFilter*)Marshal.AllocHGlobal(sizeof(IBaseFilter));
                *filter = new IBaseFilter();
                return filter;
            }
        }
        reason = "No device '" + friendlyName + "' (instance " + instance + ") found in " + category + ": this machine has no DirectShow devices";
        return null;
    }

    /// <summary>CoCreateInstance of a filter by its name; no filter is registered here, so the reason is set.</summary>
    public static IBaseFilter* CreateFilter(string filterName, ref string reason)
    {
        reason = "DirectShow filter '" + filterName + "' is not registered on this machine";
        return null;
    }

    /// <summary>The modulation types of a tuner's topology nodes; the stand-in's filters have none.</summary>
    public static List<string> GetModulationNodes(IBaseFilter* filter)
    {
        return new List<string>();
    }

    public static bool AddFilter(IGraphBuilder* pGB, IBaseFilter* filter)
    {
        if (pGB == null || filter == null)
            return false;
        filter->InGraph = 1;
        pGB->FilterCount++;
        return true;
    }

    /// <summary>Connects an output of one filter in a graph to an input of another; 0 (S_OK) on success.</summary>
    public static int Connect(IBaseFilter* upstream, IBaseFilter* downstream)
    {
        if (upstream == null || downstream == null || upstream->InGraph == 0 || downstream->InGraph == 0)
            return unchecked((int)0x80040217); // VFW_E_CANNOT_CONNECT
        return 0;
    }

    public static void ReleaseFilter(IBaseFilter* filter)
    {
        if (filter != null)
            Marshal.FreeHGlobal((IntPtr)filter);
    }

    /// <summary>
    /// The service information the graph's demultiplexer has read, as XML ("SDT" or "PMT"); null
    /// until a table has arrived. No demultiplexer runs in the stand-in.
    /// </summary>
    public static string GetSectionXml(IGraphBuilder* pGB, string table)
    {
        return null;
    }

    /// <summary>IMediaControl.Run: a graph without filters has nothing to run.</summary>
    /// <summary>Runs the graph; the reason is set only when it cannot run.</summary>
    public static bool Run(IGraphBuilder* pGB, ref string reason)
    {
        if (pGB == null || pGB->FilterCount == 0)
        {
            reason = "The filter graph has no filters to run";
            return false;
        }
        pGB->State = 2;
        return true;
    }

    public static void Stop(IGraphBuilder* pGB)
    {
        if (pGB != null)
            pGB->State = 0;
    }
}
