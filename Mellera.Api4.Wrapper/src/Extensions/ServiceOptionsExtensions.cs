/*
 * Writes the license GUID into the options' extra headers under the X-LIC key.
 */
using Mellera.Api4.Wrapper.Configuration;
using System;

namespace Mellera.Api4.Wrapper.Extensions
{
    public static class ServiceOptionsExtensions
    {
        private const string LICENSEHEADERKEY = @"X-LIC";

        public static void SetLicenseHeader(this ServiceOptions serviceOptions, Guid license)
        {
            // Removing an existing entry first means that calling this again replaces the license
            // value rather than adding the same key twice.
            if (serviceOptions.AdditionalHeaders.ContainsKey(LICENSEHEADERKEY))
            {
                serviceOptions.AdditionalHeaders.Remove(LICENSEHEADERKEY);
            }
            serviceOptions.AdditionalHeaders.Add(LICENSEHEADERKEY, license.ToString());
        }
    }
}
