using System;
using System.Data;
using System.Data.Common;
using System.Xml;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// One frontend of a SAT>IP server. A channel's tuning holds the whole RTSP request
	/// (/tuning/url: rtsp://server/?src=..&amp;fe=..&amp;freq=..&amp;pol=..&amp;pids=..); the
	/// transport stream comes back over RTP (InputSourceRTSP); SATIPScanner finds the channels.
	/// SAT>IP sources are added by the user with the server's address, so they count as present
	/// without discovery.
	/// </summary>
	public class SATIPRecorder : GenericTunerRecorder
	{
		string deviceIdentifier = "";
		int tuner = 1;
		string deviceStandard = "SAT>IP";

		public SATIPRecorder()
		{
		}

		public SATIPRecorder(string deviceIdentifier, int tuner, string deviceStandard)
		{
			this.deviceIdentifier = deviceIdentifier;
			this.tuner = tuner;
			this.deviceStandard = deviceStandard;
		}

		/// <summary>
		/// The server's address (host[:port]).
		/// </summary>
		public string DeviceIdentifier
		{
			get { return deviceIdentifier; }
		}

		public int Tuner
		{
			get { return tuner; }
		}

		/// <summary>
		/// "SAT>IP" for satellite, "SAT>IP (T)" or "SAT>IP (C)" for a server's terrestrial or cable
		/// frontends.
		/// </summary>
		public string GetDeviceStandard()
		{
			return deviceStandard;
		}

		public override string GetResourceIdentifier()
		{
			return "SATIP:" + deviceIdentifier + "-" + tuner;
		}

		/// <summary>
		/// A new scan of the server's transponders each time.
		/// </summary>
		public override IChannelScanner GetDeviceScanner()
		{
			return new Recorders.SATIPScanner(this);
		}

		protected override string GetStreamURL(ChannelMapping mapping, out string reason)
		{
			reason = "";
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(mapping.tuning);
			XmlNode url = doc.SelectSingleNode("/tuning/url");
			if (url == null || !url.InnerText.StartsWith("rtsp://"))
			{
				reason = "Channel has no SAT>IP URL";
				return null;
			}
			return url.InnerText;
		}

		public override void LoadConfiguration(int captureSourceOID)
		{
			oid = captureSourceOID;
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				DbCommand cmd = db.CreateCommand(conn, "select * from SATIP_RECORDER where capture_source_oid=@oid");
				Visible.CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, oid);
				DbDataReader reader = cmd.ExecuteReader();
				if (reader.Read())
				{
					deviceIdentifier = reader.GetString(reader.GetOrdinal("device_identifier"));
					tuner = reader.GetInt32(reader.GetOrdinal("tuner"));
					deviceStandard = reader.GetString(reader.GetOrdinal("device_standard"));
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
			DbCommand cmd = db.CreateCommand(connection, "insert or replace into SATIP_RECORDER (capture_source_oid, device_identifier, tuner, device_standard) values (@oid, @device, @tuner, @standard)");
			Visible.CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, oid);
			Visible.CaptureSource.AddParameter(db, cmd, "@device", DbType.String, deviceIdentifier);
			Visible.CaptureSource.AddParameter(db, cmd, "@tuner", DbType.Int32, tuner);
			Visible.CaptureSource.AddParameter(db, cmd, "@standard", DbType.String, deviceStandard);
			cmd.ExecuteNonQuery();
		}
	}
}
