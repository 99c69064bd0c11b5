using System;
using System.Collections.Generic;
using System.Data.Common;
using NorveRix;
using TalneNia.Shim;
using TalneNia.TS;
using TalneNia.Writer;

namespace TalneNia
{
	/// <summary>
	/// One tuner of a network device (HDHomeRun, SAT>IP). It is tuned to one stream at a time,
	/// read by GenericCapture from the URL the subclass gives for a channel mapping; further
	/// targets of the same stream share it; a caller may also take the packets itself
	/// (IRecorderTS). While it runs, the stream's DVB EIT is collected for the DVB EPG source.
	/// </summary>
	public abstract class GenericTunerRecorder : IRecorder, IRecorderRollOver, IRecorderTS
	{
		protected int oid;
		GenericCapture capture;
		string captureUrl;
		int eitHandle;
		TSSectionParserEIT eitParser;
		Dictionary<int, string> activeStreamTargets = new Dictionary<int, string>();
		Dictionary<int, int> callbackHandles = new Dictionary<int, int>();

		/// <summary>
		/// Feeds the whole packets of PID 0x12 in the stream to the EIT parser. A write need not
		/// start or end on a packet boundary: the part of a packet it ends with is kept for the next.
		/// </summary>
		class EITCollector : ITSWriter
		{
			TSSectionParserEIT parser;
			byte[] rest = new byte[0];

			public EITCollector(TSSectionParserEIT parser)
			{
				this.parser = parser;
			}

			public void Write(byte[] data, int offset, int length)
			{
				lock (parser)
				{
					byte[] buffer = new byte[rest.Length + length];
					Buffer.BlockCopy(rest, 0, buffer, 0, rest.Length);
					Buffer.BlockCopy(data, offset, buffer, rest.Length, length);
					int i = 0;
					while (i + 188 <= buffer.Length)
					{
						if (buffer[i] != 0x47)
						{
							i++;
							continue;
						}
						if (((buffer[i + 1] & 0x1F) << 8) + buffer[i + 2] == 0x12)
							parser.AddData(buffer, i, 188);
						i += 188;
					}
					rest = new byte[buffer.Length - i];
					Buffer.BlockCopy(buffer, i, rest, 0, rest.Length);
				}
			}

			public void RollTo(string filename)
			{
			}

			public void Close()
			{
			}
		}

		public int CaptureSourceOID
		{
			get { return oid; }
		}

		/// <summary>
		/// The URL the channel is streamed from, or null with the reason.
		/// </summary>
		protected abstract string GetStreamURL(ChannelMapping mapping, out string reason);

		public abstract IChannelScanner GetDeviceScanner();

		public abstract string GetResourceIdentifier();

		public abstract void LoadConfiguration(int captureSourceOID);

		public abstract void SaveConfiguration(DbConnection connection, int captureSourceOID);

		public int StartStream(ChannelMapping channelMapping, string target, out string reason)
		{
			string url = GetStreamURL(channelMapping, out reason);
			if (url == null)
				return 0;
			lock (this)
			{
				if (capture != null && captureUrl != url)
				{
					reason = "Tuner in use";
					return 0;
				}
				bool started = capture == null;
				if (started)
				{
					capture = new GenericCapture();
					capture.SetStreamingURL(url);
					captureUrl = url;
				}
				int handle = capture.StartStream(target, out reason);
				if (handle == 0)
				{
					if (reason == "")
						reason = capture.GetErrorMessage() ?? "No stream from the tuner";
					if (started)
					{
						capture.Stop();
						capture = null;
					}
					return 0;
				}
				if (started)
				{
					eitParser = new TSSectionParserEIT(0x12, Channel.LoadForCaptureSource(oid));
					eitHandle = capture.StartStream(new EITCollector(eitParser), out string ignored);
				}
				activeStreamTargets[handle] = target;
				return handle;
			}
		}

		/// <summary>
		/// As StartStream, and the packets go to callback too; the PIDs are asked for where the
		/// device sends only those (SAT>IP).
		/// </summary>
		public int StartStreamWithCallback(ChannelMapping channelMapping, string target, out string reason, ITSWriter callback, int[] pids)
		{
			int handle = StartStream(channelMapping, target, out reason);
			if (handle == 0 || callback == null)
				return handle;
			lock (this)
			{
				callbackHandles[handle] = capture.StartStream(callback, out reason);
				if (pids != null)
					capture.AddPids(pids);
			}
			return handle;
		}

		public void AddPid(int handle, int pid)
		{
			AddPids(handle, new int[] { pid });
		}

		/// <summary>
		/// The caller is done with the handle.
		/// </summary>
		public void RemoveActiveHandle(int handle)
		{
			StopStream(handle);
		}

		public bool StopStream(int streamHandle)
		{
			lock (this)
			{
				if (!activeStreamTargets.Remove(streamHandle))
					return false;
				capture.StopStream(streamHandle);
				if (callbackHandles.ContainsKey(streamHandle))
					capture.StopStream(callbackHandles[streamHandle]);
				callbackHandles.Remove(streamHandle);
				if (activeStreamTargets.Count == 0)
				{
					capture.StopStream(eitHandle);
					capture.Stop();
					capture = null;
				}
				return true;
			}
		}

		public void StopAllStreams()
		{
			foreach (int handle in new List<int>(activeStreamTargets.Keys))
				StopStream(handle);
		}

		/// <summary>
		/// Sends more PIDs of the tuned stream (a SAT>IP server sends only those asked for).
		/// </summary>
		public void AddPids(int handle, int[] pids)
		{
			lock (this)
			{
				if (capture != null && activeStreamTargets.ContainsKey(handle))
					capture.AddPids(pids);
			}
		}

		/// <summary>
		/// True once no new event has come from the stream's EIT for a few seconds.
		/// </summary>
		public bool EPGComplete()
		{
			return eitParser == null || eitParser.EPGComplete();
		}

		public List<EPGEvent> GetBroadcastListings()
		{
			if (eitParser == null)
				return new List<EPGEvent>();
			lock (eitParser)
			{
				return eitParser.GetListings();
			}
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
			lock (this)
			{
				if (!activeStreamTargets.ContainsKey(handle))
					return false;
				capture.RollTo(handle, filename);
				return true;
			}
		}

		public bool StreamsAreActive()
		{
			return activeStreamTargets.Count > 0;
		}

		public bool IsActiveHandle(int handle)
		{
			return activeStreamTargets.ContainsKey(handle);
		}

		/// <summary>
		/// Free, or already streaming what the channel needs (the handle being replaced aside).
		/// </summary>
		public bool IsLiveTVPossibleNow(Channel channel, int ignoreHandle)
		{
			ChannelMapping mapping = channel.GetChannelMapping(oid);
			if (mapping == null)
				return false;
			lock (this)
			{
				if (capture == null || (activeStreamTargets.Count == 1 && activeStreamTargets.ContainsKey(ignoreHandle & 0xFFFF)))
					return true;
				string reason;
				return GetStreamURL(mapping, out reason) == captureUrl;
			}
		}

		public string GetMultiAvailable()
		{
			return IPTVRecorder.MultiAvailable(this, oid);
		}

		public string GetStatus(string deviceFriendlyName)
		{
			lock (this)
				return ExtrasRecorder.GetStatus(oid, deviceFriendlyName, activeStreamTargets);
		}
	}
}
