using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using NorveRix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Drawing;
using SkiaSharp;

namespace LandaRia.Playback
{
  /// <summary>
  /// Drives an external mpv process embedded in a host window, talking JSON over a named pipe (a
  /// Unix socket off Windows); controls it does not pass on are no-ops or throw
  /// NotSupportedException.
  /// </summary>
  public class MPVPlaybackHelper : IPlaybackProxy
  {
    Process child;
    IntPtr hwnd;
    // For mpv, allocate a GUID as a control name
    Guid guid = Guid.NewGuid();
    // The name of the control pipe
    string pipeName;

    Stream pipeClient;

    private double playbackPosition;
    // Set by the first playback time mpv reports; a position asked for before then waits in
    // startPosition.
    private bool loaded;
    private double startPosition;
    private double duration = 1;
    private bool paused;
    private static bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    // JSON IPC
    byte[] eventBuffer = new byte[1024];
    private int requestID;

    public MPVPlaybackHelper()
    {
      // Full pipe path for mpv's --input-ipc-server; the client connects by the bare GUID, since
      // NamedPipeClientStream adds the \\.\pipe\ prefix itself.
      pipeName = windows ? @"\\.\pipe\" + guid.ToString() : Path.Combine(Path.GetTempPath(), "mpv-" + guid.ToString());
      osdFile = Path.Combine(Path.GetTempPath(), "mpv-" + guid.ToString() + ".osd");
    }

    string lastOSDHash = "";
    // The raw picture of the OSD that mpv reads on overlay-add, and how many were written.
    string osdFile;
    int osdCount;
    public void FakeOSD()
    {
    }

