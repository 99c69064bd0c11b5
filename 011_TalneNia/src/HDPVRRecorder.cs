/*
 * Stores the settings of an HD PVR capture source in the HDPVR_RECORDER table and copies its input
 * and changer settings into the tuning XML of every channel mapped to it. LoadConfiguration fills
 * the fields from the row for a capture source OID. SaveConfiguration writes them back on a
 * connection the caller owns. UpdateTuning does both: it saves the new values, then rewrites each
 * channel's tuning. The inherited oid must already be set, by loading or saving, before
 * UpdateTuning is called, since it selects both the row and the channels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Security;
using System.Text.RegularExpressions;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// An H.264 capture box (HD PVR and the like) behind a set-top box: the device host drives its
	/// crossbar (-type:HDPVR) and a channel changer (blaster) switches the set-top box. Its
	/// channels are added or imported by hand, each tuning holding the channel number, the
	/// crossbar inputs and the changer command.
	/// </summary>
	public class HDPVRRecorder : LocalRecorder
	{
		/// <summary>
		/// Crossbar input names and changer command, empty until loaded or set; UpdateTuning writes
		/// them into each channel's tuning.
		/// </summary>
		string inputSource = "";
		string audioInputSource = "";
		string channelChangerExe = "";
		string channelChangerArgs = "";

		public HDPVRRecorder()
		{
		}

		/// <summary>
		/// Creates a recorder for a device not yet stored; deviceFilter, deviceInstance and
		/// deviceStandard are inherited fields that SaveConfiguration writes and LoadConfiguration
		/// restores.
		/// </summary>
		public HDPVRRecorder(string crossbarFilter, int deviceInstance)
		{
			deviceFilter = crossbarFilter;
			this.deviceInstance = deviceInstance;
			deviceStandard = "HDPVR";
		}

		public string CrossbarFilter
		{
			get { return deviceFilter; }
		}

		public string InputSource
		{
			get { return inputSource; }
			set { inputSource = value; }
		}

		public string AudioInputSource
		{
			get { return audioInputSource; }
			set { audioInputSource = value; }
		}

		public string ChannelChangerExe
		{
			get { return channelChangerExe; }
			set { channelChangerExe = value; }
		}

		public string ChannelChangerArgs
		{
			get { return channelChangerArgs; }
			set { channelChangerArgs = value; }
		}

		/// <summary>
		/// Takes the inputs and changer command given (input, audio_input, blaster_executable,
		/// blaster_args, as the tuning names them), keeps them and writes them into the tuning of
		/// every channel of this source.
		/// </summary>
		public void UpdateTuning(Dictionary<string, string> parameters)
		{
			// A key that is absent keeps the current value, so a caller can change a single
			// setting, for example only blaster_args.
			inputSource = parameters.ContainsKey("input") ? parameters["input"] : inputSource;
			audioInputSource = parameters.ContainsKey("audio_input") ? parameters["audio_input"] : audioInputSource;
			channelChangerExe = parameters.ContainsKey("blaster_executable") ? parameters["blaster_executable"] : channelChangerExe;
			channelChangerArgs = parameters.ContainsKey("blaster_args") ? parameters["blaster_args"] : channelChangerArgs;
			// The settings row is written first, on its own connection, which is freed even if the
			// write throws.
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				SaveConfiguration(conn, oid);
			}
			finally
			{
				db.FreeConnection(conn);
			}

			List<Channel> channels = Channel.LoadForCaptureSource(oid);
			foreach (Channel channel in channels)
			{
				ChannelMapping mapping = channel.GetChannelMapping(oid);
				string tuning = mapping.tuning;
				// Each element's content is replaced by the escaped new value:
				// <input>Composite</input> with an input of "S-Video & Audio" becomes
				// <input>S-Video &amp; Audio</input>. A tuning without the element is left as it
				// is, and .*? without RegexOptions.Singleline only matches content on one line.
				tuning = Regex.Replace(tuning, "<input>.*?</input>", "<input>" + SecurityElement.Escape(inputSource) + "</input>");
				tuning = Regex.Replace(tuning, "<audio_input>.*?</audio_input>", "<audio_input>" + SecurityElement.Escape(audioInputSource) + "</audio_input>");
				tuning = Regex.Replace(tuning, "<blaster_executable>.*?</blaster_executable>", "<blaster_executable>" + SecurityElement.Escape(channelChangerExe) + "</blaster_executable>");
				tuning = Regex.Replace(tuning, "<blaster_args>.*?</blaster_args>", "<blaster_args>" + SecurityElement.Escape(channelChangerArgs) + "</blaster_args>");
				// The new mapping keeps the channel number and service type and changes only the
				// tuning; SaveAll writes all the channels together after the loop.
				channel.SetChannelMapping(oid, new ChannelMapping(oid, mapping.channelNumber, tuning, mapping.serviceType));
			}
			Channel.SaveAll(channels);
		}

		public override void LoadConfiguration(int captureSourceOID)
		{
			// deviceStandard is set here just as the constructor sets it, because the row does not
			// store it.
			oid = captureSourceOID;
			deviceStandard = "HDPVR";
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				DbCommand cmd = db.CreateCommand(conn, "select * from HDPVR_RECORDER where capture_source_oid=@oid");
				Visible.CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, oid);
				DbDataReader reader = cmd.ExecuteReader();
				// When there is no row for the OID, the fields keep their earlier values.
				if (reader.Read())
				{
					deviceFilter = reader.GetString(reader.GetOrdinal("device_filter"));
					deviceInstance = reader.GetInt32(reader.GetOrdinal("device_instance"));
					inputSource = reader.GetString(reader.GetOrdinal("input_source"));
					audioInputSource = reader.GetString(reader.GetOrdinal("audio_input_source"));
					channelChangerExe = reader.GetString(reader.GetOrdinal("changer_exe"));
					channelChangerArgs = reader.GetString(reader.GetOrdinal("changer_args"));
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
			// Runs on the caller's connection and leaves freeing it to the caller. "insert or
			// replace" replaces a row that conflicts on a unique key instead of failing, so the
			// same method serves the first save and later updates.
			DbCommand cmd = db.CreateCommand(connection, "insert or replace into HDPVR_RECORDER (capture_source_oid, device_filter, device_instance, input_source, audio_input_source, changer_exe, changer_args) values (@oid, @filter, @instance, @input, @audio, @exe, @args)");
			Visible.CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, oid);
			Visible.CaptureSource.AddParameter(db, cmd, "@filter", DbType.String, deviceFilter);
			Visible.CaptureSource.AddParameter(db, cmd, "@instance", DbType.Int32, deviceInstance);
			Visible.CaptureSource.AddParameter(db, cmd, "@input", DbType.String, inputSource);
			Visible.CaptureSource.AddParameter(db, cmd, "@audio", DbType.String, audioInputSource);
			Visible.CaptureSource.AddParameter(db, cmd, "@exe", DbType.String, channelChangerExe);
			Visible.CaptureSource.AddParameter(db, cmd, "@args", DbType.String, channelChangerArgs);
			cmd.ExecuteNonQuery();
		}
	}
}
