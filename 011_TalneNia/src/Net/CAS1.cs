using System;
using System.ComponentModel.Design;
using System.Collections;
using ManagedUPnP;

namespace TalneNia.Net
{
	/// <summary>
	/// Proxy for any "urn:schemas-opencable-com:service:CAS:1" service.
	/// </summary>
	public class CAS1 : Service
	{
		/// <summary>This service's type identifier.</summary>
		public const string ServiceType = "urn:schemas-opencable-com:service:CAS:1";
		/// <summary>State variable identifiers.</summary>
		protected const string csStateVar_CardManufacturer = "CardManufacturer";
		protected const string csStateVar_CardStatus = "CardStatus";
		protected const string csStateVar_ApplicationList = "ApplicationList";
		protected const string csStateVar_SourceId = "SourceId";
		protected const string csStateVar_VirtualChannelNumber = "VirtualChannelNumber";
		protected const string csStateVar_DescramblingStatus = "DescramblingStatus";
		protected const string csStateVar_DescramblingMessage = "DescramblingMessage";
		protected const string csStateVar_DaylightSaving = "DaylightSaving";
		protected const string csStateVar_CardMessage = "CardMessage";
		protected const string csStateVar_CardVersion = "CardVersion";
		protected const string csStateVar_TimeZone = "TimeZone";
		protected const string csStateVar_MMIMessage = "MMIMessage";
		protected const string csStateVar_EALocationCode = "EALocationCode";
		protected const string csStateVar_RatingRegion = "RatingRegion";
		protected const string csStateVar_Language = "Language";
		protected const string csStateVar_AARGTYPEMMIDialogNumber = "A_ARG_TYPE_MMIDialogNumber";
		protected const string csStateVar_AARGTYPEPCRLock = "A_ARG_TYPE_PCRLock";
		protected const string csStateVar_CaptureMode = "CaptureMode";
		/// <summary>Action identifiers.</summary>
		protected const string csAction_GetCardStatus = "GetCardStatus";
		protected const string csAction_GetEntitlement = "GetEntitlement";
		protected const string csAction_NotifyMmiClose = "NotifyMmiClose";
		protected const string csAction_SetChannel = "SetChannel";
		protected const string csAction_SetPreferredLanguage = "SetPreferredLanguage";
		/// <summary>Allowed value constants.</summary>
		protected const string csAllowedVal_CardStatus_Inserted = "Inserted";
		protected const string csAllowedVal_CardStatus_Removed = "Removed";
		protected const string csAllowedVal_CardStatus_Error = "Error";
		/// <summary>
		/// The parse switch matches these strings exactly and case-sensitively, including the
		/// space. "FirmwareUpgrade" or "inserted" would parse to _Unknown.
		/// </summary>
		protected const string csAllowedVal_CardStatus_FirmwareUpgrade = "Firmware Upgrade";
		protected const string csAllowedVal_DescramblingStatus_Unknown = "Unknown";
		protected const string csAllowedVal_DescramblingStatus_Possible = "Possible";
		protected const string csAllowedVal_DescramblingStatus_Possiblepurchasedialogue = "Possible (purchase dialogue)";
		protected const string csAllowedVal_DescramblingStatus_Possibletechnicaldialogue = "Possible (technical dialogue)";
		protected const string csAllowedVal_DescramblingStatus_Notpossiblenoentitlement = "Not possible (no entitlement)";
		protected const string csAllowedVal_DescramblingStatus_Notpossibletechnicalreason = "Not possible (technical reason)";
		protected const string csAllowedVal_CaptureMode_Live = "Live";
		protected const string csAllowedVal_CaptureMode_Buffer = "Buffer";
		protected const string csAllowedVal_CaptureMode_Record = "Record";

		/// <summary>Auxilary ENUMs</summary>