    /// <summary>
    /// Re-arms the read after each completion, so one callback chain runs until child is cleared by
    /// Stop.
    /// </summary>
    void ReadCallback(IAsyncResult ar)
    {
      try
      {
        if (child == null)
        {
          // probably closed the player down already 
          return;
        }

        if (ar.IsCompleted)
        {
          int read = pipeClient.EndRead(ar);
          if (read == 0)
          {
            // mpv closed its end on its own: the file or stream has ended. The host has its owner
            // stop it on the window's thread, where SetOSD and SendCommand run.
            ControllerForm.GetInstance().PlayerStopped(this);
            return;
          }
          // Assumes one read holds exactly one JSON message; a message longer than the 1024-byte
          // buffer or two messages in one read fail to parse and are dropped by the inner catch.
          string result = System.Text.Encoding.ASCII.GetString(eventBuffer, 0, read);
          Logger.Debug("IPC: " + result);

          foreach (string line in result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
          try
          {

            JObject ev = JObject.Parse(line);
            JToken value = ev.GetValue("event");
            if ((string)value == "property-change")
            {
              value = ev.GetValue("name");

              if ((string)value == "playback-time")
              {
                value = ev.GetValue("data");
                // Only property-change events for playback-time update the cached position;
                // command replies are just logged.
                playbackPosition = (Double)value;
                // The first playback time: mpv has loaded the file, so a position asked for
                // before then is sent now.
                lock (this)
                {
                  if (!loaded)
                  {
                    loaded = true;
                    if (startPosition != 0)
                    {
                      SetPosition(startPosition);
                    }
                  }
                }
              }
              else if ((string)value == "duration" && ev.GetValue("data").Type != JTokenType.Null)
              {
                duration = (Double)ev.GetValue("data");
              }
            }
            else
            {
              Logger.Debug("response");
            }
          }
          catch (Exception)
          {

          }
        }
        // Runs even when IsCompleted is false, so the pipe always has a read pending.
        pipeClient.BeginRead(eventBuffer, 0, eventBuffer.Length, ReadCallback, this);
      }
      catch (Exception e)
      {
        if (child == null)
        {
          // the pipe was closed by Stop
          return;
        }
        Logger.Error(e.ToString());
        if (e is IOException)
        {
          // mpv ended before reading all it was sent, so the connection was reset instead of
          // closed: the end of playback, as a 0-byte read is.
          ControllerForm.GetInstance().PlayerStopped(this);
          return;
        }
        // Any other error is rethrown; that propagates on the I/O completion thread, not the caller's.
        throw;
      }
    }

    /// <summary>
    /// Expects command to end with "}" and no trailing space: the last character is cut and
    /// request_id spliced in, e.g. {"command": [...] } becomes {"command": [...] , "request_id":
    /// 0}. mpv needs the trailing newline to end the message.
    /// </summary>
    private void SendCommand(string command)
    {
      command = command.Substring(0,command.Length-1);
      command = command + ", \"request_id\": " + requestID + "}";
      command = command + "\n";

      requestID++;

      byte[] messageBytes = System.Text.Encoding.ASCII.GetBytes(command);
      try
      {
        pipeClient.Write(messageBytes, 0, messageBytes.Length);
      }
      catch (IOException)
      {
        // mpv has ended and closed its end: nothing is sent, and ReadCallback reports the end.
      }
    }

    public bool PlayFile(IntPtr hwnd, string filename, out string reason)
    {
      reason = "";
      string cmdArgs = "";
      cmdArgs = cmdArgs + "--wid=" + hwnd.ToInt64() + " --input-vo-keyboard=no --no-input-cursor ";
      if (!windows)
      {
        // Outputs that draw into the given X window, best first; with no sound device the
        // audio goes nowhere rather than stopping playback.
        cmdArgs = cmdArgs + "--vo=gpu,xv,x11 --ao=pulse,alsa,null ";
      }
      cmdArgs = cmdArgs + "--input-ipc-server=" + pipeName + " ";
      // A song's cover art is not shown as video over the screens.
      cmdArgs = cmdArgs + "--audio-display=no ";
      cmdArgs = cmdArgs + "\"" + filename + "\"";

      this.hwnd = hwnd;
      ProcessStartInfo processInfo = new ProcessStartInfo(GetMPVPath(), cmdArgs);
      processInfo.UseShellExecute = false;
      child = Process.Start(processInfo);
      // Waits for mpv to reach its message loop so the IPC pipe is likely created before Connect.
      ConnectPipe();
      pipeClient.BeginRead(eventBuffer, 0, eventBuffer.Length, ReadCallback, this);

      SendCommand("{ \"command\": [\"observe_property\", 1, \"duration\"] }");
      SendCommand("{ \"command\": [\"observe_property\", 2, \"playback-time\"] }");

      return true;
    }

    public bool PlayLiveStream(IntPtr hwnd, string filename, int serviceType, out string reason)
    {
      reason = "";
      string cmdArgs = "";
      cmdArgs = cmdArgs + "--wid=" + hwnd.ToInt64() + " --input-vo-keyboard=no --no-input-cursor ";
      if (!windows)
      {
        // Outputs that draw into the given X window, best first; with no sound device the
        // audio goes nowhere rather than stopping playback.
        cmdArgs = cmdArgs + "--vo=gpu,xv,x11 --ao=pulse,alsa,null ";
      }
      cmdArgs = cmdArgs + "--input-ipc-server=" + pipeName + " ";
      // Strips the LIVE& marker so mpv receives a plain path or URL.
      string target = filename.Replace("LIVE&", "");
      if (File.Exists(target) || !target.Contains("://"))
      {
        // A live buffer file the server is still writing: mpv reads it as it grows once it
        // holds enough to recognise the format (up to 10 s).
        DateTime until = DateTime.Now.AddSeconds(10);
        while (DateTime.Now < until && (!File.Exists(target) || new FileInfo(target).Length < 256 * 1024))
        {
          System.Threading.Thread.Sleep(200);
        }
        target = "appending://" + target;
      }
      cmdArgs = cmdArgs + "\"" + target + "\"";

      this.hwnd = hwnd;
      ProcessStartInfo processInfo = new ProcessStartInfo(GetMPVPath(), cmdArgs);
      processInfo.UseShellExecute = false;
      child = Process.Start(processInfo);
      ConnectPipe();
      pipeClient.BeginRead(eventBuffer, 0, eventBuffer.Length, ReadCallback, this);

      SendCommand("{ \"command\": [\"observe_property\", 1, \"duration\"] }");
      SendCommand("{ \"command\": [\"observe_property\", 2, \"playback-time\"] }");
      return true;
    }

    /// <summary>
    /// mpv from the PATH off Windows; the setting points elsewhere.
    /// </summary>
    private static string GetMPVPath()
    {
      return SettingsHelper.GetInstance().GetSetting("/Settings/Playback/MPVPath", windows ? @"C:\Dev\MPV\mpv.exe" : "mpv");
    }

    /// <summary>
    /// Throws TimeoutException if the pipe (or socket) does not appear within 2000 ms.
    /// </summary>
    private void ConnectPipe()
    {
      if (windows)
      {
        // Waits for mpv to reach its message loop so the IPC pipe is likely created before Connect.
        child.WaitForInputIdle();
        NamedPipeClientStream pipe = new NamedPipeClientStream(".", guid.ToString(), PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation);
        pipe.Connect(2000);
        pipeClient = pipe;
        return;
      }
      DateTime until = DateTime.Now.AddMilliseconds(2000);
      while (true)
      {
        Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
          socket.Connect(new UnixSocketEndPoint(pipeName));
          pipeClient = new NetworkStream(socket, true);
          return;
        }
        catch (SocketException)
        {
          socket.Close();
          if (child.HasExited)
          {
            // mpv has ended before its IPC server was up (a file it cannot play): nothing is sent
            // to it, and the first read ends at once, as at the end of the file.
            pipeClient = Stream.Null;
            return;
          }
          if (DateTime.Now > until)
          {
            throw new TimeoutException("mpv IPC socket " + pipeName + " did not appear");
          }
          System.Threading.Thread.Sleep(50);
        }
      }
    }

