/*
 * Token-bucket limiter. IsAllowMessage refills the allowance for the time since the previous call,
 * at Rate units per Per PerUnits. It caps the allowance at Rate and spends one unit for each
 * allowed message. LastCheck moves forward on every call, allowed or not.
 */
using System;

using log4net;

namespace HackAlarm.Services
{
    public class MessageThrottle
    {
   
        public enum TimeUnits
        {
            Day,
            Hour,
            Minute,
            Second,
            Millisecond,
        }


        /// <summary>
        /// How many {rate} per 1 {typeOf per}
        /// </summary>
        public double Rate { get; set; }
        /// <summary>
        /// Per and PerUnits together set the window. For example, Rate 5, Per 2 and Minute refill
        /// 2.5 units per minute.
        /// </summary>
        public double Per { get; set; }
        public TimeUnits PerUnits = TimeUnits.Hour;

        private double Allowance { get; set; }
        private DateTime LastCheck { get; set; }

        public MessageThrottle(int rate, int per, TimeUnits perUnits)
        {
            Rate = rate;
            Per = per;
            PerUnits = perUnits;
            Allowance = Rate;
            LastCheck = DateTime.Now;
        }


        /// <summary>
        /// Example with 5 per 1 Minute: the bucket starts full, so five back-to-back calls pass and
        /// the sixth fails. Twelve seconds later, 0.2 minutes times 5 adds 1.0 and one more call
        /// passes. Idle time never banks more than Rate.
        /// </summary>
        public bool IsAllowMessage()
        {
            bool result = false;

            DateTime current = DateTime.Now;
            var timeSince = current - LastCheck;
            LastCheck = current;

            double timeSincePer = 0;
            switch (PerUnits)
            {
                case TimeUnits.Day:
                    timeSincePer = timeSince.TotalDays;
                    break;
                case TimeUnits.Hour:
                    timeSincePer = timeSince.TotalHours;
                    break;
                case TimeUnits.Minute:
                    timeSincePer = timeSince.TotalMinutes;
                    break;
                case TimeUnits.Second:
                    timeSincePer = timeSince.TotalSeconds;
                    break;
                case TimeUnits.Millisecond:
                    timeSincePer = timeSince.TotalMilliseconds;
                    break;
                default:
                    break;
            }

            Allowance += timeSincePer * (Rate / Per);

            if (Allowance > Rate)
                Allowance = Rate;

            if (Allowance < 1)
                result = false;
            else
            {
                result = true;
                Allowance -= 1;
            }
            return result;
        }

        public override string ToString()
        {
            return string.Format("Allowed Rate: {0} / {1} {2}. Current Allowance: {3}. ", Rate, Per, PerUnits, Allowance);
        }

    }
}
