/*
 * Wraps a UPnP AVTransport service from the ManagedUPnP library and refuses any service whose type
 * identifier differs. Each action is invoked by name with a positional argument array, and its
 * results come back as an object array that is read by index and cast. String state values are
 * turned into the nested enums through Parse, which falls back to each enum's _Unknown member.
 */
using System;
using ManagedUPnP;

namespace TalneNia.Net
{
	/// <summary>
	/// Proxy for a "urn:schemas-upnp-org:service:AVTransport:1" service: gives the RTSP address
	/// of a DRI tuner's stream and stops it.
	/// </summary>
	public class AVTransport1 : Service
	{
		public const string ServiceType = "urn:schemas-upnp-org:service:AVTransport:1";

		/// <summary>
		/// Member names mirror the allowed strings, with '_' in place of '-', so Parse can map
		/// them. _Unknown is last and stands for anything outside the list.
		/// </summary>
		public enum PlaybackStorageMediumEnum
		{
			UNKNOWN,
			CD_DA,
			HDD,
			NETWORK,
			NONE,
			NOT_IMPLEMENTED,
			// ---
			_Unknown,
		}

		public enum RecordStorageMediumEnum
		{
			UNKNOWN,
			CD_DA,
			HDD,
			NETWORK,
			NONE,
			NOT_IMPLEMENTED,
			// ---
			_Unknown,
		}

		public enum RecordMediumWriteStatusEnum
		{
			WRITABLE,
			PROTECTED,
			NOT_WRITABLE,
			UNKNOWN,
			NOT_IMPLEMENTED,
			// ---
			_Unknown,
		}

		/// <summary>
		/// Throws NotSupportedException when CanAccess fails, so a proxy exists only for a service
		/// of exactly this type.
		/// </summary>
		public AVTransport1(Service service) : base(service)
		{
			if (!CanAccess(service))
			{
				throw new NotSupportedException();
			}
		}

		public override bool CanAccess(Service service)
		{
			return base.CanAccess(service) && service.ServiceTypeIdentifier == ServiceType;
		}

		/// <summary>
		/// Allowed values use '-' where the enum names use '_' ("CD-DA"); anything else is
		/// _Unknown.
		/// </summary>
		private static T Parse<T>(object value, T unknown) where T : struct
		{
			T result;
			// Trace: "CD-DA" becomes "CD_DA" and gives CD_DA. "cd-da" gives _Unknown because
			// matching is case-sensitive. A null or other non-string value also gives unknown. The
			// text "_Unknown" parses to the unknown member and is returned as unknown as well.
			if (value is string && Enum.TryParse<T>(((string)value).Replace('-', '_'), false, out result) && !result.Equals(unknown))
			{
				return result;
			}
			return unknown;
		}

		/// <summary>Invoke the GetMediaInfo action.</summary>
		public void GetMediaInfo(uint instanceID, out uint nrTracks, out string mediaDuration, out string currentURI, out string currentURIMetaData, out string nextURI, out string nextURIMetaData, out PlaybackStorageMediumEnum playMedium, out RecordStorageMediumEnum recordMedium, out RecordMediumWriteStatusEnum writeStatus)
		{
			object[] _out = InvokeAction("GetMediaInfo", new object[] { instanceID });

			// Outputs are read in the order of the action's out arguments. Each cast unboxes, so a
			// value of any other type throws InvalidCastException.
			nrTracks = (uint)_out[0];
			mediaDuration = (string)_out[1];
			currentURI = (string)_out[2];
			currentURIMetaData = (string)_out[3];
			nextURI = (string)_out[4];
			nextURIMetaData = (string)_out[5];
			playMedium = Parse(_out[6], PlaybackStorageMediumEnum._Unknown);
			recordMedium = Parse(_out[7], RecordStorageMediumEnum._Unknown);
			writeStatus = Parse(_out[8], RecordMediumWriteStatusEnum._Unknown);
		}

		/// <summary>Invoke the Stop action.</summary>
		public void Stop(uint instanceID)
		{
			InvokeAction("Stop", new object[] { instanceID });
		}
	}
}