    /// <summary>
    /// An AF_UNIX address (sockaddr_un: family, then the path NUL-terminated) for Socket.Connect.
    /// </summary>
    private class UnixSocketEndPoint : EndPoint
    {
      private string path;

      public UnixSocketEndPoint(string path)
      {
        this.path = path;
      }

      public override AddressFamily AddressFamily
      {
        get { return AddressFamily.Unix; }
      }

      public override SocketAddress Serialize()
      {
        byte[] bytes = Encoding.UTF8.GetBytes(path);
        SocketAddress address = new SocketAddress(AddressFamily.Unix, 2 + bytes.Length + 1);
        for (int i = 0; i < bytes.Length; i++)
        {
          address[2 + i] = bytes[i];
        }
        address[2 + bytes.Length] = 0;
        return address;
      }

      public override EndPoint Create(SocketAddress socketAddress)
      {
        return new UnixSocketEndPoint(path);
      }
    }

    public void DecreaseVolume()
    {
      throw new NotSupportedException();
    }

    public void SetAudioTracks(string base64Audio)
    {
      throw new NotSupportedException();
    }

    public void SetSubtitleTracks(string base64Subtitle)
    {
      throw new NotSupportedException();
    }

    public string GetAspectRatioMode()
    {
      return "";
    }

    public List<string> GetAspectRatioModes()
    {
      List<string> result = new List<string>();
      result.Add("Auto");
      return result;
    }

    public List<string> GetAudioStreamList()
    {
      return new List<string>();
    }

    public double GetDuration()
    {
      return duration;
    }

    public double GetPosition()
    {
      return playbackPosition;
    }

    public ProxyType GetProxyType()
    {
      return ProxyType.ProxyMPV;
    }

    public double GetStart()
    {
      return 0;
    }

    public List<string> GetSubtitleStreamList()
    {
      return new List<string>();
    }

    public SKColor GetTransparentColor()
    {
      return SKColors.Transparent;
    }

    public double GetVolume()
    {
      throw new NotSupportedException();
    }

    public void HideOSD()
    {
    }

    public void IncreaseVolume()
    {
      throw new NotSupportedException();
    }

    public bool IsMuted()
    {
      return false;
    }

    public bool IsPaused()
    {
      return paused;
    }

    public void Mute()
    {
    }

    public void Pause()
    {
      paused = true;
      SendCommand("{ \"command\": [\"set_property\", \"pause\", true] }");
    }

