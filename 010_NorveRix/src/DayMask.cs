using System;

namespace NorveRix
{
    /// <summary>
    /// Days a recurring recording runs on: bit (1 &lt;&lt; DayOfWeek), so Sunday=1 ... Saturday=64.
    /// Unknown (all bits, as the popups pass (DayMask)255) is treated like Everyday.
    /// </summary>
    [Flags]
    public enum DayMask
    {
        None = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
        Weekdays = Monday | Tuesday | Wednesday | Thursday | Friday,
        DayMaskWeekDays = Weekdays,
        Weekends = Saturday | Sunday,
        DayMaskWeekend = Weekends,
        Everyday = Weekdays | Weekends,
        AllDays = Everyday,
        DayMaskAllWeek = Everyday,
        All = Everyday,
        Unknown = 0xFF
    }
}
