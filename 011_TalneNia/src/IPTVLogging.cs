/*
 * Turns IPTV stream URLs into log text that hides their paths and query strings. Both public
 * methods share the same parsing. A URL containing /live/ and ?token= keeps its prefix and the
 * parameter name; any other URL is cut at its third '/'; and input that fails parsing is replaced
 * entirely. Where text is hidden, EncryptString supplies a bracketed base64 value of the whole
 * input, encrypted to a fixed RSA public key, so only the holder of the matching private key can
 * recover it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using NorveRix;
using TalneNia.Utility;

namespace TalneNia
{
  public class IPTVLogging
  {
    private static int GetNthIndex(string s, char t, int n)
    {
      int count = 0;
      for (int i = 0; i < s.Length; i++)
      {
        if (s[i] == t)
        {
          count++;
          if (count == n)
          {
            return i;
          }
        }
      }
      return -1;
    }

    public static string HostOnlyForLogging(string plainText)
    {
      string result = plainText;
      try
      {
        if (!plainText.StartsWith("http") && !plainText.StartsWith("xc"))
          return plainText;

        if (plainText.Contains("/live/") && plainText.Contains("?token="))
        {
          string prefix = plainText.Substring(0, plainText.IndexOf("/live/") + 6);
          string postfix = plainText.Substring(plainText.LastIndexOf('/') + 1);
          postfix = postfix.Substring(0, postfix.IndexOf('='));
          result = prefix + "xxx/yyy/" + postfix + "=.... [" + EncryptString(plainText) + "]";
        }
        else
        {
          int i = GetNthIndex(plainText, '/', 3);
          if (i == -1)
          {
            result = "[" + EncryptString(plainText) + "]";
          }
          else
          {
            string host = plainText.Substring(0, i);
            string postfix = "";
            if (plainText.Contains("?"))
            {
              postfix = plainText.Substring(plainText.LastIndexOf('/') + 1);
              postfix = postfix.Substring(0, postfix.IndexOf('?'));
            }
            else
            {
              postfix = plainText.Substring(plainText.LastIndexOf('/') + 1);
            }
            result = host + "/...";
          }
        }
      }
      catch (Exception)
      {
        result = "[" + EncryptString(plainText) + "]";
      }
      return result;
    }

    public static string ObfuscateForLogging(string plainText)
    {
      // A general setting, false by default, turns masking off and returns the input as given.
      if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DisableIPTVObfuscation", false))
        return plainText;

      string result = plainText;
      try
      {
        if (plainText.Contains("/live/") && plainText.Contains("?token="))
        {
          string prefix = plainText.Substring(0, plainText.IndexOf("/live/") + 6);
          string postfix = plainText.Substring(plainText.LastIndexOf('/') + 1);
          postfix = postfix.Substring(0, postfix.IndexOf('='));
          result = prefix + "xxx/yyy/" + postfix + "=.... [" + EncryptString(plainText) + "]";
        }
        else
        {
          int i = GetNthIndex(plainText, '/', 3);
          if (i == -1)
          {
            result = "[" + EncryptString(plainText) + "]";
          }
          else
          {
            string host = plainText.Substring(0, i);
            string postfix = "";
            if (plainText.Contains("?"))
            {
              postfix = plainText.Substring(plainText.LastIndexOf('/') + 1);
              postfix = postfix.Substring(0, postfix.IndexOf('?'));
            }
            else
            {
              postfix = plainText.Substring(plainText.LastIndexOf('/') + 1);
            }
            result = host + "/.../" + postfix + "?....  [" + EncryptString(plainText) + "]";
          }
        }
      }
      catch (Exception)
      {
        result = "[" + EncryptString(plainText) + "]";
      }
      return result;
    }

    /// <summary>
    /// Uses hybrid encryption. A new AES key and IV from Aes.Create encrypt the UTF-8 bytes, and
    /// the AES key is wrapped with the RSA public key using the PKCS#1 key-exchange formatter. The
    /// base64 output is the wrapped key, then the IV (16 bytes for AES), then the ciphertext. The
    /// wrapped key is as long as the RSA modulus, so a reader splits on that length.
    /// </summary>
    private static string EncryptString(string plainText)
    {
      using (RSA rsa = RSA.Create())
      {
        StringBuilder publicKey = new StringBuilder();
        publicKey.Append("<RSAKeyValue>");
        publicKey.Append("<Modulus>uxn+qLUHf+Atmnd0kcnrnjHHZFTRojFuU5cnEP6im6mPfIx+mqVQZ0NlQU7ZcxzCxCKbkReZrUl4ef1X0HtIwl0IimFyfeIQy1Eg3hYUdLOfkwhgZYZdIv1mP+XSxpndkr8pI0Pv1/01LpyxDWU8IEV2mjkQ4cwjRlU0FwG/WGIARw+RBUSOfYjMwg7rIPH0X/UemZfbMkOCX8JxUunzrKsS5hpqVCLHa5yA5CMZElmZ0SMErbpmpYczexRAPEXX2z/fBR+aYl5eNYqSDj1n1mxeVHP7H4RXISN3+LaUXlphPflBMCUp1A4SgxzNxZiFeBZ/5T09t/bBLg4dfgjqcQ==</Modulus>");
        publicKey.Append("<Exponent>AQAB</Exponent>");
        publicKey.Append("</RSAKeyValue>");
        RSAKeyExtensions.FromXmlString(rsa, publicKey.ToString());

        byte[] data = Encoding.UTF8.GetBytes(plainText);

        Aes aes = Aes.Create();
        byte[] encryptedBytes = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        byte[] key = new RSAPKCS1KeyExchangeFormatter(rsa).CreateKeyExchange(aes.Key);
        byte[] buffer = new byte[key.Length + aes.IV.Length + encryptedBytes.Length];
        System.Buffer.BlockCopy(key, 0, buffer, 0, key.Length);
        System.Buffer.BlockCopy(aes.IV, 0, buffer, key.Length, aes.IV.Length);
        System.Buffer.BlockCopy(encryptedBytes, 0, buffer, key.Length + aes.IV.Length, encryptedBytes.Length);
        return Convert.ToBase64String(buffer);
      }
    }
  }
}
