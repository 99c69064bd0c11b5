/*
 * Steps a capture device through the transponder entries listed in INI tuning files, one entry at
 * a time, and turns the service tables the device reports into Channel objects. StartScan queues
 * the files (one per configured LNB for DVB-S, one otherwise), opens the first, and starts a
 * stream on its first entry. CheckForChannels is polled repeatedly: it waits for the tuner to
 * settle, parses any SDT metadata into channels, then retunes to the next entry or the next queued
 * file, and marks the scan complete when none remain. GetTuningString reads the current entry
 * through the shared iniReader, transponderIndex and currentLNB, builds the tuning XML for each
 * stream or channel, and updates the status text that GetStatusDescription returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Timers;
using Org.Mentalis.Files;
using System.IO;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// Holds the position of one scan across polls: which file and entry is tuned, when it was
	/// tuned, and which services have already been turned into channels.
	/// </summary>
	public class DigitalScanningController : IChannelScanner
	{
		/// <summary>
		/// Keyed by "sid:onid:tsid" for DVB standards, or by the whole tuning string for QAM and
		/// ATSC. It is never cleared, so a service met again in a later scan on the same instance
		/// takes the existing-channel path.
		/// </summary>
		Dictionary<string, Channel> channelHash = new Dictionary<string, Channel>();
		Dictionary<string, string> discoveredNames = new Dictionary<string, string>();
		/// <summary>
		/// Filled from /sdt/lcn elements, where a later value for the same key overwrites an
		/// earlier one; it is kept across scans.
		/// </summary>
		Dictionary<string, int> knownLCNs = new Dictionary<string, int>();
		/// <summary>
		/// Parallel to iniLNBs: both queues are always enqueued and dequeued together, so each file
		/// stays paired with its LNB index.
		/// </summary>
		Queue<string> iniFiles = new Queue<string>();
		/// <summary>
		/// Milliseconds after tuning after which the current entry is processed even if no metadata
		/// has arrived.
		/// </summary>
		int scanningTime = 5000;
		/// <summary>
		/// Milliseconds after tuning during which CheckForChannels returns at once, giving the
		/// tuner time to lock.
		/// </summary>
		int dropTime = 1000;
		Queue<int> iniLNBs = new Queue<int>();

		DigitalRecorder digitalRecorder;
		IniReader iniReader;
		/// <summary>
		/// Entry count read from key "0" of the DVB section; transponderIndex is the 1-based key of
		/// the entry being tuned.
		/// </summary>
		int transponderCount;
		int transponderIndex;
		string lastXml = "";
		DateTime tunedSince;
		bool scanning;
		int channelIndex;
		int nextChannelNumber;
		string status = "";
		/// <summary>
		/// Used only while scanOffsets is true: cycles 0, -1, +1 so one DVB-T entry is retried with
		/// its frequency shifted down and then up.
		/// </summary>
		int offset = 0;
		bool scanOffsets = false;
		int currentLNB;
		bool scanComplete;
		/// <summary>
		/// Handle of the running scan stream; 0 means no stream was started.
		/// </summary>
		int streamHandle;
		/// <summary>
		/// When set, each new service's EPG block with its tuning XML is written here.
		/// </summary>
		StreamWriter lastScanWriter;

		public DigitalScanningController(DigitalRecorder digitalRecorder)
		{
			this.digitalRecorder = digitalRecorder;
		}

		/// <summary>
		/// Resets the completion flag, rebuilds the file queues, opens the first file and streams
		/// its first entry. Returns false only when StartStream returns handle 0, with reason set
		/// by the recorder; with no queued file or a zero entry count it returns true without
		/// starting a stream.
		/// </summary>
		public bool StartScan(out string reason)
		{
			reason = "";

			scanComplete = false;
			discoveredNames = new Dictionary<string, string>();

			iniFiles.Clear();
			iniLNBs.Clear();
			// For DVB-S one file is queued per DiSEqC index that has an INI file. Example: DiSEqC
			// 2 with only LNB 1 configured queues that one file, paired with LNB index 1.
			if (digitalRecorder.DeviceStandard == "DVB-S")
			{
				for (int i = 0; i < digitalRecorder.DiSEqC; i++)
				{
					if (digitalRecorder.LNBs[i].iniFile != "")
					{
						iniFiles.Enqueue(digitalRecorder.LNBs[i].iniFile);
						iniLNBs.Enqueue(i);
					}
				}
			}
			else
			{
				// An empty IniFile is given a default path for DVB-T, ATSC or QAM and written back
				// to the recorder, so later scans reuse it.
				if (digitalRecorder.IniFile == "")
				{
					if(digitalRecorder.DeviceStandard == "DVB-T")
					{
						digitalRecorder.IniFile = SettingsHelper.GetInstance().GetDataDirectory()
							+ "tuning\\DVB-T\\All Countries - All Regions.ini";
					}
					else if(digitalRecorder.DeviceStandard == "ATSC")
					{
						digitalRecorder.IniFile = SettingsHelper.GetInstance().GetDataDirectory()
							+ "tuning\\ATSC\\ATSC.ini";
					}
					else if(digitalRecorder.DeviceStandard == "QAM")
					{
						digitalRecorder.IniFile = SettingsHelper.GetInstance().GetDataDirectory()
							+ "tuning\\QAM\\qam.ini";
					}
				}
				iniFiles.Enqueue(digitalRecorder.IniFile);
				iniLNBs.Enqueue(0);
			}

			if (iniFiles.Count > 0)
			{
				iniReader = new IniReader(iniFiles.Dequeue());
				currentLNB = iniLNBs.Dequeue();
				scanning = true;
				// A missing count key reads as 0, in which case no stream is started here.
				transponderCount = iniReader.ReadInteger("DVB", "0", 0);

				if (transponderCount > 0)
				{
					transponderIndex = 1;
					string tuningData = iniReader.ReadString("DVB", "1");
					string[] tuningParts = tuningData.Split(',');

					// GetTuningString reads entry transponderIndex, so the index must be set to 1
					// before this call; all-zero ids give a tuning string with only the type and
					// locator.
					string tuningString = GetTuningString(0, 0, 0, 0, 0, 0, false);

					ChannelMapping channelMapping = new ChannelMapping(digitalRecorder.CaptureSourceOID, 0, tuningString, 1);

					if (channelMapping != null)
					{
						streamHandle = digitalRecorder.StartStream(channelMapping, "c:\\nowhere\\scan.ts", out reason);

						if (streamHandle == 0)
							return false;
					}

					// Starts the clocks that dropTime and scanningTime are measured against.
					tunedSince = DateTime.Now;
					channelIndex = 0;
				}
			}

			return true;
		}

		public void StopScan()
		{
			if (digitalRecorder != null)
			{
				digitalRecorder.StopAllStreams();
			}

			scanComplete = true;
		}

		public bool IsScanComplete()
		{
			return scanComplete;
		}

		public Dictionary<string, int> GetKnownLCNs()
		{
			return knownLCNs;
		}

		/// <summary>
		/// Handles at most one entry per call. Returns the channels added or re-saved during this
		/// call; any exception is logged and the list built so far is returned.
		/// </summary>
		public List<Channel> CheckForChannels()
		{
			List<Channel> addedChannels = new List<Channel>();

			try
			{
				if (tunedSince.AddMilliseconds(dropTime) > DateTime.Now)
					return addedChannels;

				if (!scanning)
				{
					Logger.Debug("not scanning...");
					return addedChannels;
				}

				string metadata = null;

				metadata = digitalRecorder.GetStreamMetadata();

				// For QAM the PMT-derived metadata replaces the stream metadata.
				if (digitalRecorder.DeviceStandard == "QAM")
				{
					metadata = digitalRecorder.GetStreamMetadataFromPMT();
				}
					
				// The entry is processed once metadata longer than 5 characters arrives or
				// scanningTime has passed. Example with defaults: a call 3000 ms after tuning with
				// no metadata returns empty; one at 5001 ms goes on.
				if (tunedSince.AddMilliseconds(scanningTime) < DateTime.Now || (metadata != null && metadata.Length > 5))
				{
					// Any failure while reading device status is ignored so it cannot stop the
					// scan.
					try
					{
						XmlDocument doc = new XmlDocument();
						string status = digitalRecorder.GetStatus();
						doc.LoadXml(status);
						XmlNodeList nl = doc.SelectNodes("Device");

						foreach (XmlNode n in nl)
						{
							string identifier = n.Attributes["identifier"].InnerText;

							if (n.Attributes["quality"] != null)
							{
								string quality = "Quality=" + n.Attributes["quality"].InnerText + "%";
							}
						}
					}
					catch (Exception) { }

					// On timeout with no stream metadata, the PMT is tried as a last source.
					if (tunedSince.AddMilliseconds(scanningTime) < DateTime.Now)
					{
						if (metadata == null || metadata == "")
						{
							metadata = digitalRecorder.GetStreamMetadataFromPMT();
						}
					}
			
					// Set only when the metadata has an /sdt root; it decides below whether offset
					// retries are needed.
					bool foundSIT = false;

					if (metadata != null && metadata.Length > 5)
					{
						// Bare ampersands in service names would make LoadXml fail. This also
						// double-escapes any "&amp;" that is already present.
						metadata = metadata.Replace("&", "&amp;");
						Logger.Info("Metadata:\r\n" + metadata);

						XmlDocument document = new XmlDocument();

						try
						{
							document.LoadXml(metadata);
							// Remembers the last metadata that parsed as XML.
							lastXml = metadata;

							if (document.SelectSingleNode("/sdt") != null)
							{
								// ParseInt accepts "0x" hex or decimal text.
								int onid = ParseInt(document.SelectSingleNode("/sdt/onid").InnerText);
								int tsid = ParseInt(document.SelectSingleNode("/sdt/tsid").InnerText);

								foundSIT = true;

								XmlNodeList services = document.SelectNodes("/sdt/service");

								foreach (XmlNode service in services)
								{
									int sid = ParseInt(service.SelectSingleNode("service_id").InnerText);
									string name = "";

									if (service.SelectSingleNode("service_name") != null
										&& service.SelectSingleNode("service_name").InnerText != "")
									{
										name = service.SelectSingleNode("service_name").InnerText;
										Logger.Debug(" - found '" + name + "'");
									}
									else
									{
										name = GetUnknownName(sid);
										Logger.Debug(" - found '" + name + "' (*)");
									}

									string provider = "";

									if (service.SelectSingleNode("service_provider_name") != null
										&& service.SelectSingleNode("service_provider_name").InnerText != "")
									{
										provider = service.SelectSingleNode("service_provider_name").InnerText;
									}

									// A missing service_id or running_status element throws here,
									// and the outer catch ends the handling of the remaining
									// services of this metadata.
									int status = ParseInt(service.SelectSingleNode("running_status").InnerText);

									// Services without a service_type element are skipped
									// entirely.
									if (service.SelectSingleNode("service_type") != null)
									{
										int serviceType = ParseInt(service.SelectSingleNode("service_type").InnerText);

										bool encrypted = false;
										string encryptedText = "";

										if (service.SelectSingleNode("encrypted") != null)
										{
											encryptedText = " (encrypted)";
											encrypted = true;
										}

										if (serviceType == 130)
											serviceType = 1;

										int major = 0;
										int minor = 0;

										// When major is present, minor must also be present and
										// decimal, or parsing throws.
										if (service.SelectSingleNode("major") != null)
										{
											major = int.Parse(service.SelectSingleNode("major").InnerText);
											minor = int.Parse(service.SelectSingleNode("minor").InnerText);
										}

										// Building this string also overwrites the scan status
										// text.
										string tuningString = GetTuningString(0, 0, sid, onid, tsid, serviceType, major, minor, encrypted);

										// The key orders ids sid:onid:tsid, while the EPG mapping
										// below uses sid:tsid:onid.
										string key = sid + ":" + onid + ":" + tsid;

										// For QAM and ATSC the full tuning string is the key, so
										// one service id on two physical channels gives two
										// channels; type 0 becomes 1 so it counts as MPEG2 SD.
										if (digitalRecorder.DeviceStandard == "QAM" || digitalRecorder.DeviceStandard == "ATSC")
										{
											key = tuningString;

											if (serviceType == 0)
												serviceType = 1;
										}


										if(serviceType == 0x86) //0x86 = H.264 HD
											serviceType = 0x19;

										// Types not listed leave this empty; such services are
										// still written to lastScanWriter but are neither returned
										// nor stored, so they are met as new each time.
										string serviceTypeString = "";
										
										if (serviceType == 1) serviceTypeString = "MPEG2 SD";
										else if (serviceType == 2) serviceTypeString = "Digital Radio";
										else if (serviceType == 10) serviceTypeString = "Digital Radio (AAC)";
										else if (serviceType == 17) serviceTypeString = "MPEG2 HD";
										else if (serviceType == 22) serviceTypeString = "H.264 SD";
										else if (serviceType == 25) serviceTypeString = "H.264 HD";
										else if (serviceType == 31) serviceTypeString = "HEVC";
											

										if (!channelHash.ContainsKey(key))
										{
											ChannelMapping cm = new ChannelMapping(digitalRecorder.CaptureSourceOID,
												0, tuningString, serviceType);

											Channel channel = new Channel();

											channel.Name = name;
											// Example: with nextChannelNumber 7 and major 5,
											// Number becomes 5, yet the counter still advances to
											// 8 for a listed type.
											channel.Number = nextChannelNumber;

											if (major != 0)
												channel.Number = major;

											channel.Minor = minor;
											channel.SetChannelMapping(digitalRecorder.CaptureSourceOID, cm);

											string tx = sid + ":" + tsid + ":" + onid;

											if (name != "")
											{
												tx += " " + name;
											}

											string epgXml = "";
											epgXml += "<epg>\r\n";
											epgXml += "  <source>DVB/ATSC EPG</source>\r\n";
											epgXml += "  <capture_source>" + digitalRecorder.CaptureSourceOID + "</capture_source>\r\n";
											// Escape keeps a service name with markup characters
											// from breaking the EPG XML.
											epgXml += "  <readable_source>" + System.Security.SecurityElement.Escape(tx) + "</readable_source>\r\n";
											epgXml += "  <mapping>" + sid + ":" + tsid + ":" + onid + "</mapping>\r\n";
											epgXml += "</epg>\r\n";

											channel.EPGSource = "DVB/ATSC EPG";
											channel.EPGMapping = epgXml;

											// Same block as epgXml, with the service's tuning XML
											// nested inside the epg element.
											string tx2 = "";
											tx2 += "<epg>\r\n";
											tx2 += "  <source>DVB/ATSC EPG</source>\r\n";
											tx2 += "  <capture_source>" + digitalRecorder.CaptureSourceOID + "</capture_source>\r\n";
											tx2 += "  <readable_source>" + System.Security.SecurityElement.Escape(tx) + "</readable_source>\r\n";
											tx2 += "  <mapping>" + sid + ":" + tsid + ":" + onid + "</mapping>\r\n";
											tx2 += tuningString;
											tx2 += "</epg>\r\n";

											if (lastScanWriter != null)
											{
												lastScanWriter.WriteLine(tx2);
											}

											// Only listed types advance the number counter, get
											// groups, are stored in channelHash and returned.
											if (serviceTypeString != "")
											{
												nextChannelNumber++;

												if (service.SelectSingleNode("major") != null)
												{
													encryptedText += " " + service.SelectSingleNode("major").InnerText
														+ "." + service.SelectSingleNode("minor").InnerText;
												}

												string name2 = channel.Name;
												string mapping = cm.TSID + ":" + cm.SID;

												
												channel.Groups = GetDefaultGroups();

												addedChannels.Add(channel);
												channelHash[key] = channel;
												channelIndex++;
											}
										}
										else
										{
											// A known key is only re-saved when the channel has a
											// non-zero OID; its mapping for this capture source is
											// replaced with the new tuning string and it is
											// returned again.
											Channel channel = channelHash[key];

											if (channel.OID != 0)
											{
												string existingTuning = channel.GetChannelMapping(digitalRecorder.CaptureSourceOID).tuning;

												ChannelMapping cm = new ChannelMapping(digitalRecorder.CaptureSourceOID,
													0, tuningString, serviceType);

												channel.SetChannelMapping(digitalRecorder.CaptureSourceOID, cm);

												channel.Save();
												addedChannels.Add(channel);
											}
										}
									}
								}

								try
								{
									// LCNs are parsed in their own try so a bad entry only logs
									// and leaves the channels already found in place.
									XmlNodeList lcns = document.SelectNodes("/sdt/lcn");

									foreach ( XmlNode n in lcns)
									{
										string key = n.Attributes["key"].InnerText;
										int number = int.Parse(n.Attributes["number"].InnerText);

										knownLCNs[key] = number;
									}
								}
								catch (Exception ex)
								{
									Logger.Error("Unexpected error handling discovered LCN: " + ex.ToString());
								}
							}
						}
						catch (Exception ex2)
						{
							Logger.Error(ex2.Message + ":\r\n" + metadata);
						}
					}

					// Example with scanOffsets: no SDT at offset 0 retries the same entry at -1,
					// then at +1, then moves on with offset 0; an SDT at any offset resets it and
					// moves on.
					bool adjustTransponder = true;

					if (scanOffsets)
					{
						if (foundSIT)
						{
							offset = 0;
						}
						else
						{
							adjustTransponder = false;

							if (offset == 0)
							{
								offset = -1;
							}
							else if (offset == -1)
							{
								offset = 1;
							}
							else
							{
								offset = 0;
								adjustTransponder = true;
							}
						}
					}


					if(adjustTransponder)
					{
						// Once the index passes the count and another file is queued, the next
						// file and its LNB are opened and counting restarts at 1.
						transponderIndex++;

						if (transponderIndex > transponderCount && iniFiles.Count > 0)
						{
							iniReader = new IniReader(iniFiles.Dequeue());
							currentLNB = iniLNBs.Dequeue();

							scanning = true;
							transponderCount = iniReader.ReadInteger("DVB", "0", 0);

							if (transponderCount > 0)
							{
								transponderIndex = 1;
							}
						}
					}

					// The new stream is started before the old handle is stopped, and the reason
					// from StartStream is not used.
					if (transponderIndex <= transponderCount)
					{
						// start stream on next tuning

						string tuningString = GetTuningString(0, 0, 0, 0, 0, 0, false);

						ChannelMapping channelMapping = new ChannelMapping(digitalRecorder.CaptureSourceOID, 0, tuningString, 1);

						int oldHandle = streamHandle;

						string reason;

						if (channelMapping != null)
						{
							streamHandle = digitalRecorder.StartStream(channelMapping, "c:\\nowhere\\null.ts", out reason);
						}

						
						if (oldHandle != 0)
						{
							digitalRecorder.StopStream(oldHandle);
						}

						tunedSince = DateTime.Now;
					}
					else
					{
						// Reached when no entries remain; streams are stopped and any error from
						// stopping is ignored.
						scanComplete = true;
						status = "Scan complete";
						scanning = false;

						try
						{
							if (digitalRecorder != null)
							{
								digitalRecorder.StopAllStreams();
							}
						}
						catch (Exception) { }
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error in timer_tick: " + ex.ToString());
			}

			return addedChannels;
		}

		public string GetStatusDescription()
		{
			return status;
		}


		/// <summary>
		/// Example: "0x1F" gives 31; any other text goes to int.Parse, which throws on bad input.
		/// </summary>
		private int ParseInt(string val)
		{
			if (val.StartsWith("0x"))
				return Convert.ToInt32(val, 16);

			return int.Parse(val);
		}

		private string GetTuningString(int frequency, int bandwidth, int sid, int onid, int tsid, int serviceType, bool encrypted)
		{
			return GetTuningString(frequency, bandwidth, sid, onid, tsid, serviceType, 0, 0, encrypted);
		}

		/// <summary>
		/// Entry fields by position: DVB-T frequency at 1 and bandwidth at 4; DVB-S and SAT&gt;IP
		/// frequency, polarity, symbol rate and FEC at 0 to 3; DVB-C frequency, symbol rate,
		/// modulation, bandwidth at 1 to 4; ATSC and QAM physical channel at 0. Passed frequency
		/// and bandwidth are overwritten for DVB-T and DVB-C.
		/// </summary>
		private string GetTuningString(int frequency, int bandwidth, int sid, int onid, int tsid, int serviceType, int major, int minor, bool encrypted)
		{
			string tuningString = "";

			tuningString += "<tuning>\r\n";
			// Removing '>' keeps a standard such as "SAT>IP" from breaking the element.
			tuningString += "  <type>" + digitalRecorder.DeviceStandard.Replace(">", "") + "</type>\r\n";

			string status = "";

			if (digitalRecorder.DeviceStandard == "DVB-T")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());
				string[] tuningParts = tuningData.Split(',');
				frequency = int.Parse(tuningParts[1]);
				bandwidth = int.Parse(tuningParts[4]);

				string offsetDescription = "";

				// Example: bandwidth 8, offset -1 and frequency 474000 give 473834 and status
				// suffix ".."; other bandwidths keep the frequency unchanged.
				if (scanOffsets)
				{
					offsetDescription = ".";		

					if (offset < 0)
					{
						offsetDescription = "..";
						if (bandwidth == 7)
						{
							frequency -= 125;
						}
						else if (bandwidth == 8)
						{
							frequency -= 166;
						}
					}
					else if (offset > 0)
					{
						offsetDescription = "...";
						if (bandwidth == 7)
						{
							frequency += 125;
						}
						else if (bandwidth == 8)
						{
							frequency += 166;
						}
					}
				}

				tuningString += "  <locator>\r\n";
				// Zero values are left out of the DVB-T locator.
				if(frequency != 0)
					tuningString += "    <frequency>" + frequency + "</frequency>\r\n";
				if (bandwidth != 0)
					tuningString += "    <bandwidth>" + bandwidth + "</bandwidth>\r\n";
				tuningString += "  </locator>\r\n";

				status = "Scanning: " + frequency + "KHz (" + bandwidth + "MHz b/w" + offsetDescription + ")";
			}
			else if(digitalRecorder.DeviceStandard == "DVB-S" || digitalRecorder.DeviceStandard == "SAT>IP")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());

				Logger.Debug(tuningData);

				string[] tuningParts = tuningData.Split(',');
				frequency = int.Parse(tuningParts[0]);
				string polarity = tuningParts[1];
				string symbolrate = tuningParts[2];
				string fec = tuningParts[3];

				tuningString += "  <locator>\r\n";
				tuningString += "    <frequency>" + frequency + "</frequency>\r\n";
				tuningString += "    <polarity>" + polarity + "</polarity>\r\n";
				tuningString += "    <symbol_rate>" + symbolrate + "</symbol_rate>\r\n";
				tuningString += "    <fec>" + fec + "</fec>\r\n";

				// DiSEqC 5 writes unicable slot settings instead of a numeric diseqc_type.
				if (digitalRecorder.DiSEqC == 5)
				{
					tuningString += "    <diseqc_type>unicable</diseqc_type>\r\n";
					tuningString += "    <unicable_slot>" + digitalRecorder.UnicableSlot + "</unicable_slot>\r\n";
					tuningString += "    <unicable_freq>" + digitalRecorder.UnicableSlotFreq + "</unicable_freq>\r\n";
				}
				else
					tuningString += "    <diseqc_type>" + digitalRecorder.DiSEqC + "</diseqc_type>\r\n";

				// The LNB number is written 1-based from the 0-based currentLNB.
				tuningString += "    <lnb>" + (currentLNB + 1) + "</lnb>\r\n";
				tuningString += "    <lowosc>" + digitalRecorder.LNBs[currentLNB].lnbLowOsc + "</lowosc>\r\n";
				tuningString += "    <highosc>" + digitalRecorder.LNBs[currentLNB].lnbHighOsc + "</highosc>\r\n";
				tuningString += "    <switch>" + digitalRecorder.LNBs[currentLNB].lnbSwitch + "</switch>\r\n";

				// A fifth field that is absent or exactly "DVB-S" adds nothing; text containing
				// "S2" or "DVB-S" takes modulation from the sixth field; other text must be a
				// number decoded below.
				if (tuningParts.Length > 4 && tuningParts[4] != "DVB-S")
				{
					if(tuningParts[4].Contains("S2"))
					{
						tuningString += "    <modulation>" + tuningParts[5] + "</modulation>\r\n";
					}
					else if(tuningParts[4].Contains("DVB-S"))
					{
						tuningString += "    <modulation>" + tuningParts[5] + "</modulation>\r\n";
					}
					else if(tuningParts[4].Contains("TURBO_8PSK"))
					{
						tuningString += "    <modulation>TURBO_8PSK</modulation>\r\n";
					}
					else
					{
				
						int val = int.Parse(tuningParts[4]);
		
						// Example: 137 has bits 1, 8 and 128, giving modulation 1 (QPSK), rolloff
						// 1 (0.25) and pilot 1.
						int modulation = (val & 3);
						int rolloff = (val & (8+16)) >> 3;
						int pilot = (val & 128) >> 7;

						if (modulation == 1)
							tuningString += "    <modulation>QPSK</modulation>\r\n";
						else if (modulation == 2)
							tuningString += "    <modulation>8PSK</modulation>\r\n";

						if (rolloff == 0)
							tuningString += "    <rolloff>0.35</rolloff>\r\n";
						else if (rolloff == 1)
							tuningString += "    <rolloff>0.25</rolloff>\r\n";
						else if (rolloff == 2)
							tuningString += "    <rolloff>0.20</rolloff>\r\n";

						if (pilot == 0)
							tuningString += "    <pilot>0</pilot>\r\n";
						else if (pilot == 1)
							tuningString += "    <pilot>1</pilot>\r\n";	
					}

					// Any fifth field other than "DVB-S" marks the status as DVB-S2.
					status = "Scanning: " + frequency + "/" + polarity + "/" + symbolrate + "/" + fec + " (DVB-S2)";
				}
				else
				{
					status = "Scanning: " + frequency + "/" + polarity + "/" + symbolrate + "/" + fec;
				}

				tuningString += "  </locator>\r\n";
			}
			else if (digitalRecorder.DeviceStandard == "DVB-C")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());
				string[] tuningParts = tuningData.Split(',');
				frequency = int.Parse(tuningParts[1]);
				string symboldrate = tuningParts[2];
				string modulation = tuningParts[3];

				bandwidth = int.Parse(tuningParts[4]);

				tuningString += "  <locator>\r\n";
				tuningString += "    <frequency>" + frequency + "</frequency>\r\n";				
				tuningString += "    <bandwidth>" + bandwidth + "</bandwidth>\r\n";				
				tuningString += "    <symbol_rate>" + symboldrate + "</symbol_rate>\r\n";				
				tuningString += "    <modulation>" + modulation + "</modulation>\r\n";				
				tuningString += "  </locator>\r\n";

				status = "Scanning: " + frequency + "/" + symboldrate + "/" + modulation;
			}
			else if (digitalRecorder.DeviceStandard == "ATSC")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());
				string[] tuningParts = tuningData.Split(',');
				int physicalChannel = int.Parse(tuningParts[0]);

				tuningString += "  <locator>\r\n";
				tuningString += "    <physical_channel>" + physicalChannel + "</physical_channel>\r\n";
				tuningString += "  </locator>\r\n";

				status = "Scanning physical channel " + physicalChannel;
			}
			//QAM Scanning Parameters
			else if (digitalRecorder.DeviceStandard == "QAM")
			{
				Logger.Debug("About GetTuningString() : " + transponderIndex);
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());
				Logger.Debug("transponderInfo: " + tuningData);
				string[] tuningParts = tuningData.Split(',');
				int qamPhysicalChannel = int.Parse(tuningParts[0]);
				tuningString += "  <locator>\r\n";
				tuningString += "    <physical_channel>" + qamPhysicalChannel + "</physical_channel>\r\n";
				tuningString += "  </locator>\r\n";

				status = "Scanning physical channel " + qamPhysicalChannel;
			}

			// Ids and type are added only when non-zero, so stream tuning strings carry just the
			// type and locator.
			if (sid != 0)
				tuningString += "  <service_id>" + sid + "</service_id>\r\n";
			if (tsid != 0)
				tuningString += "  <tsid>" + tsid + "</tsid>\r\n";
			if (onid != 0)
				tuningString += "  <onid>" + onid + "</onid>\r\n";
				
			if (serviceType != 0)
				tuningString += "  <service_type>" + serviceType + "</service_type>\r\n";

			if (encrypted)
				tuningString += "  <encrypted>true</encrypted>\r\n";

			tuningString += "</tuning>\r\n";

			// Copies the local text to the field, so per-service calls also change the status
			// shown.
			this.status = status;

			return tuningString;
		}

		/// <summary>
		/// Example: a DVB-T entry with 474000 in field 1 and sid 4100 gives "Unknown 474000.4100";
		/// DVB-S uses the whole raw entry text, and other standards keep "Unknown " plus the sid.
		/// </summary>
		private string GetUnknownName(int sid)
		{
			string name = "Unknown " + sid;

			if (digitalRecorder.DeviceStandard == "DVB-T")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());
				string[] tuningParts = tuningData.Split(',');
				int frequency = int.Parse(tuningParts[1]);

				name = "Unknown " + frequency + "." + sid;
			}
			else if (digitalRecorder.DeviceStandard == "DVB-C")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());
				string[] tuningParts = tuningData.Split(',');
				int frequency = int.Parse(tuningParts[1]);

				name = "Unknown " + frequency + "." + sid;
			}
			else if (digitalRecorder.DeviceStandard == "DVB-S")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());

				name = "Unknown " + tuningData + "." + sid;
			}
			else if (digitalRecorder.DeviceStandard == "ATSC")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());
				string[] tuningParts = tuningData.Split(',');
				int physicalChannel = int.Parse(tuningParts[0]);

				name = "Unknown " + physicalChannel + "." + sid;
			}
			else if (digitalRecorder.DeviceStandard == "QAM")
			{
				string tuningData = iniReader.ReadString("DVB", transponderIndex.ToString());
				string[] tuningParts = tuningData.Split(',');
				int physicalChannel = int.Parse(tuningParts[0]);

				name = "Unknown " + physicalChannel + "." + sid;
			}

			return name;
		}

		/// <summary>
		/// DVB-S adds a third group read from key "2" of section SATTYPE in the current file;
		/// standards not listed get an empty list.
		/// </summary>
		private List<string> GetDefaultGroups()
		{
			List<string> groups = new List<string>();

			if (digitalRecorder.DeviceStandard == "DVB-T")
			{
				groups.Add("Digital Channels");
				groups.Add("DVB-T Channels");
			}
			else if (digitalRecorder.DeviceStandard == "DVB-C")
			{
				groups.Add("Digital Channels");
				groups.Add("DVB-C Channels");
			}
			else if (digitalRecorder.DeviceStandard == "DVB-S")
			{
				groups.Add("Digital Channels");
				groups.Add("DVB-S Channels");

				string type = iniReader.ReadString("SATTYPE", "2");

				groups.Add(type);
			}
			else if (digitalRecorder.DeviceStandard == "ATSC")
			{
				groups.Add("Digital Channels");
				groups.Add("ATSC Channels");
			}
			else if (digitalRecorder.DeviceStandard == "QAM")
			{
				groups.Add("Digital Channels");
				groups.Add("Clear QAM Channels");
			}

			return groups;
		}
	}
}