		/// <summary>CardStatus</summary>
		public enum CardStatusEnum
		{
			/// <summary>
			/// _Unknown stays last as the parse fallback. The ToString converters map it to an
			/// empty string.
			/// </summary>
			Inserted,
			Removed,
			Error,
			FirmwareUpgrade,
			// ---
			_Unknown,
		}
		/// <summary>DescramblingStatus</summary>
		public enum DescramblingStatusEnum
		{
			/// <summary>
			/// Unknown is a value the service itself reports. _Unknown only means the received
			/// string matched none of the allowed values. Keep the two apart when testing results.
			/// </summary>
			Unknown,
			Possible,
			Possiblepurchasedialogue,
			Possibletechnicaldialogue,
			Notpossiblenoentitlement,
			Notpossibletechnicalreason,
			// ---
			_Unknown,
		}
		/// <summary>CaptureMode</summary>
		public enum CaptureModeEnum
		{
			Live,
			Buffer,
			Record,
			// ---
			_Unknown,
		}

		/// <summary>Evented state variable: CardStatus</summary>
		public event StateVariableChangedEventHandler<CardStatusEnum> CardStatusChanged;
		/// <summary>Evented state variable: DescramblingStatus</summary>
		public event StateVariableChangedEventHandler<DescramblingStatusEnum> DescramblingStatusChanged;
		/// <summary>Evented state variable: CardMessage</summary>
		public event StateVariableChangedEventHandler<string> CardMessageChanged;
		/// <summary>Evented state variable: MMIMessage</summary>
		public event StateVariableChangedEventHandler<byte[]> MMIMessageChanged;

		/// <summary>
		/// Constructor: requires that the service supports the 'urn:schemas-opencable-com:service:CAS:1' service type.
		/// </summary>
		/// <param name="service">UPnP service proxy.</param>
		public CAS1(Service service) : base(service)
		{
			// Require service type
			if (!CanAccess(service))
			{
				// CanAccess is virtual and is called from this constructor. A derived override
				// therefore runs before the derived constructor body has set any of its own
				// fields.
				throw new NotSupportedException();
			}
		}
		/// <summary>
		/// Check compatibility with a service instance.
		/// </summary>
		public static bool CompatibleWith(Service service)
		{
			// The type string is compared for exact equality, so a service reporting another
			// version, such as ":CAS:2", is not compatible. A null service throws here, which is
			// why FromServices skips nulls first.
			return service.ServiceTypeIdentifier == ServiceType;
		}
		/// <summary>
		/// Convert the compatible services to CAS1[].
		/// </summary>
		public static CAS1[] FromServices(Services services)
		{
			var servicesList = new ArrayList();
			foreach (Service service in services)
			{
				if (service == null)
					continue;

				if (CompatibleWith(service))
				{
					// The constructor repeats the base.CanAccess check. If it rejects a service,
					// NotSupportedException escapes and no array is returned for any of the
					// services.
					servicesList.Add(new CAS1(service));
				}
			}
			// An input with no compatible services yields an empty array, never null.
			return (CAS1[])servicesList.ToArray(typeof(CAS1));
		}
		/// <summary>
		/// Search a device for compatible services and convert to 'urn:schemas-opencable-com:service:CAS:1' instances.
		/// </summary>
		public static CAS1[] SearchAndCreate(Device baseDevice, bool includingChildDevices)
		{
			// Create services and convert
			return FromServices(new Services(baseDevice, ServiceType, includingChildDevices));
		}
		/// <summary>
		/// Search for all compatible services on the network and convert to 'urn:schemas-opencable-com:service:CAS:1' instances.
		/// </summary>
		public static CAS1[] DiscoverAndCreate()
		{
			// Search network and convert
			return FromServices(Discovery.FindServices(ServiceType));
		}