    public void Play()
    {
      paused = false;
      SendCommand("{ \"command\": [\"set_property\", \"pause\", false] }");
    }

    public void SetAspectRatioMode(string mode)
    {

    }

    public void SetAudioStream(string streamXML)
    {

    }

    /// <summary>
    /// Redraws only when the element names change or an element asks for a forced refresh, as the
    /// DirectShow helper does: the elements are drawn at their place on a window-sized bitmap, which
    /// mpv shows over the video from a raw BGRA file (overlay-add); an empty list removes it.
    /// </summary>
    public void SetOSD(List<UiElement> renderList)
    {
      string currentHash = "";
      foreach (UiElement element in renderList)
      {
        currentHash += element.name + (element.forceRefresh ? "FORCE" : "");
      }
      if (child == null || lastOSDHash == currentHash && !renderList.Exists(e => e.forceRefresh))
      {
        return;
      }
      lastOSDHash = currentHash;
      if (renderList.Count == 0)
      {
        SendCommand("{ \"command\": [\"overlay-remove\", 0] }");
        return;
      }
      Size size = ControllerForm.GetInstance().ClientSize;
      using (SKBitmap osdImage = new SKBitmap(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul))
      {
        using (SKCanvas canvas = new SKCanvas(osdImage))
        {
          canvas.Clear(SKColors.Transparent);
          foreach (UiElement element in renderList)
          {
            if (element.image != null)
            {
              RectangleF r = element.relativeRect;
              canvas.DrawBitmap(element.image, new SKRect(r.Left * size.Width / 100f, r.Top * size.Height / 100f, r.Right * size.Width / 100f, r.Bottom * size.Height / 100f));
              element.forceRefresh = false;
            }
          }
        }
        // Each picture goes to a file of its own, so a file mpv may still be reading is never cut
        // short; the one before is removed once the new one is handed over.
        string previousFile = osdFile;
        osdFile = Path.Combine(Path.GetTempPath(), "mpv-" + guid.ToString() + "-" + (++osdCount) + ".osd");
        File.WriteAllBytes(osdFile, osdImage.Bytes);
        SendCommand("{ \"command\": [\"overlay-add\", 0, 0, 0, " + JsonConvert.ToString(osdFile) + ", 0, \"bgra\", " + size.Width + ", " + size.Height + ", " + osdImage.RowBytes + "] }");
        File.Delete(previousFile);
      }
    }

    public void SetPosition(double position)
    {
      lock (this)
      {
        // mpv answers "property unavailable" until it has loaded the file.
        startPosition = position;
        if (!loaded)
        {
          return;
        }
      }
      SendCommand("{ \"command\": [\"set_property\", \"playback-time\", " + position.ToString(System.Globalization.CultureInfo.InvariantCulture) + "] }");
    }

    public void SetSubtitleStream(string streamXML)
    {
    }

    public void SetVolume(double volume)
    {
      throw new NotSupportedException();
    }

    public void Stop()
    {
      // Asked for by the owner (mpv ending on its own is reported by ReadCallback): once mpv has
      // gone child and pipeClient are cleared.
      if (child != null)
      {
        if (!child.HasExited)
        {
          child.Kill();
        }
        // Clearing child before closing the pipe makes a pending ReadCallback return without
        // re-arming.
        child = null;
        pipeClient.Close();
        pipeClient = null;
        File.Delete(osdFile);

      }
    }

    public void Unmute()
    {
    }

    public void DropOutOfLive()
    {

    }

    public void JumpToLive()
    {

    }

    public void SwitchToFile(string target)
    {
      
    }

    public bool EnableDVBSubtitles(int pid)
    {
      return false;
    }

    public byte[] GetDVBSubtitlePES()
    {
      return null;
    }

    public bool EnableDVBTeletext(int pid)
    {
      return false;
    }

    public byte[] GetDVBTeletextPES()
    {
      return null;
    }

    public void GetInfo(Hashtable args)
    {

    }

    public bool UpdateCCBitmap(System.Drawing.Bitmap bitmap)
    {
      return false;
    }
  }
}
