/*
 * Holds one signed-in account's ID, display name and tokens, and maps them to and from a
 * string-keyed dictionary for JSON storage. Protect and Unprotect convert strings to and from
 * base64 DPAPI blobs tied to the current Windows user. ToJson and FromJson copy the stored strings
 * as they are, without encrypting or decrypting them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace AbyssLauncher
{
    // Per-account state.
    internal class Account
    {
        public string Id = "";
        public string Name = "";
        public string Refresh = "";  // DPAPI + base64
        public string McToken = "";  // DPAPI + base64
        public long McExpires;

        // Encrypt with the current Windows user's DPAPI key.
        public static string Protect(string plain)
        {
            // A null input is encrypted as an empty string.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string Unprotect(string b64)
        {
            try
            {
                // Null or empty input returns an empty string without calling DPAPI.
                if (string.IsNullOrEmpty(b64)) return "";
                // Bad base64 or a blob that the current user can't decrypt throws and lands in the
                // catch. Callers then get an empty string, the same as having no token.
                byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return ""; } // tampered / foreign account -> treat as logged out
        }

        // ---- persistence

        public Dictionary<string, object> ToJson()
        {
            var j = new Dictionary<string, object>();
            j["id"] = Id;
            j["name"] = Name;
            j["refresh"] = Refresh;
            j["mcToken"] = McToken;
            j["mcExpires"] = McExpires;
            return j;
        }

        public static Account FromJson(Dictionary<string, object> d)
        {
            // A missing dictionary or an empty id yields null rather than an account, so callers
            // must skip null results.
            if (d == null || string.IsNullOrEmpty(Json.Str(d, "id"))) return null;
            var a = new Account();
            a.Id = Json.Str(d, "id");
            // If Json.Str gives null for the name, "Player" is shown instead.
            a.Name = Json.Str(d, "name") ?? "Player";
            a.Refresh = Json.Str(d, "refresh") ?? "";
            a.McToken = Json.Str(d, "mcToken") ?? "";
            a.McExpires = Json.Num(d, "mcExpires");
            return a;
        }
    }
}
