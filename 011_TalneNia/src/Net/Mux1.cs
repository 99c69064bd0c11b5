using System;
using ManagedUPnP;

namespace TalneNia.Net
{
	/// <summary>
	/// Proxy for a "urn:schemas-opencable-com:service:Mux:1" service: the program the tuner
	/// delivers and its PIDs.
	/// </summary>
	public class Mux1 : Service
	{
		public const string ServiceType = "urn:schemas-opencable-com:service:Mux:1";

		public Mux1(Service service) : base(service)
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

		/// <summary>Invoke the SetProgram action.</summary>
		public void SetProgram(ushort newProgram)
		{
			InvokeAction("SetProgram", new object[] { newProgram });
		}

		/// <summary>The PIDs of the current program; "0xNN\0" until the Mux knows them.</summary>
		public string PIDList
		{
			get
			{
				return QueryStateVariable<string>("PIDList");
			}
		}

		public ushort ProgramNumber
		{
			get
			{
				return QueryStateVariable<ushort>("ProgramNumber");
			}
		}
	}
}
