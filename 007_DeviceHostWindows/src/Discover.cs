/*
 * Prints a devices XML root to standard output around the listings from each device class; an
 * exception skips the remaining listers and goes to standard error, but the closing tag still
 * prints.
 */
using DeviceHostWindows.Devices;

using System;
using System.IO.Pipes;
using System.Net.Sockets;
using NorveRix;

namespace DeviceHostWindows {
  public class Discover {

    public static void FindAllDevices() {
      Console.WriteLine("<devices>");
      try {
        DigitalDevice.ListDevices();
        HDPVRDevices.ListDevices();
        AnalogDevice.ListDevices();
      }
      catch (Exception ex) {
        Console.Error.WriteLine(ex.ToString());
      }
      Console.WriteLine("</devices>");
    }
  }

}
