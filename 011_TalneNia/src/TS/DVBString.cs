/*
 * Decodes DVB SI and ATSC PSIP text fields into .NET strings. The first byte of a field chooses
 * the character table: a one-byte selector, a three-byte 0x10 form naming an ISO 8859 part,
 * UTF-16, Big5, or a Huffman-compressed body. Fields with no selector byte are read as ISO 6937.
 * The two lookup arrays are built once by the static initializers, and the code-pages provider
 * must be registered before they are built. Decoded text then has the 0x8A control character
 * turned into a newline.
 */
namespace TalneNia.TS
{
  using NorveRix;
  using System;
  using System.Linq;
  using System.Text;

  // DVB SI and PSIP strings decoded to Unicode

  static class DVBString
  {
    /// <summary>
    /// Declared first so its initializer registers the code-pages provider before the two lookup
    /// tables below ask for ISO 8859 and other code pages.
    /// </summary>
    static bool registered = RegisterCodePages();
    /// <summary>
    /// Indexed directly by a one-byte selector from 0x00 to 0x1E.
    /// </summary>
    static Encoding[] firstByteLookup = FirstByteLookup();
    /// <summary>
    /// Indexed by the third byte of a 0x10 selector, which gives the ISO 8859 part number.
    /// </summary>
    static Encoding[] thirdByteLookup = ThirdByteLookup();
    static Encoding defaultEncoding = null;

    // registers the code pages provider and reads the default DVB code page setting
    static bool RegisterCodePages()
    {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      defaultEncoding = Encoding.GetEncoding(SettingsHelper.GetInstance().GetSetting("/Settings/General/DefaultDVBCodePage", "iso-8859-1"));
      return true;
    }

    /// <summary>
    /// Reads length bytes at offset and returns the decoded text. A length of zero gives an empty
    /// string. The selector byte or bytes are skipped by moving offset forward and shrinking length
    /// to match.
    /// </summary>
    public static String ParseString(byte[] data, int offset, int length)
    {
      if (length == 0)
        return "";

      // Created on the first call and reused by every later call.
      if (iso6937 == null)
      {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // iso6937 needs pages too
        iso6937 = new ISO6937();
      }
      Encoding dstr = null;

      byte b = data[offset];

      // The 0x10 form is the selector plus two more bytes, and the third byte names the part. For
      // example, 0x10 0x00 0x05 uses iso-8859-5 for the rest of the field.
      if (b == 0x10) //three bytes
      {
        offset++;
        length--;
        byte b1 = data[offset]; offset++;
        length--;
        byte b2 = data[offset]; offset++;
        length--;

        if (b2 <= 0xF)
        {
          dstr = thirdByteLookup[b2];
        }
        else
        {
          // A part number above 0xF is out of the table's range, so Latin-1 is used.
          dstr = thirdByteLookup[0];
        }
      }
      else if (b == 0x11) //unicode utf-16 - 16bits per character
      {
        dstr = Encoding.BigEndianUnicode;
        offset++;
        length--;
      }
      else if (b == 0x14) /* Big5 subset of ISO10646 standard */
      {
        dstr = Encoding.GetEncoding("big5");
        offset++;
        length--;
      }
      else if (b < 0x1F)
      {
        if (b < 0x20)
        {
          // For example, selector 0x01 uses iso-8859-5 and 0x15 uses utf-8, as set in
          // FirstByteLookup.
          dstr = firstByteLookup[b];
        }
        else
        {
          dstr = firstByteLookup[0];
        }
        offset++;
        length--;
      }
      else if (b == 0x1F)
      {
        // The byte after 0x1F names the Huffman table. Only values 1 and 2 are decoded, and any
        // other value gives an empty string.
        if (data[offset + 1] == 1 || data[offset + 1] == 2)
        {
        //Huffman table
          byte[] tempBytes = GetBytes(data, offset, length + 1);
          string text = HuffmanString.DecodeString(tempBytes, tempBytes.Length);
          // Drops one trailing NUL from the decoded text.
          if (text != "" && text[text.Length - 1] == (char)0)
            text = text.Substring(0, text.Length - 1);
          return text;
        }
        else  /* ATSC A/65 */
        {
          return "";
        }
      }
      // Only a first byte of 0x20 or above reaches this point with no encoding chosen, so the
      // whole field, first byte included, is read as ISO 6937.
      if (dstr == null)
      {
        if (iso6937 != null)
        {
          byte[] tempByte = data.Skip(offset).Take(length).ToArray();
          return iso6937.GetString(tempByte);
        }
      }

      string res = dstr.GetString(data, offset, length);

      // Only one of the two replacements runs. The two-character pair is checked first so that its
      // leading character is removed together with 0x8A.
      if (res.Contains("Â\x8A"))
      {
        // multiple byte caracter getting changed to "Â\x8A" instead of "\x8A" (only in Vista)
        res = res.Replace("Â\x8A", "\n");
      }
      else if (res.Contains("\x8A"))
      {
        // new lines might be represented by this charachter and are not displayed properly
        res = res.Replace("\x8A", "\n");
      }

      return res;
    }

