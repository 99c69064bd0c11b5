using System;
using System.Collections.Generic;
using NorveRix;

using System.IO;
using System.Net;
using System.Threading;
using TalneNia;

namespace TalneNia.Shim
{
    /// <summary>
    /// Streams an HTTP source, following redirects and reconnecting on failure. Extra headers
    /// travel after a '|' in the address.
    /// </summary>
    public class InputSourceHTTP : InputSource
    {
        private string url;
        private string filename;

        private bool started=false;

        private string errorMessage = null;

        HttpWebResponse starterResp;

        public InputSourceHTTP(string url)
        {
            this.url = url;
            this.filename = url.Replace("file://", "");
        }

        public InputSourceHTTP(string url, HttpWebResponse response)
        {
            this.url = url;
            this.filename = url.Replace("file://", "");
            this.starterResp = response;
        }

        public override string GetErrorMessage()
        {
            return errorMessage;
        }

        private HttpWebResponse ConnectToURL(string url, int depth=0)
        {
            // Depth counts hops. The sixth hop gives up and returns null.
            depth++;

            if (depth > 5)
            {
                Logger.Error("ConnectToURL: Too many redirects");
                return null;
            }
            
            List<string> headers = new List<string>();
            if(url.Contains("|"))
            {
                string headerString = url.Substring(url.IndexOf('|')+1);
                headers.Add(headerString);
                url = url.Substring(0, url.IndexOf('|'));
            }

            try
            {
                Logger.Debug("ConnectToURL: " + IPTVLogging.ObfuscateForLogging(url));

                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)WebRequest.Create(url);
                req.KeepAlive = false;
                req.UserAgent = "VLC/2.2.6 LibVLC/2.2.6";
                
                foreach(string h in headers)
                {
                    if(h.Contains("="))
                    {
						string k = h.Substring(0,h.IndexOf('='));
						string v = h.Substring(h.IndexOf('=')+1);
						if(k=="User-Agent")
							req.UserAgent = v;
						else if(k=="Referer")
							req.Referer = v;
						else if(k=="Accept")
							req.Accept = v;
						else if(WebHeaderCollection.IsRestricted(k))
							Logger.Debug("skipping restricted header: " + k);
						else
                        	req.Headers.Add(k, v);
                    }
                }
                // A Range request from byte 0, so servers may answer with 206 Partial Content.
                // Both 200 and 206 are accepted below.
                req.AddRange(0);
                // Redirects are handled by hand so that the extra headers are carried along to the
                // new address.
                req.AllowAutoRedirect = false;

                string location = null;
                try
                {
                    System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();
                    location = resp.Headers["Location"];

                    if (resp.StatusCode == HttpStatusCode.OK ||
                        resp.StatusCode == HttpStatusCode.PartialContent)
                    {
                        Logger.Debug("connected to: " + IPTVLogging.ObfuscateForLogging(url));

                        Logger.Debug("content-type: " + resp.ContentType);

                        string contentType = resp.ContentType;
                        if (contentType.Contains(";"))
                            contentType = contentType.Substring(0, contentType.IndexOf(";"));

                        // An empty content type is accepted. Any other type outside the
                        // transport-stream list is rejected.
                        if (contentType != "" &&
                            contentType.ToLower() != "video/mp2t" &&
                            contentType.ToLower() != "video/mpeg" &&
                            contentType.ToLower() != "video/m2ts" &&
                            contentType.ToLower() != "application/octet-stream"
                            )
                        {
                            Logger.Debug("abandoning direct connection due to content-type: " + contentType);
                            resp.Close();
                            return null;
                        }

                        return resp;
                    }
                    
                    if (location != null)
                    {
                        Uri baseUri = new Uri(url);

                        url = location;

                        foreach(string h in headers)
                        {
                            if(h.Contains("="))
                            {
						        string k = h.Substring(0,h.IndexOf('='));
						        string v = h.Substring(h.IndexOf('=')+1);
                                url = url + "|" + k + "=" + v;
                            }
                        }

                        // A relative Location is resolved against the scheme and authority of the
                        // previous address. The header suffix is already appended at this point.
                        if (url.StartsWith("/"))
                        {
                            url = baseUri.Scheme + "://" + baseUri.Authority + url;
                            Logger.Debug("relative");
                        }

                        resp.Close();
                        return ConnectToURL(url, depth);
                    }
                    else if (resp.StatusCode != HttpStatusCode.OK &&
                            resp.StatusCode != HttpStatusCode.PartialContent)
                    {
                        resp.Close();
                        return null;
                    }
                    else
                    {
                        resp.Close();
                    }
                }
                catch (WebException e)
                {
                    // Some redirect statuses arrive as a WebException instead. Only 302, 301 and
                    // 307 are followed here, and a relative Location is not resolved in this
                    // branch.
                    if (e.Response != null &&
                        (((System.Net.HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Found ||
                        ((System.Net.HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Moved ||
                        ((System.Net.HttpWebResponse)e.Response).StatusCode == HttpStatusCode.RedirectKeepVerb))
                    {
                        location = ((System.Net.HttpWebResponse)e.Response).Headers["Location"];
                        if (location != null)
                        {
                            url = location;
                            foreach(string h in headers)
                            {
                                if(h.Contains("="))
                                {
					                string k = h.Substring(0,h.IndexOf('='));
					                string v = h.Substring(h.IndexOf('=')+1);
                                    url = url + "|" + k + "=" + v;
                                }
                            }
                            return ConnectToURL(url, depth);
                        }
                    }
                    else
                    {
                        Logger.Debug("WebException: " + e);
                    }
                }

                Logger.Debug("CheckTSUrl done");
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
            return null;
        }

        public override int StartStream(string target)
        {
            lock (this)
            {
                // Only the first StartStream connects and starts the thread. Later calls just
                // register another writer.
                if (workerThread == null)
                {
                    try
                    {
                        // A response passed to the constructor is used as is, and no connection is
                        // made here.
                        if (starterResp==null)
                        {
                            starterResp = ConnectToURL(this.url);

                            if (starterResp == null)
                            {
                                Logger.Error("Failed to connect to HTTP source");
                                return 0;
                            }
                        }
                        workerThread = new Thread(new ThreadStart(this.WorkerThread));
                        workerThread.Name = "InputSourceHTTP Thread";
                        workerThread.IsBackground = true;
                        workerThread.Start();
                    }
                    catch (Exception e)
                    {
                        errorMessage = e.Message;

                        if (e is WebException)
                        {
                            WebException e2 = (WebException)e;
                            // Prefers the device error header from the failed response as the
                            // error message.
                            if (e2.Response != null && e2.Response.Headers["X-HDHomeRun-Error"] != null)
                            {
                                String hdhrError = e2.Response.Headers["X-HDHomeRun-Error"];
                                Logger.Error(hdhrError);

                                errorMessage = hdhrError;
                            }
                        }

                        // Returns 0 and does not register the writer.
                        return 0;
                    }
                }
            }
            return base.StartStream(target);
        }

        public void WorkerThread()
        {
            try
            {
                int errorCount = 0;
                while (!shutdown)
                {
                    try
                    {
                        Logger.Debug("HTTP input source starting");

                        HttpWebResponse response = null;
                        if (starterResp != null)
                        {
                            // The initial response is used once. Every reconnect after that opens
                            // a new request.
                            response = starterResp;
                            starterResp = null;
                        }
                        else if(url.Contains("/tuner"))
                        {
                            Logger.Debug("connecting to: " + url);

                            System.Net.HttpWebRequest webReq = (System.Net.HttpWebRequest)WebRequest.Create(url);
                            webReq.UserAgent = "VLC/3.0.8 LibVLC/3.0.8";
                            response = (HttpWebResponse)webReq.GetResponse();
                        }
                        else
                        {
                            response = ConnectToURL(this.url);
                        }

                        // A null response from ConnectToURL throws here, which is counted as a
                        // failed attempt.
                        using (Stream stream = response.GetResponseStream())
                        {
                            int len;
                            byte[] buffer = new byte[30080];

                            do
                            {
                                len = stream.Read(buffer, 0, buffer.Length);
                                if (len > 0)
                                {
                                    Write(buffer, 0, len);
                                    errorCount = 0;
                                }
                            } while (!shutdown && len > 0);
                        }
                    }
                    catch (Exception e)
                    {
                        Thread.Sleep(10);
                        Logger.Debug("Unexpected error in HTTP input source: " + e.ToString());

                        if (e is WebException)
                        {
                            WebException e2 = (WebException)e;

                            if (e2.Response != null && e2.Response.Headers["X-HDHomeRun-Error"] != null)
                            {
                                Logger.Error(e2.Response.Headers["X-HDHomeRun-Error"]);
                            }

                            HttpWebResponse resp = e2.Response as HttpWebResponse;
                            // A 401, 403 or 404 response stops all retries.
                            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                Logger.Error("401 - will not retry");
                                shutdown = true;
                            }
                            else if (resp != null && resp.StatusCode == HttpStatusCode.Forbidden)
                            {
                                Logger.Error("403 - will not retry");
                                shutdown = true;
                            }
                            else if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                            {
                                Logger.Error("404 - will not retry");
                                shutdown = true;
                            }
                        }

                        // The first 8 failures retry almost at once, failures 9 to 15 wait 5
                        // seconds, and failures 16 to 30 wait 25 seconds. The 31st failure gives
                        // up. The counter is reset whenever data arrives.
                        errorCount++;

                        if (errorCount > 30)
                        {
                            Logger.Debug("Too many retries...giving up");
                            break;
                        }
                        else if (errorCount > 15)
                        {
                            Thread.Sleep(25000);
                        }
                        else if (errorCount > 8)
                        {
                            Thread.Sleep(5000);
                        }
                    }
                }

                Logger.Debug("shutdown");
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
        }
    }
}