		/// <summary>
		/// Raises the CardStatusChanged event.
		/// </summary>
		protected virtual void OnCardStatusChanged(StateVariableChangedEventArgs<CardStatusEnum> e)
		{
			if (CardStatusChanged != null)
			{
				CardStatusChanged(this, e);
			}
		}
		/// <summary>
		/// Raises the DescramblingStatusChanged event.
		/// </summary>
		protected virtual void OnDescramblingStatusChanged(StateVariableChangedEventArgs<DescramblingStatusEnum> e)
		{
			if (DescramblingStatusChanged != null)
			{
				DescramblingStatusChanged(this, e);
			}
		}
		/// <summary>
		/// Raises the CardMessageChanged event.
		/// </summary>
		protected virtual void OnCardMessageChanged(StateVariableChangedEventArgs<string> e)
		{
			if (CardMessageChanged != null)
			{
				CardMessageChanged(this, e);
			}
		}
		/// <summary>
		/// Raises the MMIMessageChanged event.
		/// </summary>
		protected virtual void OnMMIMessageChanged(StateVariableChangedEventArgs<byte[]> e)
		{
			if (MMIMessageChanged != null)
			{
				MMIMessageChanged(this, e);
			}
		}
		/// <summary>Called when an evented state variable changes, raises the matching typed event.</summary>
		protected override void OnStateVariableChanged(StateVariableChangedEventArgs e)
		{
			// Any exception from the casts below or from a typed-event subscriber is discarded
			// here, so base.OnStateVariableChanged at the end always runs.
			try
			{
				switch (e.StateVarName)
				{
				case csStateVar_CardStatus:
					// A null value casts to a null string and parses to _Unknown. A value that is
					// not a string makes the cast throw, and the catch above swallows it.
					OnCardStatusChanged(new StateVariableChangedEventArgs<CardStatusEnum>(csStateVar_CardStatus, ParseCardStatus((string)(e.StateVarValue))));
					break;
				case csStateVar_DescramblingStatus:
					OnDescramblingStatusChanged(new StateVariableChangedEventArgs<DescramblingStatusEnum>(csStateVar_DescramblingStatus, ParseDescramblingStatus((string)(e.StateVarValue))));
					break;
				case csStateVar_CardMessage:
					OnCardMessageChanged(new StateVariableChangedEventArgs<string>(csStateVar_CardMessage, (string)(e.StateVarValue)));
					break;
				case csStateVar_MMIMessage:
					// The raw value must already be a byte[]. Null passes through to subscribers
					// as null.
					OnMMIMessageChanged(new StateVariableChangedEventArgs<byte[]>(csStateVar_MMIMessage, (byte[])(e.StateVarValue)));
					break;
				}
			}
			catch
			{
			}

            // This runs after the typed event, so typed subscribers see a change before the base
            // handling does, even when the typed dispatch failed.
            base.OnStateVariableChanged(e);
		}

