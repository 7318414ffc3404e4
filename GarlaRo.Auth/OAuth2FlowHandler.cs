/*
 * Runs the device-authorization flow against the accounts server and wraps the results in tokens
 * that can renew themselves. A caller first gets a DeviceToken and shows the consent URL built
 * from its user code. It then exchanges the device code for a refresh token, and can later trade
 * that refresh token for a new access token. Every POST goes through the nested form-encoding
 * poster over the shared HTTPClient. Each returned OAuth2Token carries a TokenRefresherImpl
 * holding the same app settings and poster.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarlaRo.Http;
using static GarlaRo.Auth.OAuth2Util;

namespace GarlaRo.Auth
{
    public class OAuth2FlowHandler
    {
        private HTTPClient httpClient;

        private OAuth2Util.HttpOAuth2RequestPoster requestPoster;

        /// <summary>
        /// Starts as an empty app so the first constructor can fill in its properties; the second
        /// constructor replaces it with the caller's own instance.
        /// </summary>
        private OAuth2App oauth2App = new OAuth2App();

        public OAuth2FlowHandler(HTTPClient httpClient, String accountsUrl, String clientId, String clientSecret, String scopes)
        {
            this.oauth2App.ClientId = clientId;
            this.oauth2App.ClientSecret = clientSecret;
            this.oauth2App.Scopes = scopes;

            // Always drops the URL's last character, so a URL ending in a slash loses it before
            // endpoint paths are appended. An empty string throws ArgumentOutOfRangeException.
            accountsUrl = accountsUrl.Remove(accountsUrl.Length - 1);
            this.oauth2App.AccountsUrl = accountsUrl;

            this.requestPoster = new HttpOAuth2RequestPosterImpl(httpClient);
            this.httpClient = httpClient;
        }

        public OAuth2FlowHandler(HTTPClient httpClient, OAuth2App oauth2App)
        {
            this.httpClient = httpClient;
            // Unlike the other constructor, this one uses AccountsUrl exactly as given, and
            // endpoint paths are appended to it directly.
            this.oauth2App = oauth2App;
            this.requestPoster = new HttpOAuth2RequestPosterImpl(httpClient);
        }

        public DeviceToken GetDeviceToken()
        {
            DeviceToken deviceToken = OAuth2Util.GenerateDeviceCode(this.oauth2App.AccountsUrl, this.oauth2App.ClientId, this.oauth2App.Scopes, this.requestPoster);
            // A reply that carries only an error leaves UserCode null, so it also throws here and
            // the error text is not passed on.
            if (deviceToken == null || String.IsNullOrEmpty(deviceToken.UserCode))
            {
                throw new Exception("Authentication Failed");
            }

            return deviceToken;
        }

        public string GetConsentUrl(DeviceToken deviceToken)
        {
            // The user code is UTF-8 encoded and then Base64-encoded before it goes into the
            // query; for example, "AB12" becomes "QUIxMg==".
            var userCodeBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(deviceToken.UserCode));

            return this.oauth2App.AccountsUrl + "/oauth/v3/device/setCode?devcode=" + userCodeBase64;
        }

        public OAuth2Token LoadRefreshTokenFromDevice(DeviceToken deviceToken)
        {
            OAuth2Token oAuth2Token = OAuth2Util.GetRefreshTokenFromDeviceToken(this.oauth2App.AccountsUrl, this.oauth2App.ClientId, this.oauth2App.ClientSecret, deviceToken, this.requestPoster);

            // GetRefreshTokenFromDeviceToken returns an empty token rather than null when the
            // reply has no refresh_token, so this emptiness check is what detects failure.
            if (!String.IsNullOrEmpty(oAuth2Token.RefreshToken))
            {
                oAuth2Token.TokenRefresher = GetAccessTokenRefresher();
                return oAuth2Token;
            }
            else
            {
                throw new Exception("Authentication Failure");
            }
        }

        public OAuth2Token LoadAccessTokenFromRefreshToken(OAuth2Token oAuth2Token)
        {

            OAuth2Token result = OAuth2Util.GetAccessTokenFromRefreshToken(this.oauth2App.AccountsUrl, this.oauth2App.ClientId, this.oauth2App.ClientSecret, oAuth2Token.RefreshToken, this.requestPoster);

            if (result == null || String.IsNullOrEmpty(result.AccessToken))
            {
                throw new Exception("Authentication Failure");
            }

            // Attaching the refresher lets later GetAccessToken calls renew the token without
            // going through this handler.
            result.TokenRefresher = GetAccessTokenRefresher();

            return result;
        }

        private TokenRefresher GetAccessTokenRefresher()
        {
            return new TokenRefresherImpl(this.oauth2App, this.requestPoster);
        }

        /// <summary>
        /// Adapts HTTPClient to the poster interface. Each Hashtable entry is cast to a string key
        /// and a string value, so a non-string entry throws InvalidCastException. The fields are
        /// sent URL-form-encoded.
        /// </summary>
        public class HttpOAuth2RequestPosterImpl : HttpOAuth2RequestPoster
        {
            private HTTPClient httpClient;
            public HttpOAuth2RequestPosterImpl(HTTPClient httpClient)
            {
                this.httpClient = httpClient;
            }


            public string SendPostRequestAndGetResponseAsString(string url, Hashtable paramTable)
            {
                var contentDict = paramTable.Cast<DictionaryEntry>().ToDictionary(kvp => (string)kvp.Key, kvp => (string)kvp.Value);
                HTTPRequestContent content = new HTTPRequestContent(contentDict);
                content.SetContentType(HTTPRequestContent.ContentType.APPLICATION_X_WWW_FORM_URL_ENCODED);

                HTTPResponseContent response = this.httpClient.SendPostRequest(url, null, content);
                // Only a 200 OK returns the body. Any other status returns null, which the
                // OAuth2Util callers pass straight to Replace, so a failed request surfaces there
                // as a NullReferenceException.
                if (response.GetStatus() == System.Net.HttpStatusCode.OK)
                {
                    return response.GetResponseAsString();
                }
                return null;
            }

            /// <summary>
            /// The background variant simply runs the same synchronous post.
            /// </summary>
            public string SendPostRequestInBGAndGetResponseAsString(string url, Hashtable paramTable)
            {
                return this.SendPostRequestAndGetResponseAsString(url, paramTable);
            }
        }

        /// <summary>
        /// Lets each issued token renew itself with the handler's app settings and poster.
        /// GetAccessTokenFromRefreshToken throws when the reply has no access token, so that
        /// failure reaches whoever called GetAccessToken.
        /// </summary>
        private class TokenRefresherImpl : TokenRefresher
        {
            private OAuth2App oauth2App;

            private OAuth2Util.HttpOAuth2RequestPoster requestPoster;

            public TokenRefresherImpl(OAuth2App oauth2App, OAuth2Util.HttpOAuth2RequestPoster requestPoster)
            {
                this.oauth2App = oauth2App;
                this.requestPoster = requestPoster;
            }

            public OAuth2Token RefreshAccessToken(string refreshToken)
            {
                return OAuth2Util.GetAccessTokenFromRefreshToken(this.oauth2App.AccountsUrl, this.oauth2App.ClientId, this.oauth2App.ClientSecret, refreshToken, this.requestPoster);
            }
        }
    }
}
