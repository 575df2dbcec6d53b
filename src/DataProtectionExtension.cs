/*
 * Wraps Windows DPAPI (ProtectedData) as string extensions: Protect turns UTF-8 text into Base64
 * ciphertext and Unprotect reverses it, so a value must be read back with the same entropy and
 * scope it was protected with.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TechToolCustomActions
{
    public static class DataProtectionExtension
    {
        /// <summary>
        /// Defaults to LocalMachine scope, so any account on the same machine can unprotect the
        /// result; a null or empty entropy string passes no entropy at all.
        /// </summary>
        public static string Protect(this string clearText, string optionalEntropy = null, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            if (clearText == null)
            {
                throw new ArgumentNullException("clearText");
            }
            var clearBytes = Encoding.UTF8.GetBytes(clearText);
            var optionalEntropyBytes = String.IsNullOrEmpty(optionalEntropy) ? null : Encoding.UTF8.GetBytes(optionalEntropy);
            var encryptedBytes = ProtectedData.Protect(clearBytes, optionalEntropyBytes, scope);
            return Convert.ToBase64String(encryptedBytes);
        }

        public static string Unprotect(this string encryptedText, string optionalEntropy = null, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            try
            {
                if (encryptedText == null)
                {
                    throw new ArgumentNullException("encryptedText");
                }
                // Non-Base64 input throws FormatException here, and ciphertext made on another
                // machine or with other entropy fails in ProtectedData.Unprotect; either exception
                // reaches the caller unchanged.
                var encryptedBytes = Convert.FromBase64String(encryptedText);
                var optionalEntropyBytes = String.IsNullOrEmpty(optionalEntropy) ? null : Encoding.UTF8.GetBytes(optionalEntropy);
                var clearBytes = ProtectedData.Unprotect(encryptedBytes, optionalEntropyBytes, scope);
                return Encoding.UTF8.GetString(clearBytes);

            }
            catch (Exception)
            {
                throw;
            }

        }
    }
}
