/*
 * Checks a configured web address in the background for a newer published version and records it
 * in the settings. The constructor starts a low-priority background thread only when online
 * checking is enabled, so the process can exit without waiting for it. The thread waits 20 s and
 * reads the setting again. It then checks at most once per DaysBetweenChecks days, loads the
 * version XML and stores the online version as the last notified one. Any exception is logged and
 * nothing more.
 */
using System;
using System.Threading;
using System.Xml;

using NorveRix;
using TalneNia;

namespace LandaRia.Utility
{
  public class VersionChecker
  {
    private Thread versionCheckerThread;

    public VersionChecker()
    {
      SettingsHelper s = SettingsHelper.GetInstance();
      if (s.GetSetting("/Settings/Version/OnlineVersionCheck", true))
      {
        versionCheckerThread = new Thread(WebUpdaterThread);
        versionCheckerThread.Name = "Online Version Checker Thread";
        versionCheckerThread.IsBackground = true;
        versionCheckerThread.Priority = ThreadPriority.BelowNormal;
        versionCheckerThread.Start();
      }
    }

    public void WebUpdaterThread()
    {
      // A 20 s delay before the check; because the setting is read again afterwards, turning
      // checking off during the wait still takes effect.
      Thread.Sleep(20000);
      SettingsHelper s = SettingsHelper.GetInstance();
      if (s.GetSetting("/Settings/Version/OnlineVersionCheck", true))
      {
        Logger.Info("Checking online for updated versions...");
        try
        {
          DateTime last = DateTime.MinValue;
          // LastChecked holds DateTime ticks, and "0" means never checked, which leaves last at
          // MinValue so a check always runs.
          if (s.GetSetting("/Settings/Version/LastChecked", "0") != "0")
          {
            last = new DateTime(long.Parse(s.GetSetting("/Settings/Version/LastChecked", "0")));
          }
          int daysbetweenchecks = s.GetSetting("/Settings/Version/DaysBetweenChecks", 0);
          // With 7 days set and a check 3 days ago, last+7 is still in the future and the check is
          // skipped; with the default 0, every start checks.
          if (last.AddDays(daysbetweenchecks) < DateTime.Now)
          {
            string remoteinfo = s.GetSetting("/Settings/CheckURL", "");
            // Only addresses beginning with "http" (in any letter case) are fetched; otherwise
            // LastChecked stays unchanged.
            if (remoteinfo.ToLower().StartsWith("http"))
            {
              Logger.Info("Web@1");
              XmlDocument xmlNews = new XmlDocument();
              XmlReaderSettings readerSettings = new XmlReaderSettings();
              // The reader ignores any DTD in the remote document instead of processing it.
              readerSettings.DtdProcessing = DtdProcessing.Ignore;
              using (XmlReader reader = XmlReader.Create(remoteinfo, readerSettings))
              {
                xmlNews.Load(reader);
              }
              Logger.Info("Online check reports version info:\r\n" + xmlNews.InnerXml);

              string onlineVersion = xmlNews.SelectSingleNode("/version/component")
                .Attributes.GetNamedItem("version").InnerText;
              string lastnotifiedversion = s.GetSetting("/Settings/Version/LastNotifiedVersion", "0.0.1");
              // "none" falls back to CurrentVersion, so an online version equal to the installed
              // one is not stored.
              if (lastnotifiedversion == "none")
              {
                lastnotifiedversion = s.GetSetting("/Settings/Version/CurrentVersion", "0.0.1");
              }
              Logger.Info("current online version: " + onlineVersion);
              Logger.Info("last notified version: " + lastnotifiedversion);

              if (onlineVersion != lastnotifiedversion)
              {
                s.SetSetting("/Settings/Version/LastNotifiedVersion", onlineVersion);
              }
              // Written only after a successful fetch, so a failed attempt is retried on the next
              // start.
              s.SetSetting("/Settings/Version/LastChecked", DateTime.Now.Ticks.ToString());
            }
          }
        }
        catch (Exception e)
        {
          Logger.Error("Unexpected error check for new versions: " + e.ToString());
        }
      }
    }
  }
}
