using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NorveRix;
using Native;
using DeviceHostWindows.Devices;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using System.IO.Pipes;

namespace DeviceHostWindows
{
  class Program
  {
    int _port = 1234;
    static Program singleton = null;

    HttpListener _listener;

    WebServer webServer;
    Device device;

    static bool shutdown = false;

    /// <summary>
    /// main entry point
    /// </summary>
    /// <param name="args"></param>
    static void Main(string[] args) {
      singleton = new Program();
      singleton.Run(args);
    }

    /// <summary>
    /// Replace invalid characters with empty strings.
    /// </summary>
    public string RemoveInvalidChars(string filename) {
      return string.Concat(filename.Split(Path.GetInvalidFileNameChars()));
    }

    bool primed = false;
    bool enableCI = false;

    public void Run(string[] args) {

      if (args.Length == 0) 
        return; // nothing to do        

      // Discovery mode prints the device list and exits without starting the server.
      if (args.Length == 1 && args[0] == "-discover") {
        Logger.SetLogFileName("logs\\devices.log");
        Logger.AutoFlush();
        Logger.Debug("Doing device discovery");
        // Settings print their start-up lines to the console: have them come before the XML.
        NorveRix.SettingsHelper.GetInstance();
        Discover.FindAllDevices();
        return;
      }

      int deviceInstance = 0;
      string deviceFilter = null;
      int listenPort = 0;
      int parentPID = 0;
      string deviceType = null;

      // Parse tokens until we find the ones we want
      for (int ptr = 0; ptr < args.Length; ptr++) {
        string token = args[ptr];
        // Listen port
        if (token.StartsWith("-listen:"))
          listenPort = int.Parse(token.Substring(token.IndexOf(':') + 1));

        if (token.StartsWith("-instance:"))
          deviceInstance = int.Parse(token.Substring(token.IndexOf(':') + 1));

        // Device filter name
        if (token.StartsWith("-device:"))
          deviceFilter = token.Substring(token.IndexOf(':') + 1);

        if (token.StartsWith("-type:"))
          deviceType = token.Substring(token.IndexOf(':') + 1);

        // Parent process id
        if (token.StartsWith("-parent:"))
          parentPID = int.Parse(token.Substring(token.IndexOf(':') + 1));

        if (token.StartsWith("-prime"))
          primed = true;

        if (token.StartsWith("-ci")) {
          enableCI = true;
          NorveRix.SettingsHelper sh = NorveRix.SettingsHelper.GetInstance();
          sh.SetOverride("/EnableCI", "true");
        }
      }
      // Strips filename-illegal characters such as the colons and slashes of filter names before
      // building the log path.
      string logFileName = RemoveInvalidChars(deviceFilter + "-" + deviceInstance);
      Logger.SetLogFileName("logs\\device-" + logFileName + ".log");

      Logger.AutoFlush();

      Logger.Debug("Args...");
      for (int i = 0; i < args.Length; i++) {
        Logger.Debug(" " + args[i]);
      }

      // And create an underlying class of the right type
      switch (deviceType.ToUpper()) {
        case "DVB-T":
        case "DVB-C":
        case "DVB-S":
        case "ATSC":
        case "QAM":
          device = new DigitalDevice(deviceType, deviceFilter, deviceInstance);
          break;
        case "HDPVR":
          device = new HDPVRDevices(deviceType, deviceFilter, deviceInstance);
          break;
        case "ANALOG":
          device = new AnalogDevice(deviceType, deviceFilter, deviceInstance);
          break;

      }

      // And start the webserver class to respond to external requests
      // If were are running with a port (we always do)
      if (listenPort != 0 && device != null) {

        if (primed && device is DigitalDevice)
          (device as DigitalDevice).SetPrimedMode();

        Logger.EnableConsoleOutput();
        Logger.Debug("Starting web server on port: " + listenPort);
        webServer = new WebServer(HandleRequest, "http://localhost:" + listenPort + "/");
        webServer.Run();

        Console.CancelKeyPress += new ConsoleCancelEventHandler(HandleCtrlC);

        // With no -parent (0) no parent is watched, so the loop ends only on /shutdown or Ctrl-C.
        Process parent = GetParentProcess(parentPID);

        // Run until the process is shutdown()
        while (shutdown == false) {

          Thread.Sleep(500);

          // Polled every 500 ms; device is nulled so the final shutdown below is not repeated.
          if (parent != null && parent.HasExited) {
            Logger.Debug("Parent has exited....terminating server.");
            device.Shutdown();
            device = null;
            shutdown = true;
          }
        }

        Logger.Flush();

        // Shutdown is being called, so stop and delete our device.
        if (device != null) {
          Logger.Debug("stopping device");
          device.Shutdown();
          Logger.Debug("device stopped");
          Logger.Flush();
        }
      }
    }