    //From http://www.dvbservices.com/services/specinfo.jsp?id=31
    //For a full table of characters, use the contents from http://www.etsi.org/services_products/freestandard/home.asp to obtain the appropriate document from ETSI's free downloadable collection.
    //common document used is EN 300468 (PART 1)

    static Encoding[] ThirdByteLookup()
    {
      Encoding[] tempEncoding = new Encoding[16];
      tempEncoding[0] = Encoding.GetEncoding("iso-8859-1");
      for (int i = 1; i < 16; i++)
      {
        //missing iso codepages
        //do not warn about iso-8859-11(it's unassigned) and iso-8859-12(not available)
        //D: "standard Latin-1" - but also does not exists
        //E: D & Hebrew
        try
        {
          switch (i)
          {
            case 10:
            case 12:
            case 14: //for diacritic crillic ?
              tempEncoding[i] = Encoding.GetEncoding("iso-8859-1");
              break;
            default:
              tempEncoding[i] = Encoding.GetEncoding("iso-8859-" + i);
              break;
          }
        }
        catch (Exception ex)
        {
          Logger.Debug(ex.Message);
          tempEncoding[i] = Encoding.GetEncoding("iso-8859-1");
        }
      }
      return tempEncoding;
    }

    /// <summary>
    /// Selectors without a case below, and any encoding that fails to load (logged as an error),
    /// map to Latin-1, so each of the 31 entries is non-null.
    /// </summary>
    static Encoding[] FirstByteLookup()
    {
      Encoding[] tempEncoding = new Encoding[31];
      for (int i = 0; i < 31; i++)
      {
        Encoding tempEnc = null;
        try
        {
          switch (i)
          {
            case 1:
              tempEnc = Encoding.GetEncoding("iso-8859-5");
              break;
            case 2:
              tempEnc = Encoding.GetEncoding("iso-8859-6");
              break;
            case 3:
              tempEnc = Encoding.GetEncoding("iso-8859-7");
              break;
            case 4:
              tempEnc = Encoding.GetEncoding("iso-8859-8");
              break;
            case 5:
              tempEnc = Encoding.GetEncoding("iso-8859-9");
              break;
            case 7:
              tempEnc = Encoding.GetEncoding("iso-8859-11");
              break;
            case 9:
              tempEnc = Encoding.GetEncoding("iso-8859-13");
              break;
            case 11:
              tempEnc = Encoding.GetEncoding("iso-8859-15");
              break;
            case 19:
              tempEnc = Encoding.GetEncoding("gb2312");
              break;
            case 20:
              tempEnc = Encoding.GetEncoding("big5");
              break;
            case 21:
              tempEnc = Encoding.GetEncoding("utf-8");
              break;
            default:
              tempEnc = Encoding.GetEncoding("iso-8859-1");
              break;
          }
        }
        catch (Exception ex)
        {
          Logger.Error(ex.Message);
          tempEnc = Encoding.GetEncoding("iso-8859-1");
        }
        tempEncoding[i] = tempEnc;
      }
      return tempEncoding;
    }

    /// <summary>
    /// Swaps the high and low bytes, so 0x1234 becomes 0x3412.
    /// </summary>
    static ushort bitrev16(ushort d)
    {
      return (ushort)(((d << 8) & 0xff00) + ((d >> 8) & 0x00ff));
    }

    /// <summary>
    /// Copies length bytes starting at offset into a new array. A length below 1 throws. An
    /// out-of-memory failure is rethrown as ArgumentOutOfRangeException.
    /// </summary>
    public static byte[] GetBytes(byte[] byteData, int offset, int length)
    {
      if (length < 1)
      {
        throw new ArgumentOutOfRangeException("GetBytes length wrong");
      }
      try
      {
        byte[] newBytes = new byte[length];
        for (int i = 0; i < length; i++)
        {
          newBytes[i] = byteData[offset + i];
        }
        return newBytes;
      }
      catch (OutOfMemoryException)
      {
        throw new ArgumentOutOfRangeException("GetBytes length wrong");
      }
    }

    static ISO6937 iso6937 = null;
  }
}
