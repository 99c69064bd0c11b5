// Stand-in for an HDHomeRun network tuner on 127.0.0.1. It answers the discover packets of
// hdhomerun_config (UDP port 65001, which the tool always uses) and serves on its web port:
// discover.json, lineup.json (with ?tuning the tuning fields too), lineup.xml, lineup_status.json,
// and /auto/v<channel>: an MPEG-TS stream of the channel made by ffmpeg for as long as the client
// reads, on at most two tuners at once.
// Usage: HDHomeRunDevice <web port> <device id> <number>:<name> ...   e.g. 1234ABC2 "5.1:Test One"
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

static class Program
{
	const int TUNERS = 2;
	static string baseUrl;
	static uint deviceId;
	static List<(string Number, string Name, int Program)> channels = new List<(string, string, int)>();
	static int tunersInUse;

	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("Usage: HDHomeRunDevice <web port> <device id> <number>:<name> ...");
			return 1;
		}
		baseUrl = "http://127.0.0.1:" + args[0];
		deviceId = Convert.ToUInt32(args[1], 16);
		foreach (string arg in args.Skip(2))
			channels.Add((arg.Split(':', 2)[0], arg.Split(':', 2)[1], channels.Count + 1));
		new Thread(AnswerDiscovery) { IsBackground = true }.Start();
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(baseUrl + "/");
		listener.Start();
		Console.WriteLine("HDHomeRun stand-in " + args[1] + " on " + baseUrl + " with " + channels.Count + " channels");
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			new Thread(() => Handle(context)) { IsBackground = true }.Start();
		}
	}

	// A discover reply for requests that ask for any tuner or this device's id: packet type 3 with
	// device type, id, tuner count, base URL and lineup URL, then the CRC-32 (little-endian).
	static void AnswerDiscovery()
	{
		using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 65001)))
		{
			while (true)
			{
				IPEndPoint from = null;
				byte[] request = udp.Receive(ref from);
				if (request.Length < 8 || request[0] != 0 || request[1] != 2)
					continue;
				uint wantedId = 0xFFFFFFFF;
				for (int i = 4; i + 2 <= request.Length - 4; i += 2 + request[i + 1])
				{
					if (request[i] == 2 && request[i + 1] == 4)
						wantedId = (uint)(request[i + 2] << 24 | request[i + 3] << 16 | request[i + 4] << 8 | request[i + 5]);
				}
				if (wantedId != 0xFFFFFFFF && wantedId != deviceId)
					continue;
				MemoryStream payload = new MemoryStream();
				Tag(payload, 0x01, new byte[] { 0, 0, 0, 1 });
				Tag(payload, 0x02, BitConverter.GetBytes(deviceId).Reverse().ToArray());
				Tag(payload, 0x10, new byte[] { TUNERS });
				Tag(payload, 0x2A, Encoding.ASCII.GetBytes(baseUrl));
				Tag(payload, 0x27, Encoding.ASCII.GetBytes(baseUrl + "/lineup.json"));
				byte[] packet = new byte[] { 0, 3, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload.ToArray()).ToArray();
				byte[] reply = packet.Concat(BitConverter.GetBytes(Crc32.HashToUInt32(packet))).ToArray();
				udp.Send(reply, reply.Length, from);
			}
		}
	}

	static void Tag(MemoryStream payload, byte tag, byte[] value)
	{
		payload.WriteByte(tag);
		payload.WriteByte((byte)value.Length);
		payload.Write(value, 0, value.Length);
	}

	static void Handle(HttpListenerContext context)
	{
		HttpListenerResponse response = context.Response;
		string path = context.Request.Url.AbsolutePath;
		string body = null;
		try
		{
			if (path == "/discover.json")
			{
				body = new JsonObject { ["FriendlyName"] = "HDHomeRun stand-in", ["ModelNumber"] = "HDHR-STANDIN", ["DeviceID"] = deviceId.ToString("X8"), ["BaseURL"] = baseUrl, ["LineupURL"] = baseUrl + "/lineup.json", ["TunerCount"] = TUNERS }.ToJsonString();
			}
			else if (path == "/lineup.json")
			{
				bool tuning = context.Request.Url.Query.Contains("tuning");
				JsonArray lineup = new JsonArray();
				foreach (var channel in channels)
				{
					JsonObject entry = new JsonObject { ["GuideNumber"] = channel.Number, ["GuideName"] = channel.Name, ["VideoCodec"] = "MPEG2", ["AudioCodec"] = "MPEG", ["URL"] = baseUrl + "/auto/v" + channel.Number };
					if (tuning)
					{
						entry["Modulation"] = "8vsb";
						// Tuning values are derived from the channel's position rather than a
						// scan: program 1 gives 479000000 Hz and transport stream id 1001, with
						// 8vsb for every channel.
						entry["Frequency"] = (473000000 + channel.Program * 6000000).ToString();
						entry["ProgramNumber"] = channel.Program;
						entry["TransportStreamID"] = 1000 + channel.Program;
					}
					lineup.Add(entry);
				}
				body = lineup.ToJsonString();
			}
			else if (path == "/lineup.xml")
			{
				body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Lineup>\n" + string.Concat(channels.Select(c => "<Program>\n<GuideNumber>" + c.Number + "</GuideNumber>\n<GuideName>" + SecurityElement.Escape(c.Name) + "</GuideName>\n<URL>" + baseUrl + "/auto/v" + c.Number + "</URL>\n</Program>\n")) + "</Lineup>\n";
				response.ContentType = "application/xml";
			}
			else if (path == "/lineup_status.json")
			{
				body = new JsonObject { ["ScanInProgress"] = 0, ["ScanPossible"] = 1, ["Source"] = "Antenna", ["SourceList"] = new JsonArray("Antenna", "Cable") }.ToJsonString();
			}
			else if (path.StartsWith("/auto/v"))
			{
				Stream(response, path.Substring(7));
				return;
			}
			else
			{
				response.StatusCode = 404;
				body = "Not found";
			}
			if (response.ContentType == null)
				response.ContentType = "application/json";
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			response.OutputStream.Write(bytes, 0, bytes.Length);
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e.Message);
		}
		try
		{
			response.Close();
		}
		catch (Exception)
		{
		}
	}

	// The channel's stream while the client reads; a device error header when the channel is
	// unknown or every tuner is busy.
	static void Stream(HttpListenerResponse response, string number)
	{
		var channel = channels.FirstOrDefault(c => c.Number == number);
		if (channel.Name == null || Interlocked.Increment(ref tunersInUse) > TUNERS)
		{
			if (channel.Name != null)
				Interlocked.Decrement(ref tunersInUse);
			response.StatusCode = channel.Name == null ? 404 : 503;
			response.Headers["X-HDHomeRun-Error"] = channel.Name == null ? "Unknown Channel" : "All Tuners In Use";
			response.Close();
			return;
		}
		// The stream is a generated test pattern with a 440 Hz tone, the same for every channel.
		// Only the service id and service name differ, unlike a real tuner's broadcast video.
		ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-v error -re -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -c:v mpeg2video -c:a mp2 -f mpegts" +
			" -mpegts_service_id " + channel.Program + " -metadata service_provider=HDHomeRun -metadata \"service_name=" + channel.Name + "\" pipe:1");
		start.RedirectStandardOutput = true;
		start.RedirectStandardInput = true;
		using (Process ffmpeg = Process.Start(start))
		{
			try
			{
				response.ContentType = "video/mpeg";
				response.SendChunked = true;
				ffmpeg.StandardOutput.BaseStream.CopyTo(response.OutputStream);
			}
			catch (Exception)
			{
				// The client went away.
			}
			finally
			{
				if (!ffmpeg.HasExited)
					ffmpeg.Kill();
				ffmpeg.WaitForExit();
				Interlocked.Decrement(ref tunersInUse);
				try
				{
					response.Abort();
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
