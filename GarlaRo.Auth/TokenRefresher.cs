/*
 * Callback an OAuth2Token uses to get a new access token.
 */
namespace GarlaRo.Auth
{
    public interface TokenRefresher
    {
        OAuth2Token RefreshAccessToken(string refreshToken);
    }
}
