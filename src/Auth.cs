/*
 * Signs a user in with Microsoft's OAuth device-code flow and turns the resulting Microsoft token
 * into a Minecraft token and profile. StartDeviceCode gets a code for the user to enter, and
 * WaitForToken polls until Microsoft issues tokens. MinecraftLogin then trades the Microsoft token
 * through Xbox Live, XSTS and the Minecraft services, and FromLogin packs the result into an
 * Account with protected tokens. EnsureToken later reuses the stored Minecraft token or redeems
 * the refresh token to run the chain again. All HTTP goes through Send, which turns non-success
 * replies into AuthHttpException, and the callers rethrow that as AuthException with a readable
 * message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace AbyssLauncher
{
    /// <summary>Microsoft sign-in, all the way through to a Minecraft token.</summary>
    internal static class Auth
    {
        /// <summary>
        /// offline_access is the standard OAuth scope that makes Microsoft return a refresh token,
        /// which RefreshMicrosoft and EnsureToken depend on.
        /// </summary>
        private const string Scope = "XboxLive.signin offline_access";
        private const string DeviceUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode";
        private const string TokenUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";

        /// <summary>
        /// Null or whitespace gives false, and surrounding spaces are trimmed before parsing,
        /// matching the Trim calls made wherever the id is sent.
        /// </summary>
        public static bool ValidClientId(string id)
        {
            Guid g;
            return !string.IsNullOrWhiteSpace(id) && Guid.TryParse(id.Trim(), out g);
        }

        /// <summary>
        /// Current UTC time in Unix seconds, the same scale as McLogin.Expires and
        /// Account.McExpires.
        /// </summary>
        public static long NowSeconds() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        /// <summary>
        /// Sends a request and returns its JSON object reply; error fields stay readable on the
        /// thrown AuthHttpException.
        /// </summary>
        private static async Task<Dictionary<string, object>> Send(HttpRequestMessage req)
        {
            using (HttpResponseMessage resp = await Net.Http.SendAsync(req))
            {
                string body = await resp.Content.ReadAsStringAsync();
                Dictionary<string, object> parsed = null;
                // A body that is not a JSON object leaves parsed null instead of throwing, so
                // replies with HTML or empty bodies still reach the status check.
                try { parsed = Json.Obj(Json.Parse(body)); } catch { }
                // The raw body is added to the message only when it is shorter than 300
                // characters, while the parsed body travels on the exception for field lookups.
                if (!resp.IsSuccessStatusCode)
                    throw new AuthHttpException((int)resp.StatusCode, parsed,
                        "HTTP " + (int)resp.StatusCode + (body.Length < 300 ? ": " + body : ""));
                // An empty or non-object success reply becomes an empty dictionary, so later
                // Json.Str lookups see missing values rather than null.
                return parsed ?? new Dictionary<string, object>();
            }
        }

        private static Task<Dictionary<string, object>> PostForm(string url, params string[] pairs)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            // Arguments are read as name, value pairs; an odd trailing argument has no partner and
            // is skipped.
            for (int i = 0; i + 1 < pairs.Length; i += 2) list.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            return Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(list) });
        }

        private static Task<Dictionary<string, object>> PostJson(string url, object body, bool xbox)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
            req.Headers.Accept.ParseAdd("application/json");
            // Only the two Xbox endpoints pass true; the Minecraft login passes false and gets no
            // contract version header.
            if (xbox) req.Headers.Add("x-xbl-contract-version", "1");
            return Send(req);
        }

        /// <summary>
        /// Picks error_description, then error, from the reply body, falling back to the exception
        /// message when neither is present.
        /// </summary>
        private static string Reason(AuthHttpException e)
        {
            string r = Json.Str(e.Body, "error_description") ?? Json.Str(e.Body, "error");
            if (!string.IsNullOrEmpty(r))
            {
                // Keeps only the first line, then cuts a same-line trace suffix, e.g. "Invalid
                // client. Trace ID: abc" becomes "Invalid client.".
                r = r.Split('\r', '\n')[0];
                int t = r.IndexOf(" Trace ID", StringComparison.OrdinalIgnoreCase);
                return t > 0 ? r.Substring(0, t) : r;
            }
            return e.Message;
        }

        /// <summary>Step 1: Microsoft hands back a short code to type in.</summary>
        public static async Task<DeviceCodeInfo> StartDeviceCode(string clientId)
        {
            Dictionary<string, object> j;
            try
            {
                j = await PostForm(DeviceUrl, "client_id", clientId.Trim(), "scope", Scope);
            }
            catch (AuthHttpException e)
            {
                throw new AuthException("Microsoft would not start the sign-in: " + Reason(e));
            }
            DeviceCodeInfo i = new DeviceCodeInfo();
            i.DeviceCode = Json.Str(j, "device_code");
            i.UserCode = Json.Str(j, "user_code");
            // Falls back to a fixed verification page when the reply leaves the field out.
            i.VerificationUri = Json.Str(j, "verification_uri") ?? "https://www.microsoft.com/link";
            // Interval and ExpiresIn keep DeviceCodeInfo's own defaults when the reply omits them
            // or sends zero or less.
            if (Json.Num(j, "interval") > 0) i.Interval = (int)Json.Num(j, "interval");
            if (Json.Num(j, "expires_in") > 0) i.ExpiresIn = (int)Json.Num(j, "expires_in");
            // Both codes are required, since WaitForToken polls with DeviceCode and the user types
            // UserCode.
            if (string.IsNullOrEmpty(i.DeviceCode) || string.IsNullOrEmpty(i.UserCode))
                throw new AuthException("Microsoft sent back an unexpected reply.");
            return i;
        }

        /// <summary>Step 2: wait until the user has typed the code in and come back.</summary>
        public static async Task<MsTokens> WaitForToken(string clientId, DeviceCodeInfo info, CancellationToken ct)
        {
            // If ExpiresIn is zero, the loop never runs and the method goes straight to the
            // expired message.
            DateTime deadline = DateTime.UtcNow.AddSeconds(info.ExpiresIn);
            // Polls at least two seconds apart, even if Microsoft asked for a shorter interval.
            int wait = Math.Max(2, info.Interval);
            while (DateTime.UtcNow < deadline)
            {
                // Waits before each poll, the first included; cancelling ct ends the wait with an
                // OperationCanceledException, not an AuthException.
                await Task.Delay(wait * 1000, ct);
                try
                {
                    Dictionary<string, object> j = await PostForm(TokenUrl,
                        "grant_type", "urn:ietf:params:oauth:grant-type:device_code",
                        "client_id", clientId.Trim(),
                        "device_code", info.DeviceCode);
                    MsTokens tk = new MsTokens();
                    tk.Access = Json.Str(j, "access_token");
                    tk.Refresh = Json.Str(j, "refresh_token");
                    // A success reply with no access token is not treated as an error; polling
                    // simply continues.
                    if (!string.IsNullOrEmpty(tk.Access)) return tk;
                }
                catch (AuthHttpException e)
                {
                    string err = Json.Str(e.Body, "error");
                    if (err == "authorization_pending") continue;
                    // slow_down widens the gap for every later poll, e.g. 5 seconds becomes 10,
                    // then 15.
                    if (err == "slow_down") { wait += 5; continue; }
                    if (err == "authorization_declined") throw new AuthException("The sign-in was declined.");
                    if (err == "expired_token") throw new AuthException("The code ran out. Start again to get a new one.");
                    throw new AuthException("Microsoft refused the sign-in: " + Reason(e));
                }
            }
            // Reached once the deadline passes while the user still has not finished.
            throw new AuthException("The code ran out. Start again to get a new one.");
        }

        private static async Task<MsTokens> RefreshMicrosoft(string clientId, string refreshToken)
        {
            try
            {
                Dictionary<string, object> j = await PostForm(TokenUrl,
                    "grant_type", "refresh_token",
                    "client_id", clientId.Trim(),
                    "refresh_token", refreshToken,
                    "scope", Scope);
                MsTokens tk = new MsTokens();
                tk.Access = Json.Str(j, "access_token");
                // Keeps the old refresh token when the reply has no new one, so the stored value
                // stays usable.
                tk.Refresh = Json.Str(j, "refresh_token") ?? refreshToken;
                return tk;
            }
            catch (AuthHttpException e)
            {
                // Any HTTP failure of the refresh is reported as an expired sign-in, with
                // Microsoft's reason appended.
                throw new AuthException("Your Microsoft sign-in expired. Add the account again in Settings. (" + Reason(e) + ")");
            }
        }

        private static string XstsMessage(AuthHttpException e)
        {
            // XErr is compared with the fixed values below; any other value, or none, gives the
            // generic message with the HTTP status.
            long code = Json.Num(e.Body, "XErr");
            if (code == 2148916233L) return "This Microsoft account has no Xbox profile yet. Sign in once at xbox.com, then try again.";
            if (code == 2148916235L) return "Xbox Live is not available in this account's country.";
            if (code == 2148916236L || code == 2148916237L) return "This account needs adult verification on the Xbox website first.";
            if (code == 2148916238L) return "This is a child account. A parent has to add it to a Microsoft family first.";
            return "Xbox sign-in failed (" + e.Status + ").";
        }

        /// <summary>Step 3: Microsoft token -&gt; Xbox -&gt; XSTS -&gt; Minecraft -&gt; profile.</summary>
        public static async Task<McLogin> MinecraftLogin(string msAccessToken)
        {
            // Xbox Live.
            Dictionary<string, object> xblProps = new Dictionary<string, object>();
            xblProps["AuthMethod"] = "RPS";
            xblProps["SiteName"] = "user.auth.xboxlive.com";
            // The Microsoft access token goes in as the RPS ticket with a "d=" prefix.
            xblProps["RpsTicket"] = "d=" + msAccessToken;
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["Properties"] = xblProps;
            body["RelyingParty"] = "http://auth.xboxlive.com";
            body["TokenType"] = "JWT";

            Dictionary<string, object> xblReply;
            try { xblReply = await PostJson("https://user.auth.xboxlive.com/user/authenticate", body, true); }
            catch (AuthHttpException e) { throw new AuthException("Xbox Live sign-in failed (" + e.Status + ")."); }

            string xblToken = Json.Str(xblReply, "Token");
            object[] xui = Json.List(Json.Child(xblReply, "DisplayClaims"), "xui");
            // The user hash comes from the first xui claim and is needed beside the XSTS token to
            // build the Minecraft identity token.
            string uhs = xui.Length > 0 ? Json.Str(Json.Obj(xui[0]), "uhs") : null;
            if (string.IsNullOrEmpty(xblToken) || string.IsNullOrEmpty(uhs))
                throw new AuthException("Xbox Live sent back an unexpected reply.");

            // XSTS, scoped to Minecraft.
            Dictionary<string, object> xstsProps = new Dictionary<string, object>();
            xstsProps["SandboxId"] = "RETAIL";
            xstsProps["UserTokens"] = new object[] { xblToken };
            Dictionary<string, object> xsts = new Dictionary<string, object>();
            xsts["Properties"] = xstsProps;
            // This relying party scopes the XSTS token to the Minecraft services endpoint called
            // next.
            xsts["RelyingParty"] = "rp://api.minecraftservices.com/";
            xsts["TokenType"] = "JWT";

            Dictionary<string, object> xstsReply;
            try { xstsReply = await PostJson("https://xsts.auth.xboxlive.com/xsts/authorize", xsts, true); }
            catch (AuthHttpException e) { throw new AuthException(XstsMessage(e)); }

            string xstsToken = Json.Str(xstsReply, "Token");

            // Minecraft.
            Dictionary<string, object> mcBody = new Dictionary<string, object>();
            // Joins the user hash and the XSTS token, giving "XBL3.0 x=<uhs>;<xstsToken>".
            mcBody["identityToken"] = "XBL3.0 x=" + uhs + ";" + xstsToken;

            Dictionary<string, object> mc;
            try { mc = await PostJson("https://api.minecraftservices.com/authentication/login_with_xbox", mcBody, false); }
            catch (AuthHttpException e)
            {
                string msg = Json.Str(e.Body, "errorMessage") ?? "";
                // A 403 whose errorMessage mentions app registration gets its own message; other
                // failures show the status and any errorMessage.
                if (e.Status == 403 && msg.IndexOf("app registration", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new AuthException("Minecraft does not accept this sign-in app yet. New apps must be approved by Microsoft first: request it at aka.ms/AppRegInfo.");
                throw new AuthException("Minecraft sign-in failed (" + e.Status + ")" + (msg.Length > 0 ? ": " + msg : "."));
            }

            string mcToken = Json.Str(mc, "access_token");
            if (string.IsNullOrEmpty(mcToken)) throw new AuthException("Minecraft sent back an unexpected reply.");
            // Assumes 86400 seconds, one day, when expires_in is missing or not positive.
            long expiresIn = Json.Num(mc, "expires_in") > 0 ? Json.Num(mc, "expires_in") : 86400;

            // Profile.
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mcToken);
            Dictionary<string, object> profile;
            try { profile = await Send(req); }
            catch (AuthHttpException e)
            {
                // A 404 from the profile endpoint is reported as the account not owning Java
                // Edition.
                if (e.Status == 404) throw new AuthException("This Microsoft account does not own Minecraft: Java Edition.");
                throw new AuthException("Could not read the Minecraft profile (" + e.Status + ").");
            }

            McLogin login = new McLogin();
            login.Token = mcToken;
            // Turns the relative lifetime into an absolute Unix time, which EnsureToken compares
            // with NowSeconds.
            login.Expires = NowSeconds() + expiresIn;
            login.Id = Json.Str(profile, "id");
            login.Name = Json.Str(profile, "name");
            if (string.IsNullOrEmpty(login.Id) || string.IsNullOrEmpty(login.Name))
                throw new AuthException("This account has no Minecraft profile.");
            return login;
        }

        /// <summary>
        /// Tokens pass through Account.Protect before they are stored, and EnsureToken reverses
        /// this with Account.Unprotect.
        /// </summary>
        public static Account FromLogin(MsTokens tokens, McLogin login)
        {
            Account a = new Account();
            a.Id = login.Id;
            a.Name = login.Name;
            a.Refresh = Account.Protect(tokens.Refresh);
            a.McToken = Account.Protect(login.Token);
            a.McExpires = login.Expires;
            return a;
        }

        /// <summary>Hand back a Minecraft token, refreshing the sign-in quietly if needed.</summary>
        public static async Task<string> EnsureToken(Account a, AppSettings settings)
        {
            // Reuses the stored token only with more than 300 seconds left: at now 1000, McExpires
            // 1301 is reused and 1300 is refreshed.
            if (!string.IsNullOrEmpty(a.McToken) && a.McExpires > NowSeconds() + 300)
            {
                string cached = Account.Unprotect(a.McToken);
                // An empty result from Unprotect falls through to a full refresh instead of
                // returning an empty token.
                if (cached.Length > 0) return cached;
            }

            // The client id is checked first because the refresh request cannot be made without
            // it.
            if (!Auth.ValidClientId(settings.MsClientId))
                throw new AuthException("Set the Microsoft sign-in app ID in Settings, then add the account again.");
            string refresh = Account.Unprotect(a.Refresh);
            if (refresh.Length == 0)
                throw new AuthException("Add the account again in Settings.");

            // Either call throws AuthException on failure, which leaves all of a's fields as they
            // were.
            MsTokens tk = await RefreshMicrosoft(settings.MsClientId, refresh);
            McLogin login = await MinecraftLogin(tk.Access);

            // Stores the refresh token from the reply, which RefreshMicrosoft has already replaced
            // with the old one if none came back.
            a.Refresh = Account.Protect(tk.Refresh);
            a.McToken = Account.Protect(login.Token);
            a.McExpires = login.Expires;
            a.Name = login.Name;
            settings.Save();
            return login.Token;
        }
    }
}
