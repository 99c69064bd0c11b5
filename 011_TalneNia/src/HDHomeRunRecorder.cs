/*
 * Each instance drives one tuner index of one HDHomeRun device. GetPresentDevices builds a
 * recorder for every tuner that discovery reports. LoadConfiguration and SaveConfiguration keep
 * the device identifier and tuner in HDHOMERUN_RECORDER, keyed by capture source oid. GetStreamURL
 * takes the guide number from a mapping's tuning XML and joins it to a stream base that it
 * discovers once and caches until the configuration is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Xml;
using NorveRix;
using TalneNia.Recorders;
using TalneNia.Utility;

namespace TalneNia
{
	/// <summary>
	/// One tuner of an HDHomeRun network device: each tuner is its own capture source, named
	/// "HDHomeRun &lt;device id&gt;-&lt;tuner&gt;". Its channels come from the device's lineup
	/// (HDHomeRunScanner); a channel is recorded from the device's HTTP stream of its guide number.
	/// </summary>
	public class HDHomeRunRecorder : GenericTunerRecorder
	{
		public static string hdhrConfigExe = "hdhomerun_config";

		string deviceIdentifier = "";
		int tuner;
		/// <summary>
		/// Caches the discovered stream base; LoadConfiguration clears it so the next stream
		/// rediscovers the device.
		/// </summary>
		string streamBase = null;
		HDHomeRunScanner scanner = null;

		public HDHomeRunRecorder()
		{
		}

		public HDHomeRunRecorder(string deviceIdentifier, int tuner)
		{
			this.deviceIdentifier = deviceIdentifier;
			this.tuner = tuner;
		}

		public string DeviceIdentifier
		{
			get { return deviceIdentifier; }
		}

		public int Tuner
		{
			get { return tuner; }
		}

		/// <summary>
		/// A recorder for each tuner of each device found on the network.
		/// </summary>
		public static List<IRecorder> GetPresentDevices()
		{
			List<IRecorder> found = new List<IRecorder>();
			// Yields one recorder per tuner index, 0 up to tunerCount - 1, for each device
			// returned.
			foreach (HDHomeRun device in HDHomeRun.Discover(null))
			{
				for (int i = 0; i < device.tunerCount; i++)
					found.Add(new HDHomeRunRecorder(device.deviceID, i));
			}
			return found;
		}

		public string GetDescription()
		{
			return "HDHomeRun " + deviceIdentifier + "-" + tuner;
		}

		public override string GetResourceIdentifier()
		{
			// Device 1234ABCD, tuner 1 gives "HDHR:1234ABCD-1".
			return "HDHR:" + deviceIdentifier + "-" + tuner;
		}

		public override IChannelScanner GetDeviceScanner()
		{
			// Built once and kept. If discovery finds nothing, the device identifier is used in
			// place of an IP address.
			if (scanner == null)
			{
				List<HDHomeRun> devices = HDHomeRun.Discover(deviceIdentifier);
				scanner = new HDHomeRunScanner(oid, devices.Count > 0 ? devices[0].ipAddress : deviceIdentifier, deviceIdentifier);
			}
			return scanner;
		}

		/// <summary>
		/// http://&lt;device&gt;/auto/v&lt;guide number&gt;. A device whose pages are on port 80
		/// streams on port 5004.
		/// </summary>
		protected override string GetStreamURL(ChannelMapping mapping, out string reason)
		{
			reason = "";
			XmlDocument doc = new XmlDocument();
			// Tuning such as <tuning><locator><number>5.1</number></locator></tuning> yields
			// <base>/auto/v5.1.
			doc.LoadXml(mapping.tuning);
			XmlNode number = doc.SelectSingleNode("/tuning/locator/number");
			if (number == null)
			{
				reason = "Channel has no HDHomeRun guide number";
				return null;
			}
			if (streamBase == null)
			{
				List<HDHomeRun> devices = HDHomeRun.Discover(deviceIdentifier);
				if (devices.Count == 0 || devices[0].baseURL == null)
				{
					reason = "HDHomeRun " + deviceIdentifier + " not found";
					return null;
				}
				Uri device = new Uri(devices[0].baseURL);
				streamBase = "http://" + device.Host + ":" + (device.Port == 80 ? 5004 : device.Port);
			}
			return streamBase + "/auto/v" + number.InnerText;
		}

		public override void LoadConfiguration(int captureSourceOID)
		{
			oid = captureSourceOID;
			streamBase = null;
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				DbCommand cmd = db.CreateCommand(conn, "select * from HDHOMERUN_RECORDER where capture_source_oid=@oid");
				Visible.CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, oid);
				DbDataReader reader = cmd.ExecuteReader();
				// With no stored row, the current identifier and tuner remain unchanged.
				if (reader.Read())
				{
					deviceIdentifier = reader.GetString(reader.GetOrdinal("device_identifier"));
					tuner = reader.GetInt32(reader.GetOrdinal("tuner"));
				}
				reader.Close();
			}
			finally
			{
				db.FreeConnection(conn);
			}
		}

		public override void SaveConfiguration(DbConnection connection, int captureSourceOID)
		{
			oid = captureSourceOID;
			DatabaseHelper db = DatabaseHelper.GetInstance();
			// Runs on the caller's connection, which this method leaves open.
			DbCommand cmd = db.CreateCommand(connection, "insert or replace into HDHOMERUN_RECORDER (capture_source_oid, device_identifier, tuner) values (@oid, @device, @tuner)");
			Visible.CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, oid);
			Visible.CaptureSource.AddParameter(db, cmd, "@device", DbType.String, deviceIdentifier);
			Visible.CaptureSource.AddParameter(db, cmd, "@tuner", DbType.Int32, tuner);
			cmd.ExecuteNonQuery();
		}
	}
}
