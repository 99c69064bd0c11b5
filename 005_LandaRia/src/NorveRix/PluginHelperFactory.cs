/*
 * Keeps one plugin helper per managed thread ID in a dictionary shared by all threads under a
 * lock. SetPluginHelper registers the caller's helper; GetPluginHelper returns it, or another
 * thread's helper, and null only when none is registered.
 */
using System.Collections.Generic;
using System.Threading;

namespace NorveRix
{
  public class PluginHelperFactory
  {
    static Dictionary<int, IPluginHelper> perThreadSingletons = new Dictionary<int, IPluginHelper>();

    PluginHelperFactory()
    {
      
    }
    public static IPluginHelper GetPluginHelper()
    {
      var key = Thread.CurrentThread.ManagedThreadId;
      lock (perThreadSingletons)
      {
        if (perThreadSingletons.ContainsKey(key))
        {
          return perThreadSingletons[key];
        }

        // Falls back to the first entry enumerated, an order Dictionary does not define.
        foreach (var otherKey in perThreadSingletons.Keys)
        {
          return perThreadSingletons[otherKey];
        }
      }

      Logger.Error("PluginHelperFactory.GetPluginHelper() unable to find helper for this reaquest");
      return null;
    }

    public static void SetPluginHelper(IPluginHelper pluginHelper)
    {
      var key = Thread.CurrentThread.ManagedThreadId;
      lock (perThreadSingletons)
      {
        perThreadSingletons[key] = pluginHelper;
      }
    }
  }
}
