/*
 * Wraps a UPnP ConnectionManager service and refuses any service of another type.
 * PrepareForConnection sends positional arguments and reads its three ids back by index.
 * ConnectionComplete is then called with the returned connectionID.
 */
using System;
using ManagedUPnP;

namespace TalneNia.Net
{
	/// <summary>
	/// Proxy for a "urn:schemas-upnp-org:service:ConnectionManager:1" service: the DRI tuner
	/// hands out a connection and its AVTransport instance here.
	/// </summary>
	public class ConnectionManager1 : Service
	{
		public const string ServiceType = "urn:schemas-upnp-org:service:ConnectionManager:1";

		public enum AARGTYPEDirectionEnum
		{
			Input,
			Output,
			// ---
			_Unknown,
		}

		public ConnectionManager1(Service service) : base(service)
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

		/// <summary>Invoke the PrepareForConnection action.</summary>
		public void PrepareForConnection(string remoteProtocolInfo, string peerConnectionManager, int peerConnectionID, AARGTYPEDirectionEnum direction, out int connectionID, out int aVTransportID, out int rcsID)
		{
			// Direction goes as its name, "Input" or "Output". _Unknown goes as an empty string
			// rather than "_Unknown".
			object[] _params = new object[] { remoteProtocolInfo, peerConnectionManager, peerConnectionID, direction == AARGTYPEDirectionEnum._Unknown ? "" : direction.ToString() };
			object[] _out = InvokeAction("PrepareForConnection", _params);

			// The three ids are unboxed as int in the action's out-argument order. A value of any
			// other type throws InvalidCastException.
			connectionID = (int)_out[0];
			aVTransportID = (int)_out[1];
			rcsID = (int)_out[2];
		}

		/// <summary>Invoke the ConnectionComplete action.</summary>
		public void ConnectionComplete(int connectionID)
		{
			InvokeAction("ConnectionComplete", new object[] { connectionID });
		}
	}
}
