/*
 * Schedules a single recording from the command line. Flag and value pairs are read into a channel
 * number, start and stop times, pre and post padding minutes, and a name. The times are converted
 * to UTC, the channel is looked up by number, and the input is validated before it is passed to
 * the registered schedule helper. Exit codes separate the outcomes: -5 for usage, -1 for bad input
 * or an unknown channel, -2 when no recording comes back, -4 for an exception and 0 for success.
 */
using TalneNia;
using NorveRix;
using System;

namespace Schedule
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: \r\n");
                Console.WriteLine(@"-channel 40 -start ""2011-03-12 10:30"" -minutes 30 -name ""The Zoo""" + "\r\n");
                Console.WriteLine(@"-channel 40 -start ""2011-03-12 10:30"" -stop ""2011-03-12 11:00"" -name ""The Zoo""  -pre 1 -post 5" + "\r\n");
                Console.WriteLine(@"-channel 40 -start ""2011-03-12 10:30"" -seconds 180 -name ""The Zoo""" + "\r\n");
                Console.WriteLine(@"-channel 40 -start now -seconds 240 -name ""The Zoo"" -pre 1 -post 3" + "\r\n");
                return -5;
            }

            int channelNumber = 0;
            DateTime startTime = DateTime.MinValue;
            DateTime stopTime = DateTime.MinValue;
            int minutesPre = 0;
            int minutesPost = 0;
            string name = null;

            // Arguments are read two at a time, so a trailing key with no value is ignored and
            // unknown keys are skipped. A malformed number or date throws here, before the try
            // block, so it is not turned into an exit code.
            for (int i = 0; i < args.Length - 1; i = i + 2)
            {
                string key = args[i];
                string val = args[i+1];

                switch (key.ToLower())
                {
                    case "-channel":
                    case "-c":
                        channelNumber = int.Parse(val);
                        break;
                    case "-start":
                        // The format "yyyy-M-d H:m" accepts both "2011-03-12 10:30" and "2011-3-12
                        // 9:5". A null provider means the current culture is used.
                        if (val.ToLower() == "now")
                            startTime = DateTime.Now;
                        else
                            startTime = DateTime.ParseExact(val, "yyyy-M-d H:m", null);
                        break;
                    case "-stop":
                        stopTime = DateTime.ParseExact(val, "yyyy-M-d H:m", null);
                        break;
                    case "-seconds":
                        // Durations are added to whatever start time has been parsed so far, so
                        // -start must come first. With -seconds 180 given before -start, the stop
                        // time becomes 0001-01-01 00:03. Whichever of -stop, -seconds or -minutes
                        // comes last wins.
                        stopTime = startTime.AddSeconds(int.Parse(val));
                        break;
                    case "-minutes":
                        stopTime = startTime.AddMinutes(int.Parse(val));
                        break;
                    case "-name":
                        name = val;
                        break;
                    case "-pre":
                        minutesPre = int.Parse(val);
                        break;
                    case "-post":
                        minutesPost = int.Parse(val);
                        break;
                }
            }

            // DateTime.MinValue marks a value that was never given, so only real values are
            // converted. This keeps the checks below working.
            if (startTime != DateTime.MinValue)
                startTime = startTime.ToUniversalTime();
            if (stopTime != DateTime.MinValue)
                stopTime = stopTime.ToUniversalTime();
            
            Channel ch = null;

            // The first channel whose number matches is used. Without -channel, the code looks for
            // channel 0.
            foreach (Channel c in Channel.LoadAll())
            {
                if (c.Number == channelNumber)
                {
                    ch = c;
                    break;
                }
            }

            if (ch == null)
            {
                Console.WriteLine("Failed to schedule recording. Unable to find channel " + channelNumber + ".");
                return -1;
            }
            if (startTime == DateTime.MinValue)
            {
                Console.WriteLine("Failed to schedule recording. Start time was not specified");
                return -1;
            }
            if (stopTime == DateTime.MinValue)
            {
                Console.WriteLine("Failed to schedule recording. Either stop time or duration must be specified.");
                return -1;
            }
            if (stopTime <= startTime)
            {
                Console.WriteLine("Failed to schedule recording. Stop time must be after start time.");
                return -1;
            }


            try
            {
                // The proxy must be registered before GetScheduleHelper is called.
                ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());

                // The call passes the channel's OID rather than its number. The name is null when
                // -name is omitted, and the quality is always Medium.
                IRecording rec = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, ch.OID, startTime, stopTime, minutesPre, minutesPost, RecordingQuality.Medium);

                if (rec != null)
                    Console.WriteLine("Recording successfully scheduled");
                else
                {
                    Console.WriteLine("Failed to schedule recording.");
                    return -2;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Unexpected error scheduling recording: " + e.ToString());
                return -4;
            }

            return 0;
        }
    }
}
