using System;
using ManagedUPnP;

namespace TalneNia.Net
{
	/// <summary>
	/// Proxy for a "urn:schemas-opencable-com:service:FDC:1" service: the out-of-band table
	/// sections (channel map) of a CableCARD tuner arrive as TableSection events.
	/// </summary>
	public class FDC1 : Service
	{
		public const string ServiceType = "urn:schemas-opencable-com:service:FDC:1";

		/// <summary>Evented state variable: TableSection</summary>
		public event StateVariableChangedEventHandler<byte[]> TableSectionChanged;

		public FDC1(Service service) : base(service)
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

		protected override void OnStateVariableChanged(StateVariableChangedEventArgs e)
		{
			try
			{
				if (e.StateVarName == "TableSection" && TableSectionChanged != null)
				{
					TableSectionChanged(this, new StateVariableChangedEventArgs<byte[]>(e.StateVarName, (byte[])e.StateVarValue));
				}
			}
			catch
			{
			}
			base.OnStateVariableChanged(e);
		}

		/// <summary>Invoke the RequestTables action ("ALL", or "" for the device's default).</summary>
		public void RequestTables(string tableIdList)
		{
			InvokeAction("RequestTables", new object[] { tableIdList });
		}
	}
}
