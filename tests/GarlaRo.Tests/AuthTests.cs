/*
 * Tests the OAuth2 sign-in against a FakeServer. They cover the per-data-centre config file, the
 * device-code flow and its error answers, and when an access token is refreshed. They also check
 * which token GarlaRoService puts in the Authorization header. Each test queues its answers
 * through ServerTest before making the calls, and then checks the recorded requests.
 */
using System;
using System.IO;
using GarlaRo.Auth;
using GarlaRo.Common;
using GarlaRo.Http;
using Xunit;

namespace GarlaRo.Tests
{
    public class AuthTests : ServerTest
    {
        private OAuth2FlowHandler NewFlowHandler()
        {
            return new OAuth2FlowHandler(new HTTPClient(), new OAuth2App(Server.Url.TrimEnd('/'), "cid", "secret", "scope1,scope2"));
        }

        [Fact]
        public void LoadOAuth2AppInfoWritesTheDataCentreDefaultsOnceThenReadsTheEditedFile()
        {
            // The conf file is deleted first, so this load has to write the EU defaults instead of
            // reading a file left behind by another run.
            AuthConstants.CheckAndDeleteConfFile();
            AuthConstants.LoadOAuth2AppInfo("EU");
            Assert.Equal("https://accounts.evdeza.eu", AuthConstants.GetOauth2App().AccountsUrl);

            // The values contain '=', ':' and ',', so the reload shows that only the first '=' on
            // a line splits key from value.
            File.WriteAllText(AuthConstants.AUTH_CONF_FILE, "accounts_server=http://127.0.0.1:8085\nzmm_oauth_clientId=id=1\nzmm_oauth_clientSecret=s\nzmm_oauth_scope=a.b:c,d\n");
            AuthConstants.LoadOAuth2AppInfo("EU");
            OAuth2App app = AuthConstants.GetOauth2App();
            // The file is deleted before the asserts, so a failing assert still leaves no edited
            // config for later tests.
            AuthConstants.CheckAndDeleteConfFile();
            Assert.Equal("http://127.0.0.1:8085", app.AccountsUrl);
            Assert.Equal("id=1", app.ClientId);
            Assert.Equal("a.b:c,d", app.Scopes);
        }

        [Fact]
        public void DeviceSignInSendsTheClientAndReturnsTheTokens()
        {
            // The first answer serves the device-code request and the second serves the token
            // request. The second then repeats for any further call.
            Serve("{\"user_code\":\"ABC\",\"device_code\":\"dev1\"}", "{\"access_token\":\"at\",\"refresh_token\":\"rt\"}");
            var flowHandler = NewFlowHandler();

            DeviceToken deviceToken = flowHandler.GetDeviceToken();
            Assert.Equal("/oauth/v3/device/code", Server.Last.Path);
            Assert.Equal("device_request", Form("grant_type"));
            Assert.Equal("cid", Form("client_id"));
            Assert.Equal("scope1,scope2", Form("scope"));
            // The consent URL is built from the accounts URL and the device token returned above.
            Assert.Equal(Server.Url + "oauth/v3/device/setCode?devcode=QUJD", flowHandler.GetConsentUrl(deviceToken));

            OAuth2Token token = flowHandler.LoadRefreshTokenFromDevice(deviceToken);
            Assert.Equal("/oauth/v3/device/token", Server.Last.Path);
            Assert.Equal("dev1", Form("code"));
            Assert.Equal("secret", Form("client_secret"));
            Assert.Equal("at", token.AccessToken);
            Assert.Equal("rt", token.RefreshToken);
        }

        [Fact]
        public void AnAccessTokenIsRefreshedOnlyOnceItIsOverFiftyMinutesOld()
        {
            // The first request takes at1 from the queue and leaves at2 as the answer that
            // repeats.
            Serve("{\"access_token\":\"at1\"}", "{\"access_token\":\"at2\"}");
            OAuth2Token token = NewFlowHandler().LoadAccessTokenFromRefreshToken(new OAuth2Token { RefreshToken = "rt" });
            Assert.Equal("/oauth/v2/token", Server.Last.Path);
            Assert.Equal("rt", Form("refresh_token"));
            Assert.Equal("at1", token.AccessToken);

            // The ages 2,990,000 and 3,010,000 sit just under and just over 3,000,000, which is
            // fifty minutes counted in milliseconds. The first read keeps at1 without a request,
            // and the second fetches at2.
            token.CreatedTime = DateTimeUtl.GetCurrentUnixTimeStamp() - 2990000;
            Assert.Equal("at1", token.GetAccessToken());
            Assert.Single(Server.Requests);

            token.CreatedTime = DateTimeUtl.GetCurrentUnixTimeStamp() - 3010000;
            Assert.Equal("at2", token.GetAccessToken());
            Assert.Equal(2, Server.Requests.Count);
        }

        [Fact]
        public void AnErrorAnswerFailsTheSignIn()
        {
            // One queued answer repeats, so both the device-code call and the token call get the
            // error and must throw.
            Serve("{\"error\":\"invalid_client\"}");
            var flowHandler = NewFlowHandler();
            Assert.Throws<Exception>(() => flowHandler.GetDeviceToken());
            Assert.Throws<Exception>(() => flowHandler.LoadRefreshTokenFromDevice(new DeviceToken { DeviceCode = "dev1" }));
        }

        [Fact]
        public void TheOAuthTokenWinsOverTheOlderAuthToken()
        {
            // ServerTest signs the user in with the OAuth token "tok". Adding an AuthToken as well
            // shows that the OAuth header still wins. Clearing tokens one by one then shows the
            // fallback and, finally, no header at all.
            Serve("STATUS=success:ZUID=1");
            User.AuthToken = new AuthToken("old");
            Service.GetCurrentUserZuid(User);
            Assert.Equal("Evdeza-oauthtoken tok", Server.Last.Headers["Authorization"]);

            User.OAuth2Token = null;
            Service.GetCurrentUserZuid(User);
            Assert.Equal("Evdeza-authtoken old", Server.Last.Headers["Authorization"]);

            User.AuthToken = null;
            Service.GetCurrentUserZuid(User);
            Assert.Null(Server.Last.Headers["Authorization"]);
        }
    }
}