    /// <summary>
    /// Find our webserver's parent process
    /// </summary>
    /// <returns></returns>
    protected Process GetParentProcess(int parentPID)
    {
      // No parent SHOULD NOT be seen in normal operations. 
      // During development this makes debugging easier.
      if (parentPID == 0)
        return null;

      Process result = null;
      try {
        Process[] procs = Process.GetProcesses();

        foreach (Process proc in procs) {
          try {
            if (proc.Id == parentPID) {
              Logger.Debug("Found parent process: " + proc.ProcessName);
              result = proc;
              break;
            }
          } catch (Exception ee) { }
        }
      } catch (Exception ee) {
        Logger.Debug("Unexpected error finding parent: " + ee.ToString());
      }

      return result;

    }

    /// <summary>
    /// Runs on a separate thread, setting the flag that ends the polling loop in Run.
    /// </summary>
    protected static void HandleCtrlC(object sender, ConsoleCancelEventArgs args)
    {
      shutdown = true;
      if (singleton.webServer != null) {
        Console.WriteLine("Webserver stopping (Ctrl-C)");
        singleton.webServer.Stop();
      }
      if (singleton.device != null) {
        Console.WriteLine("Shutting down device ");
        singleton.device.Shutdown();
      }
    }
    
    // Main HTTP request StreamChannel
    private static void StreamChannel(HttpListenerContext context, string body, Dictionary<string, string> parameters) {
      try {
        string tuningXml = body;
        if (body == null || body == "") {
          tuningXml = "";
          // Fall back to a fixed DVB-T tuning
          tuningXml = "<tuning>\n" + "<type>DVB-T</type>" + "<locator>\n" + "  <frequency>578000</frequency>\n" + "  <bandwidth>8</bandwidth>\n" + "</locator>\n" + "<service_id>1200</service_id>\n" + "<tsid>27</tsid>\n" + "<onid>8746</onid>\n" + "<service_type>25</service_type>\n" + "<provider>TVNZ</provider>\n" + "</tuning>";
        }
        Logger.Debug("Tuning:\r\n" + tuningXml);

        if (singleton.device == null) {
          Logger.Error("Warning device is null!");
        }
        /* Build the filename that we should create a named pipe for and
         * let DirectShow connect to it.
         */
        string pipeUUID = "IXDELIA_" + Guid.NewGuid().ToString();
        // One instance, inbound only, 10 MB in and 256 KB out buffer.
        NamedPipeServerStream pipe = new NamedPipeServerStream(pipeUUID, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.WriteThrough, 10 * 1024 * 1024, 256 * 1024);
        // 94000 bytes is exactly 500 transport-stream packets of 188 bytes.
        byte[] bytes = new byte[94000];
        string target = "\\\\.\\pipe\\" + pipeUUID;

        // Parse request parameters
        if (parameters.ContainsKey("pids")) {
          // The pid list is appended to the target string, which the device receives as part of
          // the target.
          target = target + ":pids=" + parameters["pids"];
        }

        // Start the stream
        string reason = "";
        int handle = singleton.device.StartStream(tuningXml, target, out reason);
        if (handle == 0) {
          Logger.Debug("Failed to StartStream. " + reason);
          context.Response.ContentType = "video/MP2T";
          context.Response.StatusCode = 404;
        } 
        else {
          Logger.Debug("StartStream succeded. Handle: " + handle);
          context.Response.SendChunked = true;
          context.Response.ContentType = "video/MP2T";
          context.Response.StatusCode = 200;

          // add our response header with the handle for StopStream command
          context.Response.Headers["StreamHandle"] = handle.ToString();

          // wait until the client connects so we don't block
          pipe.WaitForConnection();

          Logger.Debug("pipe client connected (" + pipeUUID + ")");

          // Loop reading the pipe and writing into the response
          DateTime lastRead = DateTime.Now;
          try {

            bool readOK = true;
            while (readOK) {
              int nread = pipe.Read(bytes, 0, bytes.Length);
              if (nread > 0) {
                context.Response.OutputStream.Write(bytes, 0, nread);
                Logger.Debug("Processed " + nread.ToString() + " bytes");
                lastRead = DateTime.Now;
              } else {
                // A zero-byte read usually means the writer closed; this waits out 30 seconds of
                // such reads before stopping.
                if (lastRead.AddSeconds(30) < DateTime.Now) {
                  break;  // break when there's not been a read for 30 seconds, the external client probably disconnected
                } else {
                  System.Threading.Thread.Sleep(10); // can't be too big, or live stops fast
                }
              }
            }

          } catch (Exception ee) { }

          // when the connection is closed, we will always get here.
          Logger.Debug("pipe client disconnected (" + pipeUUID + ")");
          
          // Stop the stream
          singleton.device.StopStream(handle);

          // Close pipe 
          try {
            pipe.Disconnect();
            pipe.Close();
          } catch (Exception ee) { }
        }
      } catch (Exception ex) {
        Logger.Error("Unexpected error in StreamChannel(): " + ex.ToString());
      }
    }

