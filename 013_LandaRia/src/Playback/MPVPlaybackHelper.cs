using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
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
  /// Drives an external mpv process embedded in a host window, talking JSON over a named pipe; most
  /// controls are no-ops, fixed values or throw NotSupportedException.
  /// </summary>
  public class MPVPlaybackHelper : IExtendedPlaybackProxy
  {
    Process child;
    IntPtr hwnd;
    // For mpv, allocate a GUID as a control name
    Guid guid = Guid.NewGuid();
    // The name of the control pipe
    string pipeName;

    NamedPipeClientStream pipeClient;

    private double playbackPosition;

    // JSON IPC
    byte[] eventBuffer = new byte[1024];
    private int requestID;

    public MPVPlaybackHelper()
    {
      // Full pipe path for mpv's --input-ipc-server; the client connects by the bare GUID, since
      // NamedPipeClientStream adds the \\.\pipe\ prefix itself.
      pipeName = @"\\.\pipe\" + guid.ToString();
    }

    string lastOSDHash = "";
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
          // Assumes one read holds exactly one JSON message; a message longer than the 1024-byte
          // buffer or two messages in one read fail to parse and are dropped by the inner catch.
          string result = System.Text.Encoding.ASCII.GetString(eventBuffer, 0, read);
          Logger.Debug("IPC: " + result);

          try
          {

            JObject ev = JObject.Parse(result);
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
        Logger.Error(e.ToString());
        // Rethrowing here propagates on the I/O completion thread, not the caller's.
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
      pipeClient.Write(messageBytes, 0, messageBytes.Length);
    }

    public bool PlayFile(IntPtr hwnd, string filename, out string reason)
    {
      reason = "";
      string cmdArgs = "";
      cmdArgs = cmdArgs + "--wid=" + hwnd.ToInt64() + " ";
      cmdArgs = cmdArgs + "--input-ipc-server=" + pipeName + " ";
      cmdArgs = cmdArgs + "\"" + filename + "\"";

      ProcessStartInfo processInfo = new ProcessStartInfo(@"C:\Dev\MPV\mpv.exe", cmdArgs);
      child = Process.Start(processInfo);
      // Waits for mpv to reach its message loop so the IPC pipe is likely created before Connect.
      child.WaitForInputIdle();

      pipeClient = new NamedPipeClientStream(".", guid.ToString(), PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation);

      // Throws TimeoutException if the pipe does not appear within 2000 ms.
      pipeClient.Connect(2000);
      pipeClient.BeginRead(eventBuffer, 0, eventBuffer.Length, ReadCallback, this);

      SendCommand("{ \"command\": [\"get_property\", \"duration\"] }");

      return true;
    }

    public bool PlayLiveStream(IntPtr hwnd, string filename, int serviceType, out string reason)
    {
      reason = "";
      string cmdArgs = "";
      cmdArgs = cmdArgs + "--wid=" + hwnd.ToInt64() + " ";
      cmdArgs = cmdArgs + "--input-ipc-server=" + pipeName + " ";
      // Strips the LIVE& marker so mpv receives a plain path or URL.
      cmdArgs = cmdArgs + "\"" + filename.Replace("LIVE&", "") + "\"";

      ProcessStartInfo processInfo = new ProcessStartInfo(@"C:\Dev\MPV\mpv.exe", cmdArgs);
      child = Process.Start(processInfo);
      child.WaitForInputIdle();

      pipeClient = new NamedPipeClientStream(".", guid.ToString(), PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation);

      pipeClient.Connect(2000);
      pipeClient.BeginRead(eventBuffer, 0, eventBuffer.Length, ReadCallback, this);
      return true;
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
      return 1;
    }

    public double GetPosition()
    {
      return 0;
    }

    public ProxyType GetProxyType()
    {
      return ProxyType.ProxyMPV;
    }

    public double GetStart()
    {
      throw new NotSupportedException();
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
      return false;
    }

    public void Mute()
    {
    }

    public void Pause()
    {
    }

    public void Play()
    {
    }

    public void SetAspectRatioMode(string mode)
    {

    }

    public void SetAudioStream(string streamXML)
    {

    }

    public void SetOSD(List<UiElement> renderList)
    {
    }

    public void SetPosition(double position)
    {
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
      // If the player already exited, child and pipeClient are left set and only the controller is
      // notified.
      if ((child != null) && (!child.HasExited))
      {
        child.Kill();
        // Clearing child before closing the pipe makes a pending ReadCallback return without
        // re-arming.
        child = null;
        pipeClient.Close();
        pipeClient = null;

      }
      // Uses the hwnd field, which PlayFile and PlayLiveStream never assign, so it stays
      // IntPtr.Zero.
      ControllerForm.GetInstance().PlayerStopped(hwnd);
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
