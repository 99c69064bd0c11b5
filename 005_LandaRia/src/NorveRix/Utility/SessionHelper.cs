/*
 * Keeps a session id for each managed thread in a locked static dictionary. GetSID returns the id
 * set on the calling thread, or "default" if none was set. Entries are never removed, so a reused
 * thread keeps its old id until SetSession replaces it.
 */
using System.Collections.Generic;
using System.Threading;

namespace NorveRix.Utility
{
  public class SessionHelper
  {
    private static Dictionary<int, string> sessionLookup = new Dictionary<int, string>();
    private SessionHelper()
    { }

    public static void SetSession(string sid)
    {
      lock (sessionLookup)
      {
        sessionLookup[Thread.CurrentThread.ManagedThreadId] = sid;
      }
    }

    public static string GetSID()
    {
      string sid = "default";
      lock (sessionLookup)
      {
        int threadId = Thread.CurrentThread.ManagedThreadId;

        if (sessionLookup.ContainsKey(threadId))
        {
          sid = sessionLookup[Thread.CurrentThread.ManagedThreadId];
        }
      }

      return sid;
    }
  }
}
