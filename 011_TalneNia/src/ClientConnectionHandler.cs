using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NorveRix;
using TalneNia.Streaming;

namespace TalneNia
{
	/// <summary>
	/// One connection taken by the ClientStreaming listener, answered on a thread of its own: an
	/// HTTP request "GET /live?channel=&lt;channel OID or name&gt;" (with the resolution, res,
	/// bitrate, mime and client options TranscodedStream reads) streams the channel transcoded
	/// until the client goes; HEAD gets the headers only.
	/// </summary>
	public class ClientConnectionHandler
	{
		private Socket conn;

		public ClientConnectionHandler(Socket conn)
		{
			this.conn = conn;
			Thread thread = new Thread(HandleRequest);
			thread.Name = "Client Connection";
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// The request's query values (as sent), its verb, and its Range header as "range"; null
		/// when no request line arrives.
		/// </summary>
		private Dictionary<string, string> ReadRequest()
		{
			StringBuilder request = new StringBuilder();
			byte[] buffer = new byte[4096];
			while (request.Length < 65536 && !request.ToString().Contains("\r\n\r\n"))
			{
				int read = conn.Receive(buffer);
				if (read <= 0)
					break;
				request.Append(Encoding.ASCII.GetString(buffer, 0, read));
			}
			string[] lines = request.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);
			string[] requestLine = lines[0].Split(' ');
			if (requestLine.Length < 2)
				return null;

			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters["verb"] = requestLine[0];
			int query = requestLine[1].IndexOf('?');
			if (query >= 0)
			{
				foreach (string pair in requestLine[1].Substring(query + 1).Split('&'))
				{
					int equals = pair.IndexOf('=');
					if (equals > 0)
						parameters[pair.Substring(0, equals)] = pair.Substring(equals + 1);
				}
			}
			for (int i = 1; i < lines.Length && lines[i] != ""; i++)
			{
				if (lines[i].StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
					parameters["range"] = lines[i].Substring(6).Trim();
			}
			return parameters;
		}

		private void Send(string response)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(response);
			conn.Send(bytes, 0, bytes.Length, SocketFlags.None);
		}

		private void HandleRequest()
		{
			string target = null;
			try
			{
				Dictionary<string, string> parameters = ReadRequest();
				if (parameters == null)
					return;
				Channel channel = null;
				if (parameters.ContainsKey("channel"))
				{
					string name = Uri.UnescapeDataString(parameters["channel"].Replace('+', ' '));
					int oid;
					channel = int.TryParse(name, out oid) ? Channel.LoadByOID(oid) : Channel.LoadAll().Find(c => c.Name == name);
				}
				if (channel == null)
				{
					Send("HTTP/1.1 404 Not Found\r\nServer: LandaRia\r\nConnection: Close\r\n\r\n");
					return;
				}

				string buffer = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveTVBufferDirectory", RecordingService.GetRecordingDirectory(null));
				target = Path.Combine(buffer, "transcoded-" + Guid.NewGuid().ToString("N") + ".ts");
				TranscodedStream stream = new TranscodedStream();
				string reason;
				if (!stream.StartTranscodedTV(conn, channel, target, parameters, out reason))
				{
					Logger.Error("Unable to stream " + channel.Name + " to a client: " + reason);
					Send("HTTP/1.1 503 Service Unavailable\r\nServer: LandaRia\r\nConnection: Close\r\nContent-Type: text/plain\r\n\r\n" + reason);
					return;
				}
				// A HEAD request, or a start that found no tuner, has been answered by the stream.
				if (parameters["verb"] == "HEAD" || !File.Exists(target))
					return;

				using (FileStream data = stream.GetFileStream())
				{
					try
					{
						Send("HTTP/1.1 200 OK\r\nServer: LandaRia\r\nConnection: Close\r\nContent-Type: video/MP2T\r\n\r\n");
						byte[] chunk = new byte[65536];
						while (true)
						{
							int read = data.Read(chunk, 0, chunk.Length);
							if (read > 0)
								conn.Send(chunk, 0, read, SocketFlags.None);
							else if (stream.IsExpired())
								break;
							else
								Thread.Sleep(100);
						}
					}
					finally
					{
						stream.ReleaseReference();
					}
				}
			}
			catch (Exception e)
			{
				Logger.Debug("Client connection ended: " + e.Message);
			}
			finally
			{
				conn.Close();
				if (target != null && File.Exists(target))
				{
					try
					{
						File.Delete(target);
					}
					catch (Exception)
					{
						LazyDelete.GetInstance().Delete(target);
					}
				}
			}
		}
	}
}
