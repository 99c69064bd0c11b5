/*
 * Answers UDP discovery broadcasts on port 16891 with where this server's web service can be
 * reached. The single instance, created when the type is initialized, starts a background thread
 * that finds a local address and then loops receiving datagrams. For each request it picks the
 * host address sharing the longest prefix with the sender and replies in colon-separated, JSON or
 * XML form depending on keywords in the request. DetermineIPAddress supplies the fallback address
 * for both the thread and the static GetLocator, and the HOST_IP environment variable overrides
 * the address in every path. Shutdown sets a flag the loop reads and aborts the thread.
 */
using System;
using System.Net;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using NorveRix;
using Newtonsoft.Json;

namespace TalneNia
{
    public class LocatorService
    {
        /// <summary>
        /// Created when the type is initialized, so the first use of the class starts the listener
        /// thread, including a call to GetLocator.
        /// </summary>
        private static LocatorService singleton = new LocatorService();

        private Thread serviceLocatedThread;
        /// <summary>
        /// Checked only at the top of each loop pass, and Receive blocks, so Shutdown also aborts
        /// the thread rather than waiting for the flag alone.
        /// </summary>
        private bool shutdown = false;

        /// <summary>
        /// Private, so the static field holds the only instance and only one thread binds the UDP
        /// port.
        /// </summary>
        private LocatorService()
        {
            serviceLocatedThread = new Thread(new ThreadStart(this.LocatorThread));
            serviceLocatedThread.Name = "Service Locator Thread";
            // A background thread does not keep the process alive once foreground threads end.
            serviceLocatedThread.IsBackground = true;
            serviceLocatedThread.Start();
        }

        public static LocatorService GetInstance()
        {
            return singleton;
        }

        /// <summary>
        /// Sets the flag before aborting so the loop exits if it regains control; Join then blocks
        /// the caller until the thread ends and its finally block has closed the socket.
        /// </summary>
        public void Shutdown()
        {
            if (serviceLocatedThread != null)
            {
                shutdown = true;
                serviceLocatedThread.Abort();
                serviceLocatedThread.Join();
            }
        }

