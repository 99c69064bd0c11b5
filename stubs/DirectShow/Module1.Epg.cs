using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorveRix;

// Stand-in for the DLL's own EPG functions over its native EIT collector (EPGCallbackHandler).
// The collector is fed by a graph's demultiplexer, which the stand-in does not have, so a handler
// never holds an event: the lists are empty and no event is now or next.
internal static unsafe partial class Module1
{
    public static EPGCallbackHandler* CreateEPGCallbackHandler()
    {
        EPGCallbackHandler* handler = (EPGCallbackHandler*)Marshal.AllocHGlobal(sizeof(EPGCallbackHandler));
        *handler = new EPGCallbackHandler();
        return handler;
    }

    public static void DeleteEPGCallbackHandler(EPGCallbackHandler* handler)
    {
        if (handler != null)
            Marshal.FreeHGlobal((IntPtr)handler);
    }

    /// <summary>
    /// The collected events, each given the channel that mappings names for its service.
    /// </summary>
    public static List<EPGEvent> GetEPGEvents(EPGCallbackHandler* handler, Dictionary<string, int> mappings)
    {
        return new List<EPGEvent>();
    }

    /// <summary>
    /// The collected events as &lt;events&gt; XML.
    /// </summary>
    public static string GetEPGEventsAsXml(EPGCallbackHandler* handler)
    {
        return "<events>\r\n</events>\r\n";
    }

    public static EPGEvent GetNowEPGEvent(EPGCallbackHandler* handler, int serviceId, int tsid, int onid)
    {
        return null;
    }

    public static EPGEvent GetNextEPGEvent(EPGCallbackHandler* handler, int serviceId, int tsid, int onid)
    {
        return null;
    }
}
