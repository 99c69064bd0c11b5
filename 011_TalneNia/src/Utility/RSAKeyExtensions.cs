using System;
using System.Security.Cryptography;
using System.Xml;

namespace TalneNia.Utility
{
    /// <summary>
    /// Loads the public key of an &lt;RSAKeyValue&gt; XML key (Modulus and Exponent, Base64) into an
    /// RSA instance on every runtime.
    /// </summary>
    public static class RSAKeyExtensions
    {
        public static void FromXmlString(this RSA rsa, string xmlString)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlString);
            if (doc.DocumentElement.Name != "RSAKeyValue")
            {
                throw new CryptographicException("Invalid XML RSA key.");
            }
            RSAParameters parameters = new RSAParameters();
            parameters.Modulus = Value(doc, "Modulus");
            parameters.Exponent = Value(doc, "Exponent");
            rsa.ImportParameters(parameters);
        }

        private static byte[] Value(XmlDocument doc, string name)
        {
            XmlNode node = doc.DocumentElement.SelectSingleNode(name);
            return node == null || node.InnerText == "" ? null : Convert.FromBase64String(node.InnerText);
        }
    }
}
