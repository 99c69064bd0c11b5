using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// Base of the recorders for tuners in this machine (DigitalRecorder, AnalogRecorder). Each
	/// device is driven by its own device host (DeviceHostWindows, beside this program), started
	/// on first use with -listen:&lt;port&gt; -type: -device: -instance: -parent:&lt;this
	/// process&gt; and spoken to over localhost HTTP: /stream/start (the tuning XML as the body),
	/// /stream/stop, /stream/si, /stream/epg and /status. The host ends with this process.
	/// </summary>
	public abstract class LocalRecorder : IRecorder, IMultiRecord
	{
		protected int oid;
		protected string deviceFilter = "";
		protected int deviceInstance;
		protected string deviceStandard = "";
		protected string iniFile = "";
		protected int port;
		protected string baseUrl = "http://localhost:";
		protected Dictionary<int, Stream> handleStream = new Dictionary<int, Stream>();
		protected List<int> activeHandles = new List<int>();
		protected ChannelMapping currentMapping;
		Process deviceHost;
		// One host a device, shared by the recorders of that device (the engine's, a scan's).
		static Dictionary<string, Process> deviceHosts = new Dictionary<string, Process>();
		static Dictionary<string, int> deviceHostPorts = new Dictionary<string, int>();

		string description;

		public LocalRecorder()
		{
		}

		/// <summary>
		/// A recorder for each device the device host finds (-discover prints one &lt;device&gt;
		/// with name, type, filter and instance for each tuner type of each device).
		/// </summary>
		public static List<IRecorder> GetPresentDevices()
		{
			List<IRecorder> found = new List<IRecorder>();
			ProcessStartInfo start = new ProcessStartInfo(DeviceHostPath(), "-discover");
			start.UseShellExecute = false;
			start.CreateNoWindow = true;
			start.RedirectStandardOutput = true;
			string output;
			using (Process discover = Process.Start(start))
			{
				output = discover.StandardOutput.ReadToEnd();
				discover.WaitForExit();
			}
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(output.Substring(output.IndexOf("<devices>")));
			foreach (XmlNode device in doc.SelectNodes("/devices/device"))
			{
				string type = device.SelectSingleNode("type").InnerText;
				string filter = device.SelectSingleNode("filter").InnerText;
				int instance = int.Parse(device.SelectSingleNode("instance").InnerText);
				LocalRecorder recorder = type == "ANALOG" ? new AnalogRecorder(filter, instance, type) : type == "HDPVR" ? new HDPVRRecorder(filter, instance) : (LocalRecorder)new DigitalRecorder(filter, instance, type);
				recorder.description = device.SelectSingleNode("name").InnerText;
				found.Add(recorder);
			}
			return found;
		}

		public string GetDescription()
		{
			return description ?? deviceFilter + " (" + deviceStandard + ")";
		}

		static string DeviceHostPath()
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RuntimePlatform.IsWindows() ? "DeviceHostWindows.exe" : "DeviceHostWindows");
		}

		public int CaptureSourceOID
		{
			get { return oid; }
		}

		public string DeviceStandard
		{
			get { return deviceStandard; }
		}

		public string IniFile
		{
			get { return iniFile; }
			set { iniFile = value; }
		}

		public string GetDeviceStandard()
		{
			return deviceStandard;
		}

		public virtual IChannelScanner GetDeviceScanner()
		{
			return null;
		}

		public abstract void LoadConfiguration(int captureSourceOID);

		public abstract void SaveConfiguration(DbConnection connection, int captureSourceOID);

		public string GetResourceIdentifier()
		{
			return deviceStandard + ":" + deviceFilter + ":" + deviceInstance;
		}

		/// <summary>
		/// Starts the device host if it is not running and waits for it to answer; false with the
		/// reason when it cannot be started or ends.
		/// </summary>
		public bool CheckDeviceHostRunning(out string reason)
		{
			reason = "";
			lock (deviceHosts)
			{
				string key = GetResourceIdentifier();
				if (deviceHosts.ContainsKey(key) && !deviceHosts[key].HasExited)
				{
					deviceHost = deviceHosts[key];
					port = deviceHostPorts[key];
					return true;
				}
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				port = ((IPEndPoint)listener.LocalEndpoint).Port;
				listener.Stop();

				ProcessStartInfo start = new ProcessStartInfo(DeviceHostPath());
				start.Arguments = "-listen:" + port + " -type:" + deviceStandard + " \"-device:" + deviceFilter + "\" -instance:" + deviceInstance + " -parent:" + Process.GetCurrentProcess().Id;
				start.UseShellExecute = false;
				start.CreateNoWindow = true;
				start.RedirectStandardOutput = true;
				start.RedirectStandardError = true;
				try
				{
					Logger.Debug("Starting device host: " + start.FileName + " " + start.Arguments);
					deviceHost = Process.Start(start);
					deviceHost.OutputDataReceived += (s, e) => { };
					deviceHost.ErrorDataReceived += (s, e) => { };
					deviceHost.BeginOutputReadLine();
					deviceHost.BeginErrorReadLine();
				}
				catch (Exception e)
				{
					reason = "Unable to start the device host: " + e.Message;
					deviceHost = null;
					return false;
				}

				DateTime giveUp = DateTime.Now.AddSeconds(30);
				while (!deviceHost.HasExited && DateTime.Now < giveUp)
				{
					if (Request("/status", null) != null)
					{
						deviceHosts[key] = deviceHost;
						deviceHostPorts[key] = port;
						return true;
					}
					Thread.Sleep(200);
				}
				reason = deviceHost.HasExited ? "The device host ended without serving " + deviceStandard + " device '" + deviceFilter + "'" : "The device host did not answer";
				if (!deviceHost.HasExited)
					deviceHost.Kill();
				deviceHost = null;
				return false;
			}
		}

		/// <summary>
		/// The body of the host's answer, or null when it does not answer.
		/// </summary>
		string Request(string path, string postBody)
		{
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + port.ToString() + path);
				req.Timeout = 30000;
				if (postBody != null)
				{
					req.Method = "POST";
					req.ContentType = "application/xml";
					byte[] data = Encoding.UTF8.GetBytes(postBody);
					req.ContentLength = data.Length;
					using (Stream stream = req.GetRequestStream())
						stream.Write(data, 0, data.Length);
				}
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
				using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
					return reader.ReadToEnd();
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Has the host write the channel to target (a file, or "LIVE&amp;file"); the handle, or 0
		/// with the host's reason.
		/// </summary>
		public int StartStream(ChannelMapping channelMapping, string target, out string reason)
		{
			if (!CheckDeviceHostRunning(out reason))
				return 0;
			int slipSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/SlipSeconds", 1200);
			string answer = Request("/stream/start?slipseconds=" + slipSeconds + "&target=" + Uri.EscapeDataString(target), channelMapping.tuning);
			if (answer == null)
			{
				reason = "No answer from the device host";
				return 0;
			}
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(answer);
			int handle = int.Parse(doc.SelectSingleNode("/stream/handle").InnerText);
			reason = doc.SelectSingleNode("/stream/reason").InnerText;
			if (handle != 0)
			{
				lock (this)
				{
					activeHandles.Add(handle);
					currentMapping = channelMapping;
				}
			}
			return handle;
		}

		public bool StopStream(int streamHandle)
		{
			lock (this)
			{
				activeHandles.Remove(streamHandle);
				if (handleStream.ContainsKey(streamHandle))
				{
					handleStream[streamHandle].Close();
					handleStream.Remove(streamHandle);
				}
			}
			return Request("/stream/stop?handle=" + streamHandle, null) != null;
		}

		public void StopAllStreams()
		{
			foreach (int handle in new List<int>(activeHandles))
				StopStream(handle);
		}

		/// <summary>
		/// The host's Device element, named as the caller gives; an empty one while no host runs.
		/// </summary>
		public string GetStatus(string deviceFriendlyName = null)
		{
			string name = SecurityElement.Escape(deviceFriendlyName ?? deviceFilter + ":" + deviceInstance);
			string status = deviceHost != null && !deviceHost.HasExited ? Request("/status", null) : null;
			if (String.IsNullOrEmpty(status))
				return "  <Device oid=\"" + oid + "\" identifier=\"" + name + "\">\r\n  </Device>\r\n";
			int end = status.IndexOf('>');
			return "  <Device oid=\"" + oid + "\" identifier=\"" + name + "\"" + status.Substring(end);
		}

		/// <summary>
		/// The service information (SDT, PMT) of the tuned stream, as the host gives it.
		/// </summary>
		public string GetServiceInformation()
		{
			return Request("/stream/si", null) ?? "";
		}

		public string GetStreamMetadata()
		{
			return GetServiceInformation();
		}

		/// <summary>
		/// The host builds the metadata from the PMT itself where the device gives none.
		/// </summary>
		public string GetStreamMetadataFromPMT()
		{
			return GetServiceInformation();
		}

		public string GetBroadcastListingsXML()
		{
			return Request("/stream/epg", null) ?? "";
		}

		public bool IsActiveHandle(int handle)
		{
			return activeHandles.Contains(handle);
		}

		public bool StreamsAreActive()
		{
			return activeHandles.Count > 0;
		}

		/// <summary>
		/// Free, or tuned to the channel's multiplex (the handle being replaced aside).
		/// </summary>
		public bool IsLiveTVPossibleNow(Channel channel, int ignoreHandle)
		{
			ChannelMapping mapping = channel.GetChannelMapping(oid);
			if (mapping == null)
				return false;
			lock (this)
			{
				return activeHandles.FindAll(h => h != (ignoreHandle & 0xFFFF)).Count == 0 || currentMapping.Locator == mapping.Locator;
			}
		}

		/// <summary>
		/// Possible when every overlapping recording is on the same multiplex.
		/// </summary>
		public bool IsMultiRecordPossible(ScheduledRecording requiredRecording, List<ScheduledRecording> overlappingRecordings)
		{
			string locator = Channel.LoadByOID(requiredRecording.ChannelOID).GetChannelMapping(oid).Locator;
			return overlappingRecordings.TrueForAll(r => Channel.LoadByOID(r.ChannelOID).GetChannelMapping(oid).Locator == locator);
		}

		public string GetMultiAvailable()
		{
			return IPTVRecorder.MultiAvailable(this, oid);
		}

		/// <summary>
		/// Not supported: a channel change is a new stream.
		/// </summary>
		public int SwitchStream(Channel channel, ChannelMapping channelMapping, int ignoreHandle, string target)
		{
			return 0;
		}

		public bool RollTo(int handle, string filename)
		{
			return false;
		}
	}
}
