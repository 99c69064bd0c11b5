using System;

namespace TalneNia.TS
{
    /// <summary>
    /// A fixed-capacity byte FIFO. TSSectionParser collects section bytes that span packets in it;
    /// DigitalRecorder regroups a stream into whole chunks with it.
    /// </summary>
    public class RingBuffer
    {
        private byte[] buffer;
        private int head;
        private int count;

        public RingBuffer(int capacity)
        {
            buffer = new byte[capacity];
        }

        /// <summary>
        /// Bytes held.
        /// </summary>
        public int Count
        {
            get { return count; }
        }

        /// <summary>
        /// The byte at position index counted from the oldest byte held.
        /// </summary>
        public byte this[int index]
        {
            get
            {
                if (index < 0 || index >= count)
                    throw new IndexOutOfRangeException("RingBuffer index " + index + " of " + count);
                return buffer[(head + index) % buffer.Length];
            }
        }

        public void Empty()
        {
            head = 0;
            count = 0;
        }

        /// <summary>
        /// Appends the first length bytes of data; a length of 0 appends the whole array
        /// (TSSectionParser passes arrays cut to size with 0, DigitalRecorder the bytes read).
        /// Throws when the bytes do not fit, leaving the buffer as it was.
        /// </summary>
        public void Write(byte[] data, int length)
        {
            if (length == 0)
                length = data.Length;
            if (length > buffer.Length - count)
                throw new InvalidOperationException("RingBuffer full: " + count + " + " + length + " > " + buffer.Length);
            int tail = (head + count) % buffer.Length;
            int first = Math.Min(length, buffer.Length - tail);
            Buffer.BlockCopy(data, 0, buffer, tail, first);
            Buffer.BlockCopy(data, first, buffer, 0, length - first);
            count += length;
        }

        /// <summary>
        /// Returns the oldest length bytes; they are removed unless peek is true. Throws when fewer
        /// are held.
        /// </summary>
        public byte[] Read(int length, bool peek)
        {
            if (length < 0 || length > count)
                throw new InvalidOperationException("RingBuffer holds " + count + " bytes, " + length + " asked");
            byte[] result = new byte[length];
            int first = Math.Min(length, buffer.Length - head);
            Buffer.BlockCopy(buffer, head, result, 0, first);
            Buffer.BlockCopy(buffer, 0, result, first, length - first);
            if (!peek)
            {
                head = (head + length) % buffer.Length;
                count -= length;
            }
            return result;
        }
    }
}