    /*
     * This method handles the incoming Webserver requests
     */
    public static string HandleRequest(HttpListenerContext context) {
      HttpListenerRequest request = context.Request;
      string responseString = "";

      try {
        // Handle POST requests
        if (request.HttpMethod == "POST") {
          Logger.Info("Got POST request: " + request.RawUrl);

          string bodyXML = new StreamReader(request.InputStream).ReadToEnd();

          // Split out QueryParameters from the request path
          string requestPath = request.RawUrl;
          string paramString = "";
          if (requestPath.Contains('?')) {
            paramString = requestPath.Substring(requestPath.IndexOf('?') + 1);
            requestPath = requestPath.Substring(0, requestPath.IndexOf('?'));
          }
          Dictionary<string, string> parameters = GetParameters(paramString);

          // start stream request with a target
          if (requestPath == "/stream/start" && parameters.ContainsKey("target")) {

            // the tuningSettings is the full XML tuning element for this device
            string tuningXml = bodyXML;
            string target = parameters["target"];
            // Defaults to 1200 seconds when slipseconds is absent; a non-numeric value throws and
            // falls to the outer catch.
            int slipSeconds = 1200;


            if (parameters.ContainsKey("slipseconds"))
              slipSeconds = int.Parse(parameters["slipseconds"]);

            // pass the slip setting on through an environment variable
            System.Environment.SetEnvironmentVariable("LANDARIA_SLIPSECONDS", slipSeconds.ToString());

            Logger.Debug("Starting Stream: " + target);
            Logger.Debug("SlipSeconds: " + slipSeconds);
            Logger.Debug("Tuning:\r\n" + tuningXml);

            if (singleton.device == null)
              Logger.Error("Warning device is null!");
            string reason = "";
            // Start the stream
            int handle = singleton.device.StartStream(tuningXml, target, out reason);
            // A zero handle is still returned to the caller inside the <stream> XML with the
            // reason.
            if (handle == 0)
              Logger.Debug("Failed to StartStream. " + reason);
            else
              Logger.Debug("StartStream succeded. Handle: " + handle);

            responseString = "";
            responseString += "<stream>\n";
            responseString += "  <handle>" + handle + "</handle>\n";
            responseString += "  <reason>" + System.Security.SecurityElement.Escape(reason) + "</reason>\n";
            responseString += "</stream>\n";

          } // stream start without a target is streamed back over HTTP
          else if (requestPath == "/stream/start" && !parameters.ContainsKey("target")) {
            StreamChannel(context, bodyXML, parameters);
          }

        // Handle GET requests
        } else if (request.HttpMethod == "GET") {
          if (request.RawUrl != "/status") {
            // Do not log status calls, they are frequent
            Logger.Info("Got GET request: " + request.RawUrl);
          }
          // Split out QueryParameters from the request path
          string requestPath = request.RawUrl;
          string paramString = "";
          if (requestPath.Contains('?')) {
            paramString = requestPath.Substring(requestPath.IndexOf('?') + 1);
            requestPath = requestPath.Substring(0, requestPath.IndexOf('?'));
          }
          Dictionary<string, string> parameters = GetParameters(paramString);

          // Stop the stream
          if (requestPath == "/stream/stop" && parameters.ContainsKey("handle")) {
            // Handles are decimal here, while /status prints them in hex.
            int handle = int.Parse(parameters["handle"]);
            singleton.device.StopStream(handle);
          } else if (requestPath == "/shutdown") {
            Logger.Debug("/shutdown...");
            shutdown = true;
          } else if (requestPath.StartsWith("/stream") && parameters.ContainsKey("handle") && parameters.ContainsKey("addpid")) {
            int handle = int.Parse(parameters["handle"]);
            foreach (string paddpid in parameters["addpid"].Split(',')) {

              int pid = int.Parse(paddpid);

              singleton.device.AddPid(handle, pid);
            }

          } else if (requestPath == "/stream/si") {
            responseString = singleton.device.GetServiceInformation();

          } else if (requestPath == "/status") {
            responseString = singleton.device.GetStatus();

          } else if (requestPath == "/stream/epg") {
            if (singleton.device is Devices.DigitalDevice) {
              // Returned directly; an empty listing string gives a 200 with no body.
              return (singleton.device as DigitalDevice).GetBroadcastListings();
            } else {
              return null;
            }

          } // stream start without a target is streamed back over HTTP
          else if (requestPath == "/stream/start" && !parameters.ContainsKey("target")) {
            StreamChannel(context, "", parameters);
          }
        }
      } catch (Exception ex) {
        Logger.Error("Unexpected error: " + ex.ToString());
      }

      return responseString;
    }

    /// <summary>
    /// Parse parameters from the query string
    /// </summary>
    /// <param name="queryString"></param>
    /// <returns></returns>
    private static Dictionary<string, string> GetParameters(string queryString) {
      Dictionary<string, string> parameters = new Dictionary<string, string>();
      try {
        string[] queryParameters = queryString.Split('&');
        foreach (string qp in queryParameters) {
          string[] pair = qp.Split('=');
          if (pair.Length == 2)
            parameters[pair[0]] = System.Uri.UnescapeDataString(pair[1]);
        }
      } catch (Exception ex) { }
      return parameters;
    }


  }
}
