/*
 * Builds a line such as "Today 20:00 - 21:30", with both times in local time. The day is the
 * translated word Today, Yesterday or Tomorrow when the local start date matches today, or today
 * shifted by 24 hours either way. Otherwise it is the short date. Only the start time picks the
 * day; the end time adds only its clock time.
 */
using System;

namespace LandaRia.Utility
{
    public class DateHelper
    {
        public static string GetPeriodDescription(DateTime startTime, DateTime endTime)
        {
            string broadcastDate = startTime.ToLocalTime().ToShortDateString();
            if (startTime.ToLocalTime().Date == DateTime.Now.Date)
            {
                broadcastDate = NorveRix.LanguageServices.GetInstance().GetTranslation("Today");
            }
            else if (startTime.ToLocalTime().Date == DateTime.Now.AddHours(-24).Date)
            {
                broadcastDate = NorveRix.LanguageServices.GetInstance().GetTranslation("Yesterday");
            }
            else if (startTime.ToLocalTime().Date == DateTime.Now.AddHours(24).Date)
            {
                broadcastDate = NorveRix.LanguageServices.GetInstance().GetTranslation("Tomorrow");
            }
            string strDateLine = broadcastDate + " " + startTime.ToLocalTime().ToShortTimeString() + " - " + endTime.ToLocalTime().ToShortTimeString();
            return strDateLine;
        }
    }
}