		/// <summary>Convert from a string to <see cref="CardStatusEnum"/>.</summary>
		/// <param name="value">String equal to one of the allowed values for the <see cref="CardStatusEnum" /> type.</param>
		protected CardStatusEnum ParseCardStatus(string value)
		{
			switch (value)
			{
			case csAllowedVal_CardStatus_Inserted:
				return CardStatusEnum.Inserted;
			case csAllowedVal_CardStatus_Removed:
				return CardStatusEnum.Removed;
			case csAllowedVal_CardStatus_Error:
				return CardStatusEnum.Error;
			case csAllowedVal_CardStatus_FirmwareUpgrade:
				return CardStatusEnum.FirmwareUpgrade;
			default:
				return CardStatusEnum._Unknown;
			}
		}
		/// <summary>Convert from a <see cref="CardStatusEnum"/> to a string.</summary>
		protected string ToStringCardStatus(CardStatusEnum value)
		{
			switch (value)
			{
			case CardStatusEnum.Inserted:
				return csAllowedVal_CardStatus_Inserted;
			case CardStatusEnum.Removed:
				return csAllowedVal_CardStatus_Removed;
			case CardStatusEnum.Error:
				return csAllowedVal_CardStatus_Error;
			case CardStatusEnum.FirmwareUpgrade:
				return csAllowedVal_CardStatus_FirmwareUpgrade;
			default:
				// Only _Unknown, or a value outside the enum, reaches this default.
				return "";
			}
		}
		/// <summary>Convert from a string to <see cref="DescramblingStatusEnum"/>.</summary>
		/// <param name="value">String equal to one of the allowed values for the <see cref="DescramblingStatusEnum" /> type.</param>
		protected DescramblingStatusEnum ParseDescramblingStatus(string value)
		{
			switch (value)
			{
			case csAllowedVal_DescramblingStatus_Unknown:
				return DescramblingStatusEnum.Unknown;
			case csAllowedVal_DescramblingStatus_Possible:
				return DescramblingStatusEnum.Possible;
			case csAllowedVal_DescramblingStatus_Possiblepurchasedialogue:
				return DescramblingStatusEnum.Possiblepurchasedialogue;
			case csAllowedVal_DescramblingStatus_Possibletechnicaldialogue:
				return DescramblingStatusEnum.Possibletechnicaldialogue;
			case csAllowedVal_DescramblingStatus_Notpossiblenoentitlement:
				return DescramblingStatusEnum.Notpossiblenoentitlement;
			case csAllowedVal_DescramblingStatus_Notpossibletechnicalreason:
				return DescramblingStatusEnum.Notpossibletechnicalreason;
			default:
				return DescramblingStatusEnum._Unknown;
			}
		}
		/// <summary>Convert from a <see cref="DescramblingStatusEnum"/> to a string.</summary>
		protected string ToStringDescramblingStatus(DescramblingStatusEnum value)
		{
			switch (value)
			{
			case DescramblingStatusEnum.Unknown:
				return csAllowedVal_DescramblingStatus_Unknown;
			case DescramblingStatusEnum.Possible:
				return csAllowedVal_DescramblingStatus_Possible;
			case DescramblingStatusEnum.Possiblepurchasedialogue:
				return csAllowedVal_DescramblingStatus_Possiblepurchasedialogue;
			case DescramblingStatusEnum.Possibletechnicaldialogue:
				return csAllowedVal_DescramblingStatus_Possibletechnicaldialogue;
			case DescramblingStatusEnum.Notpossiblenoentitlement:
				return csAllowedVal_DescramblingStatus_Notpossiblenoentitlement;
			case DescramblingStatusEnum.Notpossibletechnicalreason:
				return csAllowedVal_DescramblingStatus_Notpossibletechnicalreason;
			default:
				return "";
			}
		}
		/// <summary>Convert from a string to <see cref="CaptureModeEnum"/>.</summary>
		/// <param name="value">String equal to one of the allowed values for the <see cref="CaptureModeEnum" /> type.</param>
		protected CaptureModeEnum ParseCaptureMode(string value)
		{
			switch (value)
			{
			case csAllowedVal_CaptureMode_Live:
				return CaptureModeEnum.Live;
			case csAllowedVal_CaptureMode_Buffer:
				return CaptureModeEnum.Buffer;
			case csAllowedVal_CaptureMode_Record:
				return CaptureModeEnum.Record;
			default:
				return CaptureModeEnum._Unknown;
			}
		}
		/// <summary>Convert from a <see cref="CaptureModeEnum"/> to a string.</summary>
		protected string ToStringCaptureMode(CaptureModeEnum value)
		{
			switch (value)
			{
			case CaptureModeEnum.Live:
				return csAllowedVal_CaptureMode_Live;
			case CaptureModeEnum.Buffer:
				return csAllowedVal_CaptureMode_Buffer;
			case CaptureModeEnum.Record:
				return csAllowedVal_CaptureMode_Record;
			default:
				return "";
			}
		}

