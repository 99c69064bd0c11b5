/*
 * Hands out UDP ports from a shared pool of 8020 through 8029, marking each in use until FreePort
 * returns it; one static lock serializes all access to the pool.
 */
using System;
using System.Collections.Generic;
using NorveRix;

namespace TalneNia.Recorders
{
  public class UDPPortManager
  {
    private const int firstPort = 8020;
    private const int lastPort = 8030;
    private static string lockable = "classlock";
    private static Dictionary<int, bool> pool = (Dictionary<int, bool>) null;

    public static int GetPort()
    {
      int num = 0;
      lock (UDPPortManager.lockable)
      {
        // The pool is built on the first request, under the lock.
        if (UDPPortManager.pool == null)
        {
          UDPPortManager.pool = new Dictionary<int, bool>();
          for (int index = 8020; index < 8030; ++index)
            UDPPortManager.pool[index] = false;
        }
        foreach (int key in UDPPortManager.pool.Keys)
        {
          if (!UDPPortManager.pool[key])
          {
            num = key;
            UDPPortManager.pool[num] = true;
            break;
          }
        }
      }
      // Zero means nothing was found, since no pooled port is zero; when every port is taken, this
      // logs and throws.
      if (num == 0)
      {
        Logger.Error("UDPPortManager unable to get free port!");
        throw new Exception("UDPPortManager unable to get free port!");
      }
      return num;
    }

    public static void FreePort(int port)
    {
      lock (UDPPortManager.lockable)
        UDPPortManager.pool[port] = false;
    }
  }
}
