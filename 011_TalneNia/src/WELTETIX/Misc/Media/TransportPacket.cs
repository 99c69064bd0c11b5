/*
 * Reads fields straight from 188-byte MPEG-2 transport stream packets held in a byte array,
 * without copying it. Each reader wraps the shared buffer plus a start index, and moving StartIdx
 * calls Reset. One TransportPacket can therefore step through a buffer packet by packet while its
 * cached PID, adaptation field and clock readers are relocated or dropped. TransportPacketHelper
 * turns a packet's PCR into a raw 27 MHz count or a DateTime offset.
 */
using System;

namespace WELTETIX.Misc.Media
{
	abstract class ByteBufferHelper
	{
		private byte[] m_Data;
		private int m_StartIdx;

		/// <summary>
		/// Setting StartIdx here calls the derived Reset from the base constructor, before the
		/// derived constructor body runs, so Reset may rely only on field initializers.
		/// </summary>
		public ByteBufferHelper( byte[] buffer, int startIdx )
		{
			m_Data = buffer;
			this.StartIdx = startIdx;
		}

		public byte[] Data
		{
			get
			{
				return m_Data;
			}
		}

		public int StartIdx 
		{
			get
			{
				return m_StartIdx;
			}
			set
			{
				m_StartIdx = value;
				Reset();
			}
		}

		protected abstract void Reset();
	}

	class TSProgramClock : ByteBufferHelper
	{
		public const int Size = 6;

		public TSProgramClock( byte[] buffer, int startIdx )
			: base( buffer, startIdx )
		{
		}

		protected override void Reset()
		{
			// long.MinValue marks the clock as not yet decoded for the current position.
			m_Clock = long.MinValue;
		}

		private long m_Clock;

		/// <summary>
		/// Decodes the 33-bit base and 9-bit extension. Bytes 0–3 give the top 32 base bits, the
		/// high bit of byte 4 gives the lowest base bit, and the low bit of byte 4 plus byte 5 give
		/// the extension; the result is base × 300 + extension in 27 MHz ticks.
		/// </summary>
		public long Value
		{
			get
			{
				if ( m_Clock == long.MinValue )
				{
					long pcr = Data[StartIdx + 0];
					pcr <<= 8;
					pcr += Data[StartIdx + 1];
					pcr <<= 8;
					pcr += Data[StartIdx + 2];
					pcr <<= 8;
					pcr += Data[StartIdx + 3];
					pcr <<= 1;

					if ( Bits.IsSet( Data[StartIdx + 4], 0x80 ) )
						++pcr;

					long pcrExt = Data[StartIdx + 5];

					if ( Bits.IsSet( Data[StartIdx + 4], 0x01 ) )
						pcrExt += (256);

					m_Clock = pcr * 300 + pcrExt;
				}

				return m_Clock;
			}
		}

		public long ValueMS
		{
			get
			{
				// Rounds ticks to the nearest millisecond at 27,000 ticks per ms: 40,500 ticks
				// become (40,500 + 13,500) / 27,000 = 2.
				long ret = Value + 27000 / 2;

				return ret / 27000;
			}
		}
	}

	/// <summary>
	/// Reader for the adaptation field that follows the 4-byte packet header: byte 0 holds its
	/// length, byte 1 its flags, and the optional clocks start at byte 2.
	/// </summary>
	class TSAdaptationField : ByteBufferHelper
	{
		private TSProgramClock m_PCR;
		private TSProgramClock m_OPCR;

		public TSAdaptationField( byte[] buffer, int startIdx )
			: base( buffer, startIdx )
		{
		}

		public bool IsValid
		{
			get
			{
				return ( Length > 0 );
			}
		}

		public int Length
		{
			get
			{
				return Data[this.StartIdx + 0];
			}
		}

		public bool IsDiscontinuity
		{
			get
			{
				return Bits.IsSet( Data[this.StartIdx + 1], 0x80 );
			}
		}

		public bool IsRandomAccess
		{
			get
			{
				return Bits.IsSet( Data[this.StartIdx + 1], 0x40 );
			}
		}

		private bool HasPCR
		{
			get
			{
				return Bits.IsSet( Data[this.StartIdx + 1], 0x10 );
			}
		}

		private bool HasOPCR
		{
			get
			{
				return Bits.IsSet( Data[this.StartIdx + 1], 0x08 );
			}
		}

		public TSProgramClock PCR
		{
			get
			{
				if ( m_PCR == null && IsValid && HasPCR )
					m_PCR = new TSProgramClock( Data, StartIdx + 2 );

				return m_PCR;
			}
		}

		/// <summary>
		/// The OPCR follows the PCR when both are present, so its position moves by
		/// TSProgramClock.Size.
		/// </summary>
		public TSProgramClock OPCR
		{
			get
			{
				if ( m_OPCR == null && IsValid && HasOPCR )
				{
					int idx = StartIdx + 2;

					if ( HasPCR )
						idx += TSProgramClock.Size;

					m_OPCR = new TSProgramClock( Data, idx );
				}

				return m_OPCR;
			}
		}

