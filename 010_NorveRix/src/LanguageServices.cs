/*
 * Translates UI strings using an XML file chosen by the Language setting, and caches each lookup
 * in memory. GetInstance rebuilds the shared instance whenever that setting differs from the
 * language it last saw, and Reload rebuilds it unconditionally. Depending on settings, each
 * looked-up string can also be written to a translations.txt log as a Translation element. Strings
 * with no entry can be appended to the translation file itself.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;

namespace NorveRix
{
    public class LanguageServices
    {
        private static LanguageServices singleton = null;
        private static string lastLanguage = "";
        private XmlDocument translationDocument;
        /// <summary>
        /// Maps original text to its translated result. When no translation document is loaded, it
        /// only records which strings were already written to the log.
        /// </summary>
        private Hashtable translationCache = new Hashtable();
        /// <summary>
        /// Opened only when LogTranslations is "true"; File.CreateText empties any previous log
        /// each time an instance is built.
        /// </summary>
        private StreamWriter writer;
        private bool saveUnTranslatedStrings;
        private Hashtable translationLogCache = new Hashtable();
        private string translationFile = "";


        private LanguageServices()
        {
            SettingsHelper _setup = SettingsHelper.GetInstance();
            // Example: language "fr" gives <data directory>languages\fr.xml. The default setting
            // gives languages\default.xml, and a missing default file is not logged.
            translationFile = _setup.GetDataDirectory() + "languages\\" + _setup.GetSetting("/Settings/General/Language", "default") + ".xml";
            if (File.Exists(translationFile))
            {
                try
                {
                    translationDocument = new XmlDocument();
                    translationDocument.Load(translationFile);

                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error loading translations file: " + e.ToString());
                    translationDocument = null;
                }
            }
            else
            {
                if (!translationFile.ToLower().EndsWith("default.xml"))
                {
                    Logger.Debug("Translation file doesnt exist: " + translationFile);
                }
            }

            if (_setup.GetSetting("/Settings/General/LogTranslations", "false") == "true")
            {
                try
                {
                    string savedTranslations = _setup.GetDataDirectory() + "Languages\\translations.txt";
                    writer = File.CreateText(savedTranslations);
                }
                catch (Exception)
                {
                }
            }

            saveUnTranslatedStrings = false;

            if (_setup.GetSetting("/Settings/SaveUnTranslatedStrings", "false") == "true")
            {
                saveUnTranslatedStrings = true;
            }
        }

		public static LanguageServices GetInstance()
		{
			// The first call compares against the empty string, so any non-empty language setting
			// builds an instance.
			if (lastLanguage != SettingsHelper.GetInstance().GetSetting("/Settings/General/Language", "default"))
			{
                lastLanguage = SettingsHelper.GetInstance().GetSetting("/Settings/General/Language", "default");
                singleton = new LanguageServices();
			}
			return singleton;
		}

        public static void Reload()
        {
            singleton = new LanguageServices();
        }

        /// <summary>
        /// Same quoting as KeyCommandHelper.XPathLiteral: double quotes if possible, then single
        /// quotes, then concat for text holding both.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null)
            {
                value = "";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        public string GetTranslation(string text)
        {
            // SecurityElement.Escape replaces XML-special characters, so the text can sit inside a
            // double-quoted attribute in the written lines.
            string escapedText = System.Security.SecurityElement.Escape(text);
            // Without a translation document the text is returned unchanged, and the log still
            // gets each non-empty string once.
            if (translationDocument == null)
            {
                if (writer != null)
                {
                    if (!translationCache.Contains(text))
                    {
                        if (text != "")
                        {
                            translationCache[text] = text;
                            writer.WriteLine("  <Translation original=\"" + escapedText + "\" translated=\"" + escapedText + "\"/>");
                            writer.Flush();
                        }
                    }
                }
                return text;
            }

            if (translationCache.Contains(text))
            {
                return (string)translationCache[text];
            }

            string result = text;

            // XPathLiteral keeps quotes inside the text from breaking the query.
            string xpath = "/Translations/Translation[@original=" + XPathLiteral(text) + "]";
            XmlNode node = translationDocument.SelectSingleNode(xpath);

            if (node != null)
            {
                result = node.Attributes.GetNamedItem("translated").InnerText;
            }
            else
            {
                // Appends an identity entry and saves the whole file immediately. The cache write
                // below keeps this instance from appending the same text again.
                if (saveUnTranslatedStrings)
                {
                    XmlDocumentFragment df = translationDocument.CreateDocumentFragment();
                    string escapedInsertValue = escapedText;
                    df.InnerXml = "<Translation original=\"" + escapedInsertValue + "\" translated=\"" + escapedInsertValue + "\"/>";
                    XmlNode root = translationDocument.DocumentElement;
                    root.InsertAfter(df, root.LastChild);

                    translationDocument.Save(translationFile);
                }
            }

            // Writes one log line per cache miss; repeated lookups return from the cache above and
            // are not logged again.
            if (writer != null)
            {
                writer.WriteLine("  <Translation original=\"" + escapedText + "\" translated=\"" + System.Security.SecurityElement.Escape(result) + "\"/>");
                writer.Flush();
            }
            translationCache[text] = result;
            return result;
        }
    }
}