		/// <summary>Invoke the GetCardStatus action.</summary>
		public void GetCardStatus(out CardStatusEnum currentCardStatus, out string currentCardManufacturer, out string currentCardVersion, out bool currentDaylightSaving, out uint currentEALocationCode, out byte currentRatingRegion, out int currentTimeZone)
		{
			object[] _params = new object[] { };
			// The output positions are fixed by the action's argument order: status, manufacturer,
			// version, daylight saving, EA location code, rating region, time zone.
			object[] _out = InvokeAction(csAction_GetCardStatus, _params);

			currentCardStatus = ParseCardStatus((string)_out[0]);
			currentCardManufacturer = (string)_out[1];
			currentCardVersion = (string)_out[2];
			currentDaylightSaving = (bool)_out[3];
			// Unboxing needs the exact boxed type. A boxed int here throws InvalidCastException
			// rather than converting to uint. The same applies to the byte and int casts below.
			currentEALocationCode = (uint)_out[4];
			currentRatingRegion = (byte)_out[5];
			// The property documents -720 to 840 in steps of 30. That allows (840 + 720) / 30 + 1
			// = 53 distinct values.
			currentTimeZone = (int)_out[6];
		}
		/// <summary>Invoke the GetEntitlement action.</summary>
		public void GetEntitlement(uint newChannelNumber, uint newSourceId, out DescramblingStatusEnum currentEntitlement, out string entitlementMessage)
		{
			// The order is channel number, then source id, matching the action's input order.
			// Swapping them still compiles.
			object[] _params = new object[] { newChannelNumber, newSourceId };
			object[] _out = InvokeAction(csAction_GetEntitlement, _params);

			currentEntitlement = ParseDescramblingStatus((string)_out[0]);
			entitlementMessage = (string)_out[1];
		}
		/// <summary>Invoke the NotifyMmiClose action.</summary>
		public void NotifyMmiClose(byte mMIDialogNumber)
		{
			object[] _params = new object[] { mMIDialogNumber };
			// The action has no output values, so _out is unused. Failures surface only as
			// exceptions from InvokeAction.
			object[] _out = InvokeAction(csAction_NotifyMmiClose, _params);

		}
		/// <summary>Invoke the SetChannel action.</summary>
		public bool SetChannel(uint newChannelNumber, uint newSourceId, CaptureModeEnum newCaptureMode)
		{
			// Passing CaptureModeEnum._Unknown sends an empty string as the capture mode.
			object[] _params = new object[] { newChannelNumber, newSourceId, ToStringCaptureMode(newCaptureMode) };
			object[] _out = InvokeAction(csAction_SetChannel, _params);

			// The first output value must be a boxed bool, or the cast throws.
			return (bool)_out[0];
		}
		/// <summary>Invoke the SetPreferredLanguage action.</summary>
		public void SetPreferredLanguage(string newLanguage)
		{
			// The language is sent unchanged. The three-character length documented on the
			// Language property is not checked here.
			object[] _params = new object[] { newLanguage };
			object[] _out = InvokeAction(csAction_SetPreferredLanguage, _params);

		}

		/// <summary>Check a service meets all the requirements to be used through this wrapper.</summary>
		public override bool CanAccess(Service service)
		{
			// && short-circuits, so the type check only runs once the base requirements pass.
			return base.CanAccess(service) && CompatibleWith(service);
		}