		/// <summary>
		/// Moves cached clock readers to the new position if the flags there still announce them;
		/// otherwise it drops them, so the next access rebuilds them or returns null.
		/// </summary>
		protected override void Reset()
		{
			if ( m_PCR != null )
			{
				if ( IsValid && HasPCR )
					m_PCR.StartIdx = StartIdx + 2;
				else
					m_PCR = null;
			}

			if ( m_OPCR != null )
			{
				if ( IsValid && HasOPCR )
					m_OPCR.StartIdx = StartIdx + 2 + ( HasPCR ? TSProgramClock.Size : 0 );
				else
					m_OPCR = null;
			}
		}
	}

	class TransportPacket : ByteBufferHelper
	{
		public static int PacketLength = 188;
		public static byte SyncByte = 0x47;

		private int m_PID;
		private TSAdaptationField m_AdaptationField;

		public TransportPacket( byte[] buffer, int startIdx ) : base(buffer, startIdx)
		{
		}

		public bool IsValid
		{
			get
			{
				return ( Data[StartIdx] == SyncByte );
			}
		}

		public bool IsTransportError
		{
			get
			{
				return Bits.IsSet( Data[StartIdx + 1], 0x80 );
			}
		}

		public bool IsPayloadUnitStart
		{
			get
			{
				return Bits.IsSet( Data[StartIdx + 1], 0x40 );
			}
		}

		public bool IsTransportPriority
		{
			get
			{
				return Bits.IsSet( Data[StartIdx + 1], 0x20 );
			}
		}

		public bool IsScrambled
		{
			get
			{
				return AdaptationFieldControl == 0;
			}
		}

		public int TransportScramblingControl
		{
			get
			{
				return ( Data[StartIdx + 3] & 0xC0 );
			}
		}

		public int AdaptationFieldControl
		{
			get
			{
				return ( Data[StartIdx + 3] & 0x30 );
			}
		}

		public bool HasAdaptationField
		{
			get
			{
				return Bits.IsSet( Data[StartIdx + 3], 0x20 );
			}
		}

		public bool HasAdaptationData
		{
			get
			{
				return Bits.IsSet( Data[StartIdx + 3], 0x10 );
			}
		}

		public int ContinuityCounter
		{
			get
			{
				return ( Data[StartIdx + 3] & 0x0F );
			}
		}

		/// <summary>
		/// The PID is 13 bits taken from the low 5 bits of byte 1 and all of byte 2, so bytes 0x50
		/// 0x01 give 0x1001; reading it where the 0x47 sync byte is missing throws.
		/// </summary>
		public int PID
		{
			get
			{
				if ( m_PID < 0 )
				{
					if ( !IsValid )
						throw new Exception( "No transport stream header!" );

					m_PID = ( Data[StartIdx + 1] & 0x1F );
					m_PID <<= 8;
					m_PID += Data[StartIdx + 2];
				}

				return m_PID;
			}
		}

		public TSAdaptationField AdaptationField
		{
			get
			{
				if ( m_AdaptationField == null && HasAdaptationField )
				{
					m_AdaptationField = new TSAdaptationField( Data, StartIdx + 4 );
				}

				return m_AdaptationField;
			}
		}


		protected override void Reset()
		{
			// -1 forces the PID to be decoded again for the new packet.
			m_PID = -1;

			if ( m_AdaptationField != null )
			{
				if ( IsValid && HasAdaptationField )
					m_AdaptationField.StartIdx = StartIdx + 4;
				else
					m_AdaptationField = null;
			}
		}
	}

	class TransportPacketHelper
	{
		/// <summary>
		/// Returns false when the packet has no adaptation field or the field carries no PCR, and
		/// pcr is left unchanged then.
		/// </summary>
		public static bool GetPCR( TransportPacket tp, ref long pcr )
		{
			if ( tp.AdaptationField == null )
				return false;

			if ( tp.AdaptationField.PCR == null )
				return false;

			pcr = tp.AdaptationField.PCR.Value;

			return true;
		}

		/// <summary>
		/// Converts the PCR to milliseconds with rounding and adds them to DateTime.MinValue, so
		/// the results are stream-relative times that compare only with each other, not with
		/// wall-clock time.
		/// </summary>
		public static bool GetPCR( TransportPacket tp, ref DateTime pcr )
		{
			long value = 0;

			if ( !GetPCR( tp, ref value ) )
			{
				return false;
			}

			value += ( 27000 / 2 );
			value /= 27000;

			pcr = DateTime.MinValue;
			pcr = pcr.AddMilliseconds( value );

			return true;
		}
	}
}
