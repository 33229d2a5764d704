/*
 * Encrypts and decrypts strings with Windows DPAPI under the current user's scope, passing
 * SecureString values through Base64 text. Both directions use the same entropy bytes, so data
 * decrypts only for the same Windows user with this same entropy. Null inputs return null in all
 * four methods.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Mellera.Sync.Common.Helpers
{
    public static class EncryptionHelper
    {
        private static readonly byte[] entropy = Encoding.Unicode.GetBytes("{ENTROPY-PLACEHOLDER}");

        public static string EncryptString(this SecureString input)
        {
            if (input == null) { return null; }

            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(input.ToInsecureString()),
                entropy,
                DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(encryptedData);
        }

        public static SecureString DecryptString(this string encryptedData)
        {
            if (encryptedData == null) { return null; }

            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.CurrentUser);

                return Encoding.Unicode.GetString(decryptedData).ToSecureString();
            }
            catch
            {
                // Any failure, such as bad Base64 or data protected by another user, yields an
                // empty SecureString that, unlike a successful result, is not read-only.
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(this System.Collections.Generic.IEnumerable<char> input)
        {
            if (input == null) { return null; }

            var secureString = new SecureString();
            foreach (char c in input)
                secureString.AppendChar(c);
            // Made read-only so holders cannot change the secret after it is created.
            secureString.MakeReadOnly();
            return secureString;
        }

        public static string ToInsecureString(this SecureString input)
        {
            if (input == null) { return null; }

            string returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // The BSTR copy is zeroed before being freed, even when the conversion throws.
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }
    }
}
