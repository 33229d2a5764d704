// Stand-in for Magnum's time extensions (Magnum.Extensions), which no registry here serves:
// only the three int extensions the UI calls.
using System;

namespace Magnum.Extensions
{
    public static class ExtensionsToTimeSpan
    {
        public static TimeSpan Milliseconds(this int value)
        {
            return TimeSpan.FromMilliseconds(value);
        }

        public static TimeSpan Minutes(this int value)
        {
            return TimeSpan.FromMinutes(value);
        }

        public static TimeSpan Hours(this int value)
        {
            return TimeSpan.FromHours(value);
        }
    }
}
