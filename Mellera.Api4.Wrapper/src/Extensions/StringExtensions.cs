/*
 * Percent-escapes a fixed set of characters in a path string before it goes into a URL.
 */
using System;

namespace Mellera.Api4.Wrapper.Extensions
{
    static class StringExtensions
    {
        public static string MakeUrlSafe(this string path)
        {
            // '%' is replaced first, so the '%' signs added by later replacements are not escaped
            // again: "a+b" becomes "a%2Bb", not "a%252Bb". Characters not listed, such as spaces,
            // '/' and '?', are left unchanged.
            return path
                .Replace(@"%", @"%25")
                .Replace(@"+", @"%2B")
                .Replace(@"&", @"%26")
                .Replace(@"#", @"%23")
                .Replace(@"^", @"%5E")
                .Replace(@"$", @"%24")
                .Replace(@"{", @"%7B")
                .Replace(@"}", @"%7D")
                .Replace(@"[", @"%5B")
                .Replace(@"]", @"%5D")
                .Replace(@"=", @"%3D")
                .Replace(@"@", @"%40")
                .Replace(@"`", @"%60");
        }
    }
}
