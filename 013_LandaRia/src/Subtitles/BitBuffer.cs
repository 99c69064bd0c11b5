/*
 * Reads a byte array as a stream of 4-bit nibbles and 8-bit bytes. byteAligned records whether the
 * read position is at the start of data[index] or halfway through it. GetNibble alternates between
 * the high and low half of the current byte, moving index forward after the low half.
 */
namespace LandaRia.Subtitles
{
  public class BitBuffer
  {
    byte[] data;
    int nibble_offset;
    int index;
    bool byteAligned = true;

    public BitBuffer(byte[] data)
    {
      this.data = data;
      nibble_offset = 0;
      byteAligned = true;
    }

    public bool IsByteAligned()
    {
      return byteAligned;
    }

    public bool HasMoreData()
    {
      if ( (data.Length - index) > 1 ) return true;
      return false;
    }

    public int GetByte()
    {
      int ret = 0;
      // if we are in nibble_aligned mode, that is fairly easy
      if (byteAligned)
      {
        ret = data[index++];
      }
      else
      {
        // When unaligned, the result is the low half of this byte and the high half of the next.
        // For example, {0x12, 0x34} at index 0 gives 0x23, and alignment stays unchanged.
        ret = ((data[index] & 0x0F) << 4) |
            ((data[index + 1] & 0xF0) >> 4 );
        index++;
      }
      return ret;
    }

    public int GetNibble()
    {
      int ret = 0;
      // easy case first, we are byte aligned
      if (byteAligned)
      {
        ret = (data[index] & 0xF0) >> 4;
        byteAligned = false;
      }
      else
      {
        ret = data[index] & 0x0F;
        index++;
        byteAligned = true;
      }
      return ret;
    }
  }
}