		/// <summary>Typed evented property: string; (no allowed value list).</summary>
		public string CardManufacturer
		{
			get
			{
				return QueryStateVariable<string>(csStateVar_CardManufacturer);
			}
		}
		/// <summary>Raw evented property.</summary>
		public string CardStatusString
		{
			get
			{
				// This raw getter lets query failures propagate. The CardStatus property below
				// turns them into _Unknown.
				return QueryStateVariable<string>(csStateVar_CardStatus);
			}
		}
		/// <summary>Evented property: CardStatus &lt;- CardStatusEnum.</summary>
		public CardStatusEnum CardStatus
		{
			get
			{
				// Any failure, whether from the query or from parsing, reads as _Unknown. Callers
				// cannot tell a lost connection from an unrecognized status.
				try { return ParseCardStatus(this.CardStatusString); } catch { }
				return CardStatusEnum._Unknown;
			}
		}
		/// <summary>Typed evented property: bytes; at least 1 byte. Optional.</summary>
		public byte[] ApplicationList
		{
			get
			{
				return QueryStateVariable<byte[]>(csStateVar_ApplicationList);
			}
		}
		/// <summary>Typed evented property: int; 1;65535; step 1.</summary>
		public uint SourceId
		{
			get
			{
				// The documented range is 1 to 65535, so a value of 0 is outside it even though
				// uint allows it.
				return QueryStateVariable<uint>(csStateVar_SourceId);
			}
		}
		/// <summary>Typed evented property: int; 1;65535; step 1. Optional.</summary>
		public uint VirtualChannelNumber
		{
			get
			{
				return QueryStateVariable<uint>(csStateVar_VirtualChannelNumber);
			}
		}
		/// <summary>Raw evented property.</summary>
		public string DescramblingStatusString
		{
			get
			{
				return QueryStateVariable<string>(csStateVar_DescramblingStatus);
			}
		}
		/// <summary>Evented property: DescramblingStatus &lt;- DescramblingStatusEnum.</summary>
		public DescramblingStatusEnum DescramblingStatus
		{
			get
			{
				try { return ParseDescramblingStatus(this.DescramblingStatusString); } catch { }
				return DescramblingStatusEnum._Unknown;
			}
		}
		/// <summary>Typed evented property: string; (no allowed value list). Optional.</summary>
		public string DescramblingMessage
		{
			get
			{
				return QueryStateVariable<string>(csStateVar_DescramblingMessage);
			}
		}
		/// <summary>Typed evented property: boolean; (no allowed value list).</summary>
		public bool DaylightSaving
		{
			get
			{
				return QueryStateVariable<bool>(csStateVar_DaylightSaving);
			}
		}
		/// <summary>Typed evented property: string; (no allowed value list).</summary>
		public string CardMessage
		{
			get
			{
				return QueryStateVariable<string>(csStateVar_CardMessage);
			}
		}
		/// <summary>Typed evented property: string; (no allowed value list).</summary>
		public string CardVersion
		{
			get
			{
				return QueryStateVariable<string>(csStateVar_CardVersion);
			}
		}
		/// <summary>Typed evented property: int; -720;840; step 30.</summary>
		public int TimeZone
		{
			get
			{
				return QueryStateVariable<int>(csStateVar_TimeZone);
			}
		}
		/// <summary>Typed evented property: bytes; at least 1 byte.</summary>
		public byte[] MMIMessage
		{
			get
			{
				return QueryStateVariable<byte[]>(csStateVar_MMIMessage);
			}
		}
		/// <summary>Typed evented property: int; (no allowed value list).</summary>
		public uint EALocationCode
		{
			get
			{
				return QueryStateVariable<uint>(csStateVar_EALocationCode);
			}
		}
		/// <summary>Typed evented property: ui1; (no allowed value list).</summary>
		public byte RatingRegion
		{
			get
			{
				return QueryStateVariable<byte>(csStateVar_RatingRegion);
			}
		}
		/// <summary>Typed evented property: string; atleast 3 and at most 3. Capitalization not enforced.</summary>
		public string Language
		{
			get
			{
				return QueryStateVariable<string>(csStateVar_Language);
			}
		}
		/// <summary>Typed evented property: ui1; 0;15; step 1.</summary>
		public byte AARGTYPEMMIDialogNumber
		{
			get
			{
				// The documented range is 0 to 15, which is the byte that NotifyMmiClose expects
				// as its dialog number.
				return QueryStateVariable<byte>(csStateVar_AARGTYPEMMIDialogNumber);
			}
		}
		/// <summary>Typed evented property: boolean; (no allowed value list).</summary>
		public bool AARGTYPEPCRLock
		{
			get
			{
				return QueryStateVariable<bool>(csStateVar_AARGTYPEPCRLock);
			}
		}
		/// <summary>Raw evented property.</summary>
		public string CaptureModeString
		{
			get
			{
				return QueryStateVariable<string>(csStateVar_CaptureMode);
			}
		}
		/// <summary>Evented property: CaptureMode &lt;- CaptureModeEnum.</summary>
		public CaptureModeEnum CaptureMode
		{
			get
			{
				try { return ParseCaptureMode(this.CaptureModeString); } catch { }
				return CaptureModeEnum._Unknown;
			}
		}
	}
}