        // Listens for App broadcasts and sends a "Service Located" response
        public void LocatorThread()
        {
            Logger.Info("ServiceLocatorThread() starting...");
            try
            {
                // Kept for the per-request lookup of every address of this host.
                string sHostName = Dns.GetHostName();
                Logger.Info("ServiceLocatorThread() Hostname:  " + sHostName);

                // Starts as loopback and is replaced by the connect probe's result; it is used
                // only when the prefix match below ends on a loopback address.
                string address = "127.0.0.1";
                try
                {
                    // Connecting a UDP socket sends no datagram, it only makes the system choose a
                    // route, so LocalEndPoint gives the interface address that would reach the
                    // probe host; the port number does not matter for this.
                    using( Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                    {
                        socket.Connect( SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/LocatorProbeAddress", "8.8.8.8"), 65530);
                        address = (socket.LocalEndPoint as IPEndPoint).Address.ToString();
                        Logger.Debug("address: " + address);
                    }
                } catch (Exception)
                {
                    // On failure the loopback default stays in address.
                    Logger.Debug("Unable to find ipaddress via connect");
                }

                // build a locator and find the correct address and default locator string
                string locator = DetermineIPAddress() + ":" + "xxxx:" + SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/PinMD5", "4A7D1ED414474E4033AC29CCB8653D9B");

                // Listens on every interface; each Receive overwrites groupEP with the sender's
                // endpoint, which is then where the reply is sent.
                UdpClient listener = new UdpClient(16891);
                IPEndPoint groupEP = new IPEndPoint(IPAddress.Any, 16891);

                try
                {
                    while (!shutdown)
                    {
                        Logger.Debug("Waiting for broadcast");
                        byte[] bytes;
                        try
                        {
                            // Blocks until a datagram arrives.
                            bytes = listener.Receive(ref groupEP);
                        }
                        catch (SocketException se) when (se.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            // A ConnectionReset can be reported on a UDP socket after an earlier
                            // send reached a closed port; skipping it keeps one unreachable client
                            // from ending the loop, while any other exception leaves the loop and
                            // ends the thread.
                            Logger.Error("Service locator receive failed: " + se.Message);
                            continue;
                        }
                        // When this setting is false, requests are still read but dropped without
                        // a reply.
                        if (SettingsHelper.GetInstance().GetSetting("/Settings/AdvertiseServiceLocation", true))
                        {
                            // The keyword tests below run on this whole string, so they see the
                            // prefix and the sender's endpoint as well as the payload.
                            string broadcastMsg = string.Format("Received broadcast from {0} : {1}", groupEP.ToString(), Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (broadcastMsg.StartsWith("LandaRia, you listening?"))
                            {
                                broadcastMsg = broadcastMsg.Substring(0, "LandaRia, you listening?".Length);
                            }
                            else if (broadcastMsg.Contains("?"))
                            {
                                // Keeps text up to and including the first question mark, so
                                // anything after it is ignored by the keyword tests and the log;
                                // for example "...: Anuvu? extra" becomes "...: Anuvu?".
                                int index = broadcastMsg.IndexOf("?");
                                broadcastMsg = broadcastMsg.Substring(0, index + 1);
                            }
                            Logger.Debug(broadcastMsg);
                            // Replies are padded with zero bytes to at least 128 bytes.
                            int length = 128;
                            // compare the received broadcast IP with our list of addresses, detecting which ip is the proper
                            // gateway address
                            try
                            {
                                // find all addresses

                                string bestAddress = DetermineIPAddress();
                                // Leading characters the best candidate shares with the sender;
                                // starting at zero means a host address must share at least one
                                // character to replace the DetermineIPAddress result.
                                int totalMatch = 0;
                                try
                                {
                                    // If this lookup throws, the result of DetermineIPAddress
                                    // stands.
                                    IPAddress[] ipAddresses = Dns.GetHostEntry(sHostName).AddressList;
                                    foreach (IPAddress address2 in ipAddresses)
                                    {
                                        string ip = address2.ToString();
                                        string ip2 = groupEP.Address.ToString();

                                        Logger.Debug(" (" + ip + ", " + ip2 + ")");
                                        int match = 0;
                                        // Walks the host address until the first mismatch or until
                                        // the sender's string runs out, so match is the common
                                        // prefix length; strings agreeing in nine characters and
                                        // differing at the tenth give 9.
                                        foreach (char c in ip.ToCharArray())
                                        {
                                            if ((match >= ip2.Length) || (ip2[match] != ip[match])) {
                                                break;
                                            }
                                            match++;
                                        }

                                        // Strict greater-than keeps the earlier address when two
                                        // share the same prefix length.
                                        if (match > totalMatch)
                                        {
                                            bestAddress = ip;
                                            totalMatch = match;
                                        }
                                        Console.WriteLine(match.ToString() + " - " + ip);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                // if the function to detect previously found a localhost (no network, we're running on local machine)
                                // then default back to looking for the first found ip, since it will match better with
                                // most likely external broadcasters
                                if (bestAddress.StartsWith("127."))
                                {
                                    // Falls back to the connect probe's interface address, which
                                    // is itself loopback if the probe failed.
                                    bestAddress = address;
                                }

                                // check for overridden host ip.  if so just use that
                                if (Environment.GetEnvironmentVariable("HOST_IP") != null)
                                {
                                    // HOST_IP takes precedence over both the prefix match and the
                                    // probe.
                                    bestAddress = Environment.GetEnvironmentVariable("HOST_IP");
                                    Logger.Debug("Using host ip for locator (" + bestAddress + ")");
                                }
                                else
                                {
                                    Logger.Debug("address: " + bestAddress);
                                }

                                string pinMD5 = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/PinMD5", "4A7D1ED414474E4033AC29CCB8653D9B");
                                // Rebuilt per request so replies follow current settings; the
                                // default form is address, placeholder, pin hash, and the
                                // placeholder becomes the port just before sending.
                                locator = bestAddress + ":" + "xxxx:" + pinMD5;
                                // Keywords are tested in this order and the first match picks the
                                // format; Contains is case-sensitive, so "Anuvu" does not match
                                // the lowercase json or xml keywords.
                                if (broadcastMsg.Contains("where you at"))
                                {
                                    SettingsHelper settings = SettingsHelper.GetInstance();
                                    string version = settings.GetSetting("/Settings/Version/CurrentVersion", "1.0.0") + "."
                                        + settings.GetSetting("/Settings/Version/BuildDate", "200000");
                                    string priority = settings.GetSetting("/Settings/General/UiServerPriority", "1");
                                    
                                    // Gives address:xxxx:pin:version.build:priority.
                                    locator = locator + ":" + version + ":" + priority;
                                }
                                else if (broadcastMsg.Contains("landaria-json"))
                                {
                                    // The JSON and XML forms carry the port themselves rather than
                                    // the placeholder.
                                    locator = this.GetLocatorJson(bestAddress, pinMD5);
                                }
                                else if (broadcastMsg.Contains("anuvu-json"))
                                {
                                    locator = this.GetLocatorJson(bestAddress, pinMD5);
                                }
                                else if (broadcastMsg.Contains("landaria-xml"))
                                {
                                    locator = GetLocatorXML(bestAddress, pinMD5);
                                }
                                else if (broadcastMsg.Contains("anuvu-xml"))
                                {
                                    locator = GetLocatorXML(bestAddress, pinMD5);
                                }
                                else if (broadcastMsg.Contains("Anuvu"))
                                {
                                    // given server isn't named, use the server settings
                                    // (again, deprecated, but maintaining backwards compatibility)
                                    string name = bestAddress;
                                    string setServerName = SettingsHelper.GetInstance().GetSetting("/Settings/General/ServerName", "Default");
                                    // Compared case-insensitively with "default", so any casing of
                                    // it leaves the address as the name.
                                    if (setServerName.ToLower() != "default")
                                    {
                                        name = setServerName;
                                    }
                                    locator = locator + ":" + name;
                                }
                            }
                            catch (Exception ex)
                            {
                                // If anything above throws, locator keeps its value from the
                                // previous request, or the initial one, and that is still sent.
                                Logger.Error("Unexpected error getting IP address: " + ex.ToString());
                            }
                            if (locator.Length > 128)
                            {
                                // The extra byte leaves one trailing zero after a long reply; the
                                // size comes from locator before the port replaces the
                                // placeholder.
                                length = locator.Length + 1;
                            }

                            string str = locator.Replace(":xxxx:",
                                ":" + SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Port", 8866) + ":");
                            byte[] sendBytes = new byte[length];
                            for (int i = 0; i < str.Length; ++i)
                            {
                                // Each char is cast to a byte, keeping only its low eight bits;
                                // unused buffer bytes stay zero.
                                sendBytes[i] = (byte)str[i];
                            }
                            // Sent to the endpoint the request came from, not to a broadcast
                            // address.
                            listener.Send(sendBytes, sendBytes.Length, groupEP);
                        }
                        else
                        {
                            Logger.Debug("Ignored ServiceLocator request. Currently running in client mode.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Ends the loop; the finally block closes the socket so the port is released.
                    Console.WriteLine(ex.ToString());
                }
                finally
                {
                    listener.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in service locator thread: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns address:port for this server without the discovery exchange; if anything throws,
        /// such as Contains on a null address from DetermineIPAddress, the fixed fallback at the
        /// end is returned.
        /// </summary>
        public static string GetLocator()
        {
            // retrieve local ip address
            try
            {
                string bestIP = singleton.DetermineIPAddress();

                // DetermineIPAddress already returns HOST_IP when it is set, so this repeats that
                // choice and adds a log line.
                if (Environment.GetEnvironmentVariable("HOST_IP") != null)
                {
                    bestIP = Environment.GetEnvironmentVariable("HOST_IP");
                    Logger.Debug("Using host ip for locator (" + bestIP + ")");
                }
                // Any colon marks an IPv6 literal; brackets keep the appended port separable,
                // giving [address]:port.
                if (bestIP.Contains(":")) {
                    // ipv6 must be surrounded with brackets
                    bestIP = "[" + bestIP + "]";
                }
                return bestIP + ":" +
                    SettingsHelper.GetInstance().GetSetting(
                    "/Settings/WebServer/Port", 8866);
            }
            catch (Exception)
            {
            }
            return "192.168.1.25:8866";
        }

        /// <summary>
        /// Builds the XML reply by string concatenation; name defaults to address:port unless
        /// ServerName is set to something other than "default" in any casing, and values are
        /// inserted as they are.
        /// </summary>
        private string GetLocatorXML(string bestAddress, string pinMD5)
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            int port = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Port", 8866);
            string name = bestAddress + ":" + port.ToString();
            // if server name setting is set, override the name
            string serverName = SettingsHelper.GetInstance().GetSetting("/Settings/General/ServerName", "default");
            if (serverName.ToLower() != "default")
            {
                name = serverName;
            }
            string version = settings.GetSetting("/Settings/Version/CurrentVersion", "1.0.0") + "."
                    + settings.GetSetting("/Settings/Version/BuildDate", "200000");
            string priority = settings.GetSetting("/Settings/General/UiServerPriority", "1");
            string response = "";
            response = response + "<landaria>\n" +
                "  <name>" + name + "</name>\n" +
                "  <address>" + bestAddress + "</address>\n" +
                "  <port>" + port.ToString() + "</port>\n" +
                "  <version>" + version + "</version>\n" +
                "  <priority>" + priority + "</priority>\n" +
                "  <pin_md5>" + pinMD5 + "</pin_md5>\n" +
                "</landaria>\n";
            return response;

        }

        /// <summary>
        /// Same fields as the XML form; Json.NET uses the anonymous object's property names as
        /// keys, so port is written as a number and the rest as strings.
        /// </summary>
        private string GetLocatorJson(string bestAddress, string pinMD5)
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            int port = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Port", 8866);
            string name = bestAddress + ":" + port.ToString();
            // if server name setting is set, override the name
            string serverName = SettingsHelper.GetInstance().GetSetting("/Settings/General/ServerName", "default");
            if (serverName.ToLower() != "default")
            {
                name = serverName;
            }
            string response = JsonConvert.SerializeObject(new
            {
                name = name,
                address = bestAddress,
                port = port,
                pin_md5 = pinMD5,
                version = settings.GetSetting("/Settings/Version/CurrentVersion", "1.0.0") + "." + settings.GetSetting("/Settings/Version/BuildDate", "200000"),
                priority = settings.GetSetting("/Settings/General/UiServerPriority", "1")
            });
            return response;
        }

        /// <summary>
        /// Returns HOST_IP if set; otherwise the last address DNS lists for this host, which may be
        /// IPv6; otherwise the last IPv4 unicast address on any up, non-loopback interface; null if
        /// all three yield nothing.
        /// </summary>
        private string DetermineIPAddress()
        {
            string address = null;

            // check for overridden host ip.  if so just use that
            if (Environment.GetEnvironmentVariable("HOST_IP") != null)
            {
                return Environment.GetEnvironmentVariable("HOST_IP");
            }
            try
            {
                IPAddress[] ipAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

                // just take the last one
                foreach (IPAddress ipaddress in ipAddresses)
                {
                    // Overwritten on each pass, leaving the last entry; an empty list leaves null
                    // and triggers the interface scan.
                    address = ipaddress.ToString();
                }
            }
            catch (Exception)
            {
                // ignore
            }

            // try other mechanism if not found
            if (address == null)
            {
                try
                {
                    NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface networkInterface in networkInterfaces)
                    {
                        // Skipping interfaces that are down or loopback keeps the loopback address
                        // out of this fallback.
                        if ((networkInterface.OperationalStatus == OperationalStatus.Up) &&
                             (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                        {
                            foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                            {
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    Logger.Debug(string.Format("Local IP Address: {0}", ip.Address));
                                    address = ip.Address.ToString();
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }
            return address;
        }
    }
}
