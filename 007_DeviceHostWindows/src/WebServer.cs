/*
 * Small HTTP server built on HttpListener. The constructor registers the URL prefixes and starts
 * listening, and Run starts a background loop that hands each request to the responder on a
 * thread-pool thread. The responder's returned string becomes the UTF-8 response body, and a null
 * return gives an empty 404. Each response stream is closed after its request, whatever the
 * outcome, and Stop ends listening.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading;
using NorveRix;
namespace DeviceHostWindows
{
  public class WebServer
  {
    private readonly HttpListener _listener = new HttpListener();
    /// <summary>
    /// Called once for each request, possibly on several pool threads at the same time.
    /// </summary>
    private readonly Func<HttpListenerContext, string> _responderMethod;

    public WebServer(string[] prefixes, Func<HttpListenerContext, string> method)
    {
      if (!HttpListener.IsSupported)
        throw new NotSupportedException(
          "Needs Windows XP SP2, Server 2003 or later.");

      // URI prefixes are required,
      // for example "http://localhost:8080/index/".
      if (prefixes == null || prefixes.Length == 0)
        throw new ArgumentException("prefixes");

      // A responder method is required
      if (method == null)
        throw new ArgumentException("method");

      foreach (string s in prefixes)
        _listener.Prefixes.Add(s);

      _responderMethod = method;
      // Listening begins here, so requests that arrive before Run are handled only once its loop
      // calls GetContext.
      _listener.Start();
    }

    /// <summary>
    /// Lets callers put the responder first and list the prefixes after it, for example a single
    /// URL.
    /// </summary>
    public WebServer(Func<HttpListenerContext, string> method, params string[] prefixes)
      : this(prefixes, method) { }

    public void Run()
    {
      // The accept loop runs on a pool thread, so Run returns immediately.
      ThreadPool.QueueUserWorkItem((o) =>
      {
        Logger.Info("Webserver running...");
        try {
          while (_listener.IsListening) {
            // GetContext blocks until a request arrives and its context is passed as the work
            // item's state, so a long streaming request does not hold up accepting the next one.
            ThreadPool.QueueUserWorkItem((c) => {
              var ctx = c as HttpListenerContext;
              try {
                string rstr = _responderMethod(ctx);
                if (rstr == null) { // null response signals that we don't return a response HTTP yet (e.g. streaming)
                  Logger.Error("returning 404 not found");
                  ctx.Response.ContentLength64 = 0;
                  ctx.Response.StatusCode = 404;
                } else {
                  // Matches the exact raw URL only, so a request such as "/stream/start?target=x"
                  // is not logged.
                  if (ctx.Request.RawUrl == "/stream/start" || ctx.Request.RawUrl == "/stream/stop") {// check if the url is one of the ones we need to return content
                    Logger.Debug("returning:\n"+ rstr);
                  }
                  byte[] buffer = System.Text.Encoding.UTF8.GetBytes(rstr);
                  // The content length is the UTF-8 byte count, not the character count; for
                  // example "é" counts as 2.
                  ctx.Response.ContentLength64 = buffer.Length;
                  ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
                }                
              } catch (Exception ee) {
                if (!ee.ToString().Contains("set_ContentLength64")) // the mono httplistener likes double calling ctx.Response.OutputStream.Close();
                  Logger.Error("Unexpected error handling request: " + ee.ToString());
              } finally {
                // always close the stream
                ctx.Response.OutputStream.Close();
              }
            }, _listener.GetContext());
          }
        } catch { } // suppress any exceptions
      });
    }

    public void Stop()
    {
      _listener.Stop();
      // Once listening stops, GetContext in the Run loop throws, and the outer catch ends the loop
      // silently.
      _listener.Close();
    }

    private void WriteFile(HttpListenerContext ctx, string path)
    {
      var response = ctx.Response;
      using (FileStream fs = File.OpenRead(path)) {
        string filename = Path.GetFileName(path);
        //responseStream is the only stream you should use to provide content
        response.ContentLength64 = fs.Length;
        // Chunking is turned off and the length is set from the file size before any bytes are
        // written.
        response.SendChunked = false;
        response.ContentType = "application/octet-stream";
        response.AddHeader("Content-disposition", "attachment; filename=" + filename);
        byte[] buffer = new byte[64 * 1024];
        int read;
        using (BinaryWriter bw = new BinaryWriter(response.OutputStream)) {
          // The file is copied in 64 KB chunks, and each chunk is flushed as soon as it is
          // written.
          while ((read = fs.Read(buffer, 0, buffer.Length)) > 0) {
            bw.Write(buffer, 0, read);
            bw.Flush();
          }
          bw.Close();
        }

        response.StatusCode = (int)HttpStatusCode.OK;
        response.StatusDescription = "OK";
        response.OutputStream.Close();
      }
    }
  }
}
