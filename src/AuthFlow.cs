/*
 * Defines the exceptions and plain data holders for the sign-in flow. AuthHttpException adds the
 * HTTP status and parsed response body to AuthException. DeviceCodeInfo carries the device-code
 * prompt, and MsTokens and McLogin hold the token results.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace AbyssLauncher
{
    internal class AuthException : Exception { public AuthException(string message) : base(message) { } }

    // Carries the status code and the parsed response body.
    internal class AuthHttpException : AuthException
    {
        public readonly int Status;
        public readonly Dictionary<string, object> Body;

        public AuthHttpException(int status, Dictionary<string, object> body, string message) : base(message)
        {
            Status = status;
            Body = body;
        }
    }

    internal class DeviceCodeInfo
    {
        public string DeviceCode;
        public string UserCode;
        public string VerificationUri;
        /// <summary>
        /// These fallback polling interval and code lifetime values stay unless they are
        /// overwritten.
        /// </summary>
        public int Interval = 5;
        public int ExpiresIn = 900;
    }

    internal class MsTokens
    {
        public string Access;
        public string Refresh;
    }

    internal class McLogin
    {
        public string Token;
        public string Id;
        public string Name;
        public long Expires;
    }
}
