/*
 * Translates interface strings by looking them up in a per-language XML file of Translation
 * elements keyed by their original attribute, through one shared instance. GetInstance rebuilds
 * that instance when the configured language differs from the last one seen, and Reload rebuilds
 * it unconditionally. Construction finds and loads the file and may open a log. GetTranslation
 * checks a per-instance cache, then queries the document, and can append missing entries or log
 * lookups.
 */
namespace NorveRix
{
  using System;
  using System.Xml;
  using System.IO;
  using System.Collections;

  public class LanguageServices
  {
    XmlDocument translationDocument = null;
    StreamWriter writer = null;
    /// <summary>
    /// Maps original text to its result. It lets repeat lookups skip XPath and keeps each string
    /// from being logged or appended more than once per instance.
    /// </summary>
    Hashtable translationCache = new Hashtable();
    Hashtable translationLogCache = new Hashtable();
    string translationFile = "";
    bool saveUnTranslatedStrings=false;
    static LanguageServices singleton = new LanguageServices();

    /// <summary>
    /// Starts empty, so the first GetInstance call builds a fresh instance unless the language
    /// setting itself reads empty.
    /// </summary>
    static string lastLanguage = "";

    private LanguageServices()
    {
      SettingsHelper settingsHelper = SettingsHelper.GetInstance();

      if ((settingsHelper.GetSetting(" /Settings/General/Language", "default")) != "")
      {
        translationFile = settingsHelper.GetDataDirectory() +
          "languages" +
          System.IO.Path.DirectorySeparatorChar +
          settingsHelper.GetSetting(" /Settings/General/Language", "default") +
          ".xml";

        Logger.Debug("looking for translation file: " + translationFile);
        // The data directory is tried first, and the user data directory only when no file exists
        // there.
        if (!System.IO.File.Exists(translationFile))
        {
          translationFile = settingsHelper.GetUserDataDirectory() +
          "languages" +
          System.IO.Path.DirectorySeparatorChar +
          settingsHelper.GetSetting(" /Settings/General/Language", "default") +
          ".xml";
          Logger.Debug("translation file not found...looking for alternative " + translationFile);
        }

        if (System.IO.File.Exists(translationFile))
        {
          Logger.Debug("Using translation file " + translationFile);
          try
          {
            // Create a new XmlDocument
            translationDocument = new XmlDocument();

            // Load data
            translationDocument.Load(translationFile);
          }
          catch (Exception ex)
          {
            Logger.Error("Unexpected error loading translations file: " + ex.ToString());
            // A failed load leaves the document null, so GetTranslation returns input unchanged
            // and at most logs it.
            translationDocument = null;
          }
        }
        else
        {
          // A missing default.xml is not logged.
          if (!translationFile.ToLower().EndsWith("default.xml"))
          {
            Logger.Debug("Translation file doesnt exist: " + translationFile);
          }
        }
      }
      if (settingsHelper.GetSetting("/Settings/General/LogTranslations", "false") == "true")
      {
        try
        {
          string translationLogFile = settingsHelper.GetUserDataDirectory() +
            "languages" +
            System.IO.Path.DirectorySeparatorChar +
            "translations.txt";


          // CreateText truncates any earlier log, so each construction restarts translations.txt;
          // on failure writer stays null and logging is off.
          writer = File.CreateText(translationLogFile);
        }
        catch (Exception)
        {
        }
      }
      saveUnTranslatedStrings = false;
      if (settingsHelper.GetSetting("/Settings/SaveUnTranslatedStrings", "false") == "true")
      {
        saveUnTranslatedStrings = true;
      }
    }

    public static LanguageServices GetInstance()
    {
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

    public string GetTranslation(string text)
    {
      // With neither a document nor a log, translation is the identity and nothing is cached.
      if (translationDocument == null && writer == null)
      {
        return text;
      }

      if (text.Length == 0)
      {
        return "";
      }

      // Escaped text is used in the XML written out, so quotes and angle brackets cannot break it.
      string textString = System.Security.SecurityElement.Escape(text);
      if (translationDocument == null)
      {
        if (writer != null)
        {
          // Without a document, each new string is logged once as an identity pair, and the cache
          // stops duplicates.
          if (!translationCache.Contains(text))
          {
            if (text != "")
            {
              translationCache[text] = text;
              writer.WriteLine("  <Translation original=\"" + textString + "\" translated=\"" + textString + "\"/>");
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

      // The unescaped text is compared, as attribute values are stored unescaped once parsed.
      string xpathText = SettingsHelper.XPathLiteral(text);
      // SelectSingleNode returns the first matching element in document order, so later duplicates
      // of the same original are ignored.
      string xpath = "/Translations/Translation[@original=" + xpathText + "]";
      XmlNode node = translationDocument.SelectSingleNode(xpath);
      if (node != null)
      {
        XmlNode translationAttribute = node.Attributes.GetNamedItem("translated");
        result = translationAttribute.InnerText;
      }
      else
      {
        if (saveUnTranslatedStrings == true)
        {
          XmlDocumentFragment xfrag = translationDocument.CreateDocumentFragment();
          string textString2 = textString;
          // The new entry maps the text to itself and is saved to disk at once, so the next
          // instance finds it through XPath.
          xfrag.InnerXml = "<Translation original=\"" + textString2 + "\" translated=\"" + textString2 + "\"/>";
          XmlNode root = translationDocument.DocumentElement;
          root.InsertAfter(xfrag, root.LastChild);
          translationDocument.Save(translationFile);
        }
      }


      if (writer != null)
      {
        string xmlData = System.Security.SecurityElement.Escape(result);
        // Both attributes are escaped, so each log line has the same shape as an entry in the
        // translation file.
        writer.WriteLine("  <Translation original=\"" + textString + "\" translated=\"" + xmlData + "\"/>");
        writer.Flush();
      }

      // Misses are cached too, so an untranslated string is not queried, appended or logged again.
      translationCache[text] = result;
      return result;
    }
  }
}
