/*
 * Access and refresh token pair that renews its access token through TokenRefresher once enough
 * time has passed.
 */
using System;
using GarlaRo.Common;

namespace GarlaRo.Auth
{
    public class OAuth2Token
    {
        public string AccessToken;

        public string RefreshToken;

        public long CreatedTime { get; set; }

        public TokenRefresher TokenRefresher { get; set; }

        public string GetAccessToken()
        {
            // For example, CreatedTime 1000 and a current stamp of 3001001 differ by 3000001,
            // which is over the limit, so a refresh runs; TokenRefresher must be set or this
            // throws.
            if (DateTimeUtl.GetCurrentUnixTimeStamp() - CreatedTime > 3000000)
            {
                //refresh token
                OAuth2Token newToken = TokenRefresher.RefreshAccessToken(this.RefreshToken);
                if (!String.IsNullOrEmpty(newToken.AccessToken))
                {
                    this.AccessToken = newToken.AccessToken;
                    this.CreatedTime = DateTimeUtl.GetCurrentUnixTimeStamp();
                }
            }

            return AccessToken;
        }
    }
}
