// Stand-in for Cassini.Server, the outside web server 012's RecordingService starts. It is not the
// original: it serves the files under the physical path over HttpListener, nothing more.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Cassini
{
	public class Server
	{
		int port;
		string virtualPath;
		string physicalPath;
		HttpListener listener;

		public Server(int port, string virtualPath, string physicalPath)
		{
			this.port = port;
			this.virtualPath = virtualPath;
			this.physicalPath = Path.GetFullPath(physicalPath);
		}

		public void Start()
		{
			listener = new HttpListener();
			listener.Prefixes.Add("http://*:" + port + virtualPath);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(virtualPath.Length));
				string file = Path.GetFullPath(Path.Combine(physicalPath, relative));
				if (Directory.Exists(file))
					file = Path.Combine(file, "index.html");
				using (HttpListenerResponse response = context.Response)
				{
					if (!File.Exists(file))
					{
						response.StatusCode = 404;
						continue;
					}
					// Each file is sent as its raw bytes and an .aspx page is not run, unlike
					// Cassini, which hosts ASP.NET and executes such pages.
					byte[] body = File.ReadAllBytes(file);
					response.ContentType = MimeMapping(file);
					response.ContentLength64 = body.Length;
					response.OutputStream.Write(body, 0, body.Length);
				}
			}
		}

		static string MimeMapping(string file)
		{
			switch (Path.GetExtension(file).ToLower())
			{
				case ".html": case ".htm": return "text/html";
				case ".js": return "application/javascript";
				case ".css": return "text/css";
				case ".png": return "image/png";
				case ".jpg": return "image/jpeg";
				default: return "application/octet-stream";
			}
		}
	}
}
