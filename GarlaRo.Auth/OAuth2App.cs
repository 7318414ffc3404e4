/*
 * Holds the accounts server URL, client ID, client secret and scope string. Every OAuth2 request
 * builds its endpoint and form fields from these.
 */
namespace GarlaRo.Auth
{
    public class OAuth2App
    {
        public string AccountsUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scopes { get; set; }

        public OAuth2App()
        {

        }

        public OAuth2App(string AccountsUrl, string ClientId, string ClientSecret, string Scopes)
        {
            this.AccountsUrl = AccountsUrl;
            this.ClientId = ClientId;
            this.ClientSecret = ClientSecret;
            this.Scopes = Scopes;
        }
    }
}
