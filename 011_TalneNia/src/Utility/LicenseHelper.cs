/*
 * Checks a license of the form payload:signature, both Base64, against the embedded RSA public key
 * using a SHA-512 signature check. It returns the payload's UTF-8 text only when the signature
 * holds and the text starts with DONATOR. Any other outcome, including malformed input and crypto
 * errors, returns null.
 */
using System.Security.Cryptography;
using System;
using System.Linq;

namespace TalneNia.Utility
{
    public class LicenseHelper
    {
        /// <summary>
        /// RSA public key in .NET XML form; with it licenses can only be verified, so they must be
        /// signed with the matching private key.
        /// </summary>
        private const string publicKey = "<RSAKeyValue><Modulus>uZu3Xa53+aBGK22WABtLAa+nsjBJ5H25w4H/gxTozGgqGcoUhmCOLV0IwPYZYwF1lYaK1Fmf7lXnlty5Ge+V4t0AwpF/RkQB0P3HiTsbdJw0obelYZ0MWvKdPNaiHFrDT8KkUy38n99rfiWqIKSgdXWdVLCkGBQjA42sHZyh8dICwf9IVD+d0ERD/iDYnmnjRdx19E9uoahO1EkSvCgM/C7aqMxV4a1m+SdqpUArRnYqKzgk7PAGHplR9VVc6pi0h8vxX5aH/ALvdQ6RS2CeM9MXxruMtMRVChi9Qg7QLw/fAcjkwa92ArJ8+Fk7OpdS5V2GILeXqKcY1M/2uJDsaQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static string VerifyData(string license)
        {
            if (!license.Contains(":"))
            {
                return null;
            }
            if (license == "none")
            {
                return null;
            }

            // Splits at the first colon, so "AAAA:BBBB" gives payload "AAAA" and signature "BBBB";
            // any later colons stay in the signature part.
            string hasheddata = license.Substring(0, license.IndexOf(":"));
            string sig = license.Substring(license.IndexOf(":") + 1);

            try
            {
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    System.Text.UTF8Encoding ByteConverter = new System.Text.UTF8Encoding();

                    // The first part is the signed payload despite its name; a part that is not
                    // Base64 throws, and the outer catch logs it before null is returned.
                    byte[] signedhashvalue = Convert.FromBase64String(hasheddata);
                    byte[] HashValue = Convert.FromBase64String(sig);

                    try
                    {
                        RSA.FromXmlString(publicKey);
                        SHA512Managed Hash = new SHA512Managed();
                        Hash.ComputeHash(HashValue);

                        // The payload is hashed with SHA-512 and checked against the signature; a
                        // false result falls through to null.
                        if (RSA.VerifyData(signedhashvalue,
                          CryptoConfig.MapNameToOID("SHA512"),
                          HashValue))
                        {
                            string donator = ByteConverter.GetString(signedhashvalue);

                            if (donator.StartsWith("DONATOR"))
                            {
                                return donator;
                            }
                        }
                    }
                    catch (CryptographicException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    finally
                    {
                        RSA.PersistKeyInCsp = false;
                    }
                }
            }
            catch (Exception ex)
            {
                NorveRix.Logger.Debug("Unexpected error checking license: " + ex.ToString());
            }
            return null;
        }
    }
}
