/*
 * Keeps a sign-in token and its expiry across restarts by encrypting them with Windows DPAPI for
 * the current user and storing the ciphertext as a binary value under HKEY_CURRENT_USER. Save
 * writes and returns a session. Load returns null when nothing valid is stored. Forget deletes the
 * stored value only while it still holds the exact bytes that session came from, so clearing an
 * old session never erases one saved since.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace RenteRo.External
{
    internal sealed class RememberedSession
    {
        private const string Key = @"Software\JALROLIA\RenteRo Perniagaan";
        private const string Value = "ProtectedSession";
        /// <summary>
        /// Passed as DPAPI entropy to both Protect and Unprotect; any change makes earlier values
        /// fail to decrypt, and Load then forgets them.
        /// </summary>
        private static readonly byte[] Purpose = System.Text.Encoding.UTF8.GetBytes("JALROLIA.RenteRo.session.v1");
        /// <summary>
        /// The ciphertext this instance saved or loaded, which Forget compares byte by byte with
        /// the registry value.
        /// </summary>
        private byte[] encrypted;
        public string Token { get; private set; }
        public DateTimeOffset Until { get; private set; }

        public static RememberedSession Save(string token, DateTimeOffset until)
        {
            var clear = new MemoryStream();
            using (var writer = new BinaryWriter(clear))
            {
                // The layout is an Int64 of Unix seconds followed by the length-prefixed token,
                // the same order Load reads back.
                writer.Write(until.ToUnixTimeSeconds());
                writer.Write(token);
                writer.Flush();
                var encrypted = ProtectedData.Protect(clear.ToArray(), Purpose, DataProtectionScope.CurrentUser);
                using (var subKey = Registry.CurrentUser.CreateSubKey(Key)) subKey.SetValue(Value, encrypted, RegistryValueKind.Binary);
                return new RememberedSession { Token = token, Until = until, encrypted = encrypted };
            }
        }

        public static RememberedSession Load()
        {
            using (var subKey = Registry.CurrentUser.OpenSubKey(Key))
            {
                var encrypted = subKey?.GetValue(Value) as byte[];
                if (encrypted == null) return null;
                var session = new RememberedSession { encrypted = encrypted };
                try
                {
                    // A truncated payload raises EndOfStreamException (an IOException), and an
                    // out-of-range timestamp raises ArgumentOutOfRangeException, so both reach the
                    // filter below; other exceptions propagate.
                    var clear = ProtectedData.Unprotect(encrypted, Purpose, DataProtectionScope.CurrentUser);
                    using (var reader = new BinaryReader(new MemoryStream(clear)))
                    {
                        session.Until = DateTimeOffset.FromUnixTimeSeconds(reader.ReadInt64());
                        session.Token = reader.ReadString();
                        // An expired or blank token is handled like unreadable data and falls
                        // through to Forget.
                        if (session.Until > DateTimeOffset.UtcNow && !string.IsNullOrWhiteSpace(session.Token)) return session;
                    }
                }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is IOException || ex is ArgumentException || ex is System.FormatException) { }
                Forget(session);
                return null;
            }
        }

        public static void Forget(RememberedSession session)
        {
            if (session == null) return;
            using (var subKey = Registry.CurrentUser.OpenSubKey(Key, true))
            {
                var latest = subKey?.GetValue(Value) as byte[];
                if (latest != null && System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(latest, session.encrypted))
                    subKey.DeleteValue(Value, throwOnMissingValue: false);
            }
        }
    }
}
