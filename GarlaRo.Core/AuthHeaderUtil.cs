/*
 * Builds the Authorization header value for a user context, preferring a non-empty OAuth2 access
 * token over a plain auth token, each with its own scheme prefix; returns null when neither has a
 * value.
 */
using GarlaRo.Auth;

namespace GarlaRo.Core
{
    class AuthHeaderUtil
    {
        public static string GetAuthorizationHeaderValue(UserContext userContext)
        {
            if (userContext.OAuth2Token != null && !string.IsNullOrEmpty(userContext.OAuth2Token.GetAccessToken()))
            {
                return "Evdeza-oauthtoken " + userContext.OAuth2Token.GetAccessToken();
            }
            else if (userContext.AuthToken != null && !string.IsNullOrEmpty(userContext.AuthToken.GetToken()))
            {
                return "Evdeza-authtoken " + userContext.AuthToken.GetToken();
            }
            return null;
        }
    }
}
