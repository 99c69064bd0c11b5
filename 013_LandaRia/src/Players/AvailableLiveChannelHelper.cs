/*
 * Works out which TV channels a live TV session can tune to, given what the server's capture
 * devices are already doing. The server status XML is fetched, the caller's own LiveTV entry is
 * cut out, and each device is condensed into a text summary of its recordings and other live
 * sessions. If the summary matches the previous call's, the list cached in the static fields is
 * returned. Otherwise the list is rebuilt device by device when any device is busy, and is every
 * channel when none is. Any exception is swallowed, and whatever list was current at that point is
 * returned.
 */
using NorveRix;
using System.Xml;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalneNia;
using TalneNia.Visible;

namespace LandaRia.Players
{
    public class AvailableLiveChannelHelper
    {
        /// <summary>
        /// Summary text from the previous call that reached the caching step; an identical summary
        /// next time returns lastChannelList without rebuilding it. Both fields are static, so
        /// every caller shares the cache.
        /// </summary>
        static string lastServerStatusXml;
        static List<Channel> lastChannelList;

        /// <summary>
        /// Returns the tunable channels. reloaded becomes true once a fresh summary was computed,
        /// i.e. no cache hit; reducedList becomes true once device activity forced the per-device
        /// list. A handle of 0 means there is no existing session to exclude.
        /// </summary>
        public static List<Channel> GetAvailableChannels(int existingHandle, out bool reloaded, out bool reducedList)
        {
            // Assigned first because every exit, including the cache hit and the swallowed
            // exception, must leave both outs set.
            reloaded = false;
            reducedList = false;

            // Default to no filtering - all channels
            List<Channel> returnChannels = Channel.LoadAll();

            // Use filterinformation from existing live TV session to filter the available channel list
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // A null resolver keeps LoadXml from fetching any external resource the status
                // text refers to.
                xmlDocument.XmlResolver = null;
                string serverStatus = ScheduleHelperFactory.GetScheduleHelper().GetServerStatus();

                // Remove matching ourselves we're listing in "Device in use' - makes custom device controlling easier
                if (existingHandle != 0)
                {
                    // Handles are matched as uppercase hex without a prefix, e.g. handle 0x50003
                    // gives <LiveTV handle="50003".
                    string ourEntry = "<LiveTV handle=\"" + existingHandle.ToString("X") + "\"";
                    if (serverStatus.Contains(ourEntry))
                    {
                        // Splices out our entry by keeping the text before it and resuming after
                        // the first </LiveTV> that follows, e.g. "A<LiveTV handle="5">x</LiveTV>B"
                        // becomes "AB".
                        int tmpOffset = serverStatus.IndexOf(ourEntry);
                        string temp1 = serverStatus.Substring(0, tmpOffset);
                        serverStatus = serverStatus.Substring(tmpOffset);

                        string endSegment = "</LiveTV>";
                        temp1 += serverStatus.Substring(serverStatus.IndexOf(endSegment) + endSegment.Length);
                        serverStatus = temp1;
                    }
                }

                // Builds one block per device: "CaptureSource:<oid>", then the inner XML of each
                // Recording and each other LiveTV entry on its own line, then a blank line. The
                // cache compares this summary, not the raw XML.
                string fragment = "";

                xmlDocument.LoadXml(serverStatus);
                XmlNodeList nl = xmlDocument.SelectNodes("/Status/Device");
                foreach (XmlNode devNode in nl)
                {
                    // int.Parse throws on a missing or non-numeric oid; the catch below then
                    // returns the unfiltered list.
                    int captureSourceOID = int.Parse(devNode.Attributes["oid"].InnerText);
                    fragment += "CaptureSource:" + captureSourceOID;

                    foreach (XmlNode recNode in devNode.SelectNodes("Recording"))
                    {
                        fragment += Environment.NewLine + recNode.InnerXml;
                    }

                    foreach (XmlNode tvNode in devNode.SelectNodes("LiveTV"))
                    {
                        // compare value of handle against handle parameter
                        if (existingHandle == 0 || tvNode.Attributes["handle"].InnerText != existingHandle.ToString("X"))
                        {
                            // Element-level repeat of the textual removal above, so our own
                            // session never counts as device activity.
                            fragment += Environment.NewLine + tvNode.InnerXml;
                        }
                    }

                    fragment += Environment.NewLine + Environment.NewLine;
                    // Overwritten with the running summary on each pass, so after the loop it
                    // covers all devices; with no Device elements it keeps the spliced raw XML.
                    serverStatus = fragment;
                }

                // If reloading then server tells us again which channels are available.
                if (serverStatus == lastServerStatusXml)
                {
                    // Cache hit: returns the same list object as before, with reloaded and
                    // reducedList still false.
                    return lastChannelList;
                }
                reloaded = true;

                // The bits above the low 16 of the handle are used as our capture source OID, e.g.
                // 0x50003 >> 16 = 5.
                int ourCardOID = existingHandle >> 16;
                bool mustUseAvailableChannelList = false;
                // Looks for any device with a Recording or LiveTV child, and the first one found
                // forces the reduced list. Because our own LiveTV element was removed, our card
                // counts only when it has recordings or other live sessions.
                foreach (XmlNode XN in nl)
                {
                    int captureSourceOID = int.Parse(XN.Attributes["oid"].InnerText);
                    if (captureSourceOID == ourCardOID)
                    {
                        XmlNodeList tmpList = XN.SelectNodes("Recording");
                        if (tmpList.Count <= 0 && XN.SelectSingleNode("LiveTV") == null)
                        {
                            continue;
                        }
                    }
                    else if (XN.SelectSingleNode("Recording") == null && XN.SelectSingleNode("LiveTV") == null)
                    {
                        continue;
                    }
                    mustUseAvailableChannelList = true;
                    break;
                }

                if (mustUseAvailableChannelList)
                {
                    reducedList = true;
                    // Keyed by channel OID, so a channel offered by several devices appears once
                    // and the result comes out in ascending OID order.
                    SortedDictionary<int, Channel> availableChannels = new SortedDictionary<int, Channel>();
                    List<CaptureSource> captureSources = CaptureSource.LoadAll();
                    Dictionary<int, CaptureSource> captureSourceDict = new Dictionary<int,CaptureSource>();
                    foreach (CaptureSource captureSource in captureSources)
                    {
                        // If two capture sources share an OID, the later one wins.
                        captureSourceDict[captureSource.OID] = captureSource;
                    }

                    foreach (XmlNode XN in nl)
                    {
                        int captureSourceOID = int.Parse(XN.Attributes["oid"].InnerText);

                        // A device oid with no matching capture source throws
                        // KeyNotFoundException, which lands in the catch below.
                        if (!captureSourceDict[captureSourceOID].Present || !captureSourceDict[captureSourceOID].Enabled)
                        {
                            // Skip capture sources that are missing or disabled
                            continue;
                        }

                        if (captureSourceOID == ourCardOID)
                        {
                            // Our card is busy with recordings or other live sessions, so only the
                            // channels the server still reports as available on it are added.
                            if ((XN.SelectNodes("Recording").Count > 0) || (XN.SelectNodes("LiveTV").Count > 0))
                            {
                                string availableChannelList = ScheduleHelperFactory.GetScheduleHelper().GetMultiAvailable(captureSourceOID);
                                // A null reply adds nothing for this device.
                                if (availableChannelList != null)
                                {
                                    XmlDocument availableDocument = new XmlDocument();
                                    availableDocument.XmlResolver = null;
                                    availableDocument.LoadXml(availableChannelList);
                                    XmlNodeList availableNodes = availableDocument.SelectNodes("/Available/ChannelOID");
                                    foreach (XmlNode channelOIDXN in availableNodes)
                                    {
                                        int channelOID = int.Parse(channelOIDXN.InnerText);
                                        // The first Channel loaded for an OID is kept; later
                                        // devices do not reload it.
                                        if (!availableChannels.ContainsKey(channelOID))
                                        {
                                            availableChannels[channelOID] = Channel.LoadByOID(channelOID);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Idle card: every channel configured for it is added, replacing
                                // any entry already stored for the same OID.
                                List<Channel> availableChannelList = Channel.LoadForCaptureSource(captureSourceOID);

                                foreach (Channel channel in availableChannelList)
                                {
                                    availableChannels[channel.OID] = channel;
                                }
                            }
                        }
                        else if (XN.SelectSingleNode("Recording") != null || XN.SelectSingleNode("LiveTV") != null)
                        {
                            // Another busy device gets the same server query as our busy card.
                            string availableChannelList = ScheduleHelperFactory.GetScheduleHelper().GetMultiAvailable(captureSourceOID);
                            if (availableChannelList != null)
                            {
                                XmlDocument availableDocument = new XmlDocument();
                                availableDocument.XmlResolver = null;
                                availableDocument.LoadXml(availableChannelList);
                                XmlNodeList availableNodes = availableDocument.SelectNodes("/Available/ChannelOID");
                                foreach (XmlNode channelOIDXN in availableNodes)
                                {
                                    int channelOID = int.Parse(channelOIDXN.InnerText);
                                    if (!availableChannels.ContainsKey(channelOID))
                                    {
                                        availableChannels[channelOID] = Channel.LoadByOID(channelOID);
                                    }
                                }
                            }
                        }
                        else
                        {
                            List<Channel> availableChannelList = Channel.LoadForCaptureSource(captureSourceOID);

                            foreach (Channel channel in availableChannelList)
                            {
                                availableChannels[channel.OID] = channel;
                            }
                        }
                    }
                    
                    // SortedDictionary keys enumerate in ascending order, e.g. OIDs collected as
                    // 7, 3, 12 come out as 3, 7, 12.
                    returnChannels = new List<Channel>();

                    foreach (int channelOID in availableChannels.Keys)
                    {
                        returnChannels.Add(availableChannels[channelOID]);
                    }
                }
                // The cache is written only after a build completes, keyed by the summary text.
                lastChannelList = returnChannels;
                lastServerStatusXml = serverStatus;
            }
            catch (Exception)
            {
            }
            // After a swallowed exception this is the LoadAll list, unless the reduced list had
            // already been assigned.
            return returnChannels;
        }
    }
}
