/*
 * Wraps an OpenCable Tuner service and refuses any service of another type. SetTunerParameters
 * sends a frequency and a modulation list, then reads back the frequency and modulation actually
 * set and whether PCR lock was reached.
 */
using System;
using ManagedUPnP;

namespace TalneNia.Net
{
	/// <summary>
	/// Proxy for a "urn:schemas-opencable-com:service:Tuner:1" service (QAM tuning).
	/// </summary>
	public class Tuner1 : Service
	{
		public const string ServiceType = "urn:schemas-opencable-com:service:Tuner:1";

		public enum ModulationEnum
		{
			QAM64,
			QAM256,
			NTSC_M,
			// ---
			_Unknown,
		}

		public Tuner1(Service service) : base(service)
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

		/// <summary>Invoke the SetTunerParameters action.</summary>
		public void SetTunerParameters(uint newFrequency, string newModulationList, out uint currentFrequency, out ModulationEnum currentModulation, out bool pCRLock)
		{
			// The modulation list is sent as given, without checking it against ModulationEnum.
			object[] _out = InvokeAction("SetTunerParameters", new object[] { newFrequency, newModulationList });

			currentFrequency = (uint)_out[0];
			// Maps the device's strings by hand because "NTSC-M" holds a '-' that no enum name can
			// hold. Any other text, such as "qam64" in lower case, gives _Unknown.
			switch ((string)_out[1])
			{
			case "QAM64":
				currentModulation = ModulationEnum.QAM64;
				break;
			case "QAM256":
				currentModulation = ModulationEnum.QAM256;
				break;
			case "NTSC-M":
				currentModulation = ModulationEnum.NTSC_M;
				break;
			default:
				currentModulation = ModulationEnum._Unknown;
				break;
			}
			pCRLock = (bool)_out[2];
		}
	}
}
