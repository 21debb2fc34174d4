/*
 * Exercises Microsoft device-code sign-in, Minecraft login and token refresh against the local
 * server. Approved starts a device code, posts an approval with a player name and an xerr value to
 * the server's /approve route, then waits for the tokens. SignIn continues from those tokens with
 * the Minecraft login and builds the Account. All tests share one random ClientId.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace AbyssLauncher.Tests
{
    public class SignInTests
    {
        public SignInTests() { Support.Server(); }

        /// <summary>
        /// Created once when the class is first used, and passed as the client id to every Auth
        /// call in these tests.
        /// </summary>
        static readonly string ClientId = Guid.NewGuid().ToString();

        /// <summary>Starts a device-code sign-in and approves the code on the stand-in as the named player.</summary>
        static MsTokens Approved(string name, string xerr)
        {
            DeviceCodeInfo info = Support.Wait(() => Auth.StartDeviceCode(ClientId));
            using (HttpClient http = new HttpClient())
                http.PostAsync(Support.Mirror + "/approve", new FormUrlEncodedContent(new Dictionary<string, string> {
                    { "code", info.UserCode }, { "name", name }, { "xerr", xerr } })).Result.EnsureSuccessStatusCode();
            return Support.Wait(() => Auth.WaitForToken(ClientId, info, CancellationToken.None));
        }

        static Account SignIn(string name)
        {
            MsTokens tokens = Approved(name, "");
            return Auth.FromLogin(tokens, Support.Wait(() => Auth.MinecraftLogin(tokens.Access)));
        }

        [Fact]
        public void SigningInGivesTheMinecraftAccount()
        {
            Account steve = SignIn("Steve");
            Assert.Equal("Steve", steve.Name);
            // The account id is 32 characters long.
            Assert.Equal(32, steve.Id.Length);
            // Tokens are kept protected, and Unprotect returns the plain value.
            Assert.StartsWith("mc-", Account.Unprotect(steve.McToken));
            Assert.True(steve.McExpires > Auth.NowSeconds() + 3600);
        }

        [Fact]
        public void EnsureTokenReusesAFreshTokenAndRefreshesAnOldOne()
        {
            AppSettings settings = new AppSettings { MsClientId = ClientId };
            Account fresh = new Account { Id = "x", Name = "Alex", McToken = Account.Protect("cached"), McExpires = Auth.NowSeconds() + 3600 };
            // A token that stays valid for another hour is returned unchanged.
            Assert.Equal("cached", Support.Wait(() => Auth.EnsureToken(fresh, settings)));

            Account old = SignIn("Alex");
            string oldToken = Account.Unprotect(old.McToken), oldRefresh = Account.Unprotect(old.Refresh);
            settings.Accounts.Add(old);
            // An expiry one minute away makes EnsureToken refresh: it must return new Minecraft
            // and refresh tokens, a later expiry, and save the account, as the reload below shows.
            old.McExpires = Auth.NowSeconds() + 60;
            string token = Support.Wait(() => Auth.EnsureToken(old, settings));
            Assert.NotEqual(oldToken, token);
            Assert.StartsWith("mc-", token);
            Assert.NotEqual(oldRefresh, Account.Unprotect(old.Refresh));
            Assert.True(old.McExpires > Auth.NowSeconds() + 3600);
            Assert.Equal(old.McExpires, AppSettings.Load().Accounts.Find(a => a.Id == old.Id).McExpires);
        }

        [Fact]
        public void XstsRefusalsSayWhatIsWrong()
        {
            // Approving with this xerr value makes the Minecraft login throw an AuthException
            // carrying the readable message asserted below.
            MsTokens tokens = Approved("Kid", "2148916238");
            AuthException e = Assert.Throws<AuthException>(() => Support.Wait(() => Auth.MinecraftLogin(tokens.Access)));
            Assert.Equal("This is a child account. A parent has to add it to a Microsoft family first.", e.Message);
        }
    }
}
