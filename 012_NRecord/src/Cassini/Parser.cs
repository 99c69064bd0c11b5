/*
 * Splits a request byte buffer into lines and fields without decoding it first. ByteParser moves a
 * cursor through the buffer and returns ByteString views that share the same array. ByteString
 * then searches, slices and splits those views, and copies or decodes bytes only when GetBytes or
 * GetString is called.
 */
using System;
using System.Collections;

namespace Cassini {
//
// Parser for byte strings
//
internal class ByteParser {
    private byte[]  _bytes;
    private int     _pos;

    public ByteParser(byte[] bytes) {
        _bytes = bytes;
        _pos = 0;
    }

    public int CurrentOffset {
        get { return _pos;}
    }


    /// <summary>
    /// Returns the bytes up to the next LF and moves past it, dropping one CR before the LF. For
    /// example, "GET /\r\nHost: x" yields "GET /" (LF at 6, length 6 minus the CR), then "Host: x",
    /// then null. A bare "\r\n" yields an empty ByteString, not null, so callers can tell a blank
    /// line from the end.
    /// </summary>
    public ByteString ReadLine() {
        ByteString line = null;

        for (int i = _pos; i < _bytes.Length; i++) {
            if (_bytes[i] == 0xa) {
                int len = i - _pos;

                if (len > 0 && _bytes[i-1] == 0xd)
                    len--;

                line = new ByteString(_bytes, _pos, len);
                _pos = i+1;

                return line;
            }
        }

        // Trailing bytes with no LF still form a final line; null is returned only when the cursor
        // is already at the end.
        if (_pos < _bytes.Length)
            line = new ByteString(_bytes, _pos, _bytes.Length - _pos);

        _pos = _bytes.Length;

        return line;
    }
}


//
// An array of bytes and count to treat it as a string
//
internal class ByteString {
    private byte[]  _bytes;
    private int     _offset;
    private int     _length;

    public ByteString(byte[] bytes, int offset, int length) {
        _bytes = bytes;
        _offset = offset;
        _length = length;
    }

    public byte[]   Bytes {get {return _bytes;}}
    public bool     IsEmpty {get {return _bytes == null || _length == 0;}}
    public int      Length { get {return _length;}}
    public int      Offset { get {return _offset;}}

    public byte this[int index] {
        get { return _bytes[_offset + index];}
    }

    public string GetString() {
        return GetString(System.Text.Encoding.UTF8);
    }


    public string GetString(System.Text.Encoding enc) {
        if (IsEmpty)
            return String.Empty;
        
        return enc.GetString(_bytes, _offset, _length);
    }


    public byte[] GetBytes() {
        byte[] newBytes = new byte[_length];

        if (_length > 0)
            Buffer.BlockCopy(_bytes, _offset, newBytes, 0, _length);

        return newBytes;
    }


    public int IndexOf(char ch) {
        return IndexOf(ch, 0);
    }

    /// <summary>
    /// Each byte is compared with the low byte of ch, so this suits single-byte separators.
    /// </summary>
    public int IndexOf(char ch, int offset) {
        for (int i = offset; i < _length; i++) {
            if (this[i] == (byte)ch)
                return i;
        }

        return -1;
    }

    public ByteString Substring(int offset) {
        return Substring(offset, _length - offset);
    }

    public ByteString Substring(int offset, int len) {
        return new ByteString(_bytes, _offset + offset, len);
    }


    /// <summary>
    /// A run of separators counts as one. A leading separator yields an empty first element and a
    /// trailing one yields none, so splitting "a  b " on a space gives "a" and "b".
    /// </summary>
    public ByteString[] Split(char sep) {
        ArrayList t = new ArrayList();

        int str = 0;

        while (str < _length) {
            int i = IndexOf(sep, str);

            if (i < 0)
                break;

            t.Add(Substring(str, i - str));

            str = i+1;

            // Skip over any repeating separators

            while (str < _length && this[str] == (byte)sep)
                str++;
        }

        // Add the last element

        if (str < _length)
            t.Add(Substring(str, _length - str));

        int n = t.Count;

        ByteString[] a = new ByteString[n];

        for (int j = 0; j < n; j++)
            a[j] = (ByteString) t[j];

        return a;
    }
}
}
