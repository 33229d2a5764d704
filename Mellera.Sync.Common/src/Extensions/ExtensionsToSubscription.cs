/*
 * Derives expiry facts for a subscription from its Expires value, treating DateTime.MinValue as
 * having no expiry date at all.
 */
using System;
using Mellera.Api4.Wrapper.Entities;

namespace Mellera.Sync.Common.Extensions
{
    public static class ExtensionsToSubscription
    {
        public static bool HasExpired(this Subscription subscription)
        {
            if (subscription.Expires.Equals(DateTime.MinValue))
            {
                return false;
            }

            return subscription.Expires < DateTime.Now;
        }

        public static int DaysLeft(this Subscription subscription)
        {
            if (subscription.Expires.Equals(DateTime.MinValue))
            {
                return -1;
            }

            // Rounds a partial day up against local time: an expiry 1.2 days ahead gives 2.
            return (int)Math.Ceiling((subscription.Expires - DateTime.Now).TotalDays);
        }
    }
}
