/*
 * Performs the three OAuth2 HTTP exchanges the flow handler needs: requesting a device and user
 * code, trading the device code for a refresh token, and trading a refresh token for an access
 * token. Each exchange builds a Hashtable of form fields and posts it through the supplied poster.
 * It then strips line breaks from the reply and parses it as a JSON object into a dictionary.
 * Successful results are stamped with the current Unix time stamp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using GarlaRo.Common;

namespace GarlaRo.Auth
{
    public class OAuth2Util
    {
        /// <summary>
        /// The three exchanges depend only on this interface; only the refresh exchange uses the
        /// background method.
        /// </summary>
        public interface HttpOAuth2RequestPoster
        {
            string SendPostRequestAndGetResponseAsString(string url, Hashtable paramTable);
            string SendPostRequestInBGAndGetResponseAsString(string url, Hashtable paramTable);
        }

        public static DeviceToken GenerateDeviceCode(string accountsUrl, string clientId, string scope,
                                                     HttpOAuth2RequestPoster requestPoster)
        {
            DeviceToken deviceToken = new DeviceToken();

            String deviceCodeUrl = accountsUrl + "/oauth/v3/device/code";
            Hashtable param = new Hashtable();
            param.Add("grant_type", "device_request");
            param.Add("client_id", clientId);
            param.Add("scope", scope);
            param.Add("access_type", "offline");

            String urlResponse = requestPoster.SendPostRequestAndGetResponseAsString(deviceCodeUrl, param);
            // Any carriage return left after removing the platform newline is stripped too. A null
            // reply from the poster throws at the first Replace.
            urlResponse = urlResponse.Replace(Environment.NewLine, "");
            urlResponse = urlResponse.Replace("\r", "");
            EvdezaMailLogger.WriteLog("urlResponse received");

            JavaScriptSerializer ser = new JavaScriptSerializer();
            var jsonDict = ser.Deserialize<Dictionary<string, object>>(urlResponse);

            // Both codes are required. A reply carrying only an error fills Error, and a reply
            // with neither returns a DeviceToken whose fields are all null.
            if (jsonDict.ContainsKey("user_code") && jsonDict.ContainsKey("device_code"))
            {
                deviceToken.UserCode = jsonDict["user_code"].ToString();
                deviceToken.DeviceCode = jsonDict["device_code"].ToString();
            }
            else if (jsonDict.ContainsKey("error"))
            {
                deviceToken.Error = jsonDict["error"].ToString();
            }
            return deviceToken;
        }

        public static OAuth2Token GetRefreshTokenFromDeviceToken(string accountsUrl, string clientId, string clientSecret,
                                         DeviceToken deviceToken, HttpOAuth2RequestPoster requestPoster)
        {
            OAuth2Token result = new OAuth2Token();

            String deviceTokenUrl = accountsUrl + "/oauth/v3/device/token";
            Hashtable param = new Hashtable();
            param.Add("grant_type", "device_token");
            param.Add("client_id", clientId);
            param.Add("client_secret", clientSecret);
            param.Add("code", deviceToken.DeviceCode);
            param.Add("access_type", "offline");

            String urlResponse = requestPoster.SendPostRequestAndGetResponseAsString(deviceTokenUrl, param);
            urlResponse = urlResponse.Replace(Environment.NewLine, "");
            urlResponse = urlResponse.Replace("\r", "");
            EvdezaMailLogger.WriteLog("urlResponse received");

            JavaScriptSerializer ser = new JavaScriptSerializer();
            var jsonDict = ser.Deserialize<Dictionary<string, object>>(urlResponse);

            // Only refresh_token is tested, but access_token is read as well, so a reply missing
            // it throws KeyNotFoundException. A reply without refresh_token returns an empty token
            // with CreatedTime 0.
            if (jsonDict.ContainsKey("refresh_token"))
            {
                result.RefreshToken = jsonDict["refresh_token"].ToString();
                result.AccessToken = jsonDict["access_token"].ToString();
                result.CreatedTime = DateTimeUtl.GetCurrentUnixTimeStamp();
            }

            return result;

        }

        public static OAuth2Token GetAccessTokenFromRefreshToken(string accountsUrl, string clientId, 
                                                                string clientSecret, string refreshToken, 
                                                                HttpOAuth2RequestPoster requestPoster)
        {
            // The refresh exchange uses the v2 token endpoint, unlike the v3 device endpoints
            // above.
            String refreshAccessTokenUrl = accountsUrl + "/oauth/v2/token";
            OAuth2Token authToken = new OAuth2Token();
            Hashtable param = new Hashtable();
            param.Add("grant_type", "refresh_token");
            param.Add("client_id", clientId);
            param.Add("client_secret", clientSecret);
            param.Add("refresh_token", refreshToken);

            String urlResponse = requestPoster.SendPostRequestInBGAndGetResponseAsString(refreshAccessTokenUrl, param);
            urlResponse = urlResponse.Replace(Environment.NewLine, "");
            urlResponse = urlResponse.Replace("\r", "");
            EvdezaMailLogger.WriteLog("urlResponse received");

            JavaScriptSerializer ser = new JavaScriptSerializer();
            var jsonDict = ser.Deserialize<Dictionary<string, object>>(urlResponse);

            if (jsonDict.ContainsKey("access_token"))
            {
                // No refresh token is read from the reply; the one passed in is carried over so
                // the new token can refresh again.
                authToken.RefreshToken = refreshToken;
                authToken.AccessToken = jsonDict["access_token"].ToString();
                authToken.CreatedTime = DateTimeUtl.GetCurrentUnixTimeStamp();
            }
            else
            {
                // Unlike the device exchanges, a missing access token throws here instead of
                // producing an empty token.
                throw new Exception("Authentication Failed");
            }

            return authToken;
        }
    }
}
