/*
 * Exposes a scalar SQL function, XmlLookup(xml, xpath), to SQLite queries. It parses the first
 * argument as an XML document and returns the inner text of the first node the XPath selects. An
 * empty or null document, no match, or any parse or query error gives an empty string instead of
 * an error.
 */
using System;
using System.Data.SQLite;
using System.Xml;

namespace NorveRix
{
    [SQLiteFunction(Name = "XmlLookup", Arguments = 2, FuncType = FunctionType.Scalar)]
    class SQLiteXmlLookup : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            try
            {
                string rawXML = Convert.ToString(args[0]);
                string xpathQuery = Convert.ToString(args[1]);

                if (rawXML.Length > 0)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(rawXML);
                    XmlNode node = xmlDoc.SelectSingleNode(xpathQuery);

                    if (node != null)
                    {
                        return node.InnerText;
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
