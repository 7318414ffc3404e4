/*
 * Builds the OAuth2 app settings from a properties file in the conf directory, and defines a small
 * auth token holder. LoadOAuth2AppInfo first makes sure the file exists, writing defaults for a DC
 * value when it is missing. It then overlays the file's entries onto the shared static
 * configuration dictionary and builds the OAuth2App that GetOauth2App returns. All state is
 * static, so GetOauth2App returns null until LoadOAuth2AppInfo has run. The DC value matters only
 * when the file is first created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarlaRo.Common;

namespace GarlaRo.Auth
{
    public class AuthConstants
    {

        /// <summary>
        /// Shared static key/value store: GetDefaultConf writes defaults into it, SetValuesToConf
        /// overlays file values on it, and GetStringValue reads from it. GetDefaultConf returns
        /// this same instance, so the defaults that get saved and the values read later live in one
        /// dictionary.
        /// </summary>
        private static Dictionary<string, string> configuration = new Dictionary<string, string>();

        /// <summary>
        /// Computed once by the static initializer, so the path is fixed when the class is first
        /// used.
        /// </summary>
        public static string AUTH_CONF_FILE = SystemUtil.GetConfDirectory() + "\\AuthConfig.conf";

        /// <summary>
        /// These exact strings are the keys used both in the file and in the dictionary, and
        /// GetStringValue looks values up by them.
        /// </summary>
        public static string ACCOUNTS_SERVER_KEY = "accounts_server";

        public static string ZMM_OAUTH_CLIENTID_KEY = "zmm_oauth_clientId";

        public static string ZMM_OAUTH_CLIENTSECRET_KEY = "zmm_oauth_clientSecret";

        public static string ZMM_OAUTH_SCOPE_KEY = "zmm_oauth_scope";

        /// <summary>
        /// GetDefaultConf upper-cases its input before parsing, so lower-case names match these
        /// values too.
        /// </summary>
        public enum DC
        {
            US,
            EU,
            IN,
            CN,
            AU
        }

        /// <summary>
        /// Set only by LoadOAuth2AppInfo and returned as is by GetOauth2App.
        /// </summary>
        private static OAuth2App oauth2App;

        /// <summary>
        /// Order matters: the file must exist before LoadAuthConf reads it, and the configuration
        /// must be loaded before the four GetStringValue calls, which would otherwise give empty
        /// strings. Calling it again rebuilds the app from the current file. Dictionary keys that
        /// the file lacks keep their earlier values.
        /// </summary>
        public static void LoadOAuth2AppInfo(string dcString)
        {
            CheckAndCreateConfFile(dcString);

            LoadAuthConf();

            AuthConstants.oauth2App = new OAuth2App(AuthConstants.GetStringValue(AuthConstants.ACCOUNTS_SERVER_KEY),
                                                    AuthConstants.GetStringValue(AuthConstants.ZMM_OAUTH_CLIENTID_KEY),
                                                    AuthConstants.GetStringValue(AuthConstants.ZMM_OAUTH_CLIENTSECRET_KEY),
                                                    AuthConstants.GetStringValue(AuthConstants.ZMM_OAUTH_SCOPE_KEY));

        }

        /// <summary>
        /// A missing key and a null value both come back as an empty string, so callers never get
        /// null; for example, a stored " abc " is returned as "abc".
        /// </summary>
        public static string GetStringValue(string key)
        {
            if (configuration.ContainsKey(key))
            {
                return (configuration[key] ?? "").Trim();
            }
            return "";
        }

        public static OAuth2App GetOauth2App()
        {
            return AuthConstants.oauth2App;
        }

        /// <summary>
        /// Deleting the file is the only way a different DC value can take effect, because
        /// CheckAndCreateConfFile writes defaults only when the file is absent.
        /// </summary>
        public static void CheckAndDeleteConfFile()
        {
            if (System.IO.File.Exists(AUTH_CONF_FILE))
            {
                System.IO.File.Delete(AUTH_CONF_FILE);
            }
        }

        /// <summary>
        /// An existing file is kept as it is and dcString is ignored. Only a missing file is
        /// written from GetDefaultConf, and the conf directory is created first if needed.
        /// </summary>
        public static void CheckAndCreateConfFile(string dcString)
        {

            if (System.IO.File.Exists(AUTH_CONF_FILE))
            {
                EvdezaMailLogger.WriteLog("Auth Conf File exists");
            }
            else
            {
                if (!System.IO.Directory.Exists(SystemUtil.GetConfDirectory()))
                {
                    System.IO.Directory.CreateDirectory(SystemUtil.GetConfDirectory());
                }

                EvdezaMailLogger.WriteLog("Creating new Auth Conf file");
                PropertiesUtil.SavePropertiesToFile(AuthConstants.GetDefaultConf(dcString), AUTH_CONF_FILE);

            }
        }

        public static Dictionary<string, string> GetDefaultConf(string dcString)
        {
            DC dc;
            // When parsing fails, Enum.TryParse leaves dc at US, the enum's default value, so
            // unknown or empty text falls through to the final branch. Numeric text such as "1"
            // parses to EU, and an undefined number such as "7" also reaches the final branch. A
            // null dcString throws at Trim.
            Enum.TryParse(dcString.Trim().ToUpper(), out dc);

            // Each branch writes the same four keys into the shared dictionary rather than a new
            // one, so these values also become what GetStringValue returns until the file is
            // loaded over them.
            if (dc == DC.EU)
            {
                configuration[AuthConstants.ACCOUNTS_SERVER_KEY] = "https://accounts.evdeza.eu";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTID_KEY] = "YOUR_EU_CLIENT_ID"; 
                configuration[AuthConstants.ZMM_OAUTH_CLIENTSECRET_KEY] = "YOUR_EU_CLIENT_SECRET";
                configuration[AuthConstants.ZMM_OAUTH_SCOPE_KEY] = "VirtualOffice.organization.migration.WRITE," +
                                                                   "EvdezaFiles.files.WRITE," +
                                                                   "VirtualOffice.organization.domains.READ," +
                                                                   "VirtualOffice.organization.accounts.DELETE," +
                                                                   "EvdezaContacts.contactapi.CREATE," + 
                                                                   "EvdezaCalendar.outlooksync.UPDATE";
            }
            else if (dc == DC.IN)
            {
                configuration[AuthConstants.ACCOUNTS_SERVER_KEY] = "https://accounts.evdeza.in";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTID_KEY] = "YOUR_IN_CLIENT_ID";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTSECRET_KEY] = "YOUR_IN_CLIENT_SECRET";
                configuration[AuthConstants.ZMM_OAUTH_SCOPE_KEY] = "VirtualOffice.organization.migration.WRITE," +
                                                                   "EvdezaFiles.files.WRITE," +
                                                                   "VirtualOffice.organization.domains.READ," +
                                                                   "VirtualOffice.organization.accounts.DELETE," +
                                                                   "EvdezaContacts.contactapi.CREATE," + 
                                                                   "EvdezaCalendar.outlooksync.UPDATE";
            }
            else if (dc == DC.CN)
            {
                configuration[AuthConstants.ACCOUNTS_SERVER_KEY] = "https://accounts.evdeza.com.cn";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTID_KEY] = "YOUR_CN_CLIENT_ID";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTSECRET_KEY] = "YOUR_CN_CLIENT_SECRET";
                configuration[AuthConstants.ZMM_OAUTH_SCOPE_KEY] = "VirtualOffice.organization.migration.WRITE," +
                                                                   "EvdezaFiles.files.WRITE," +
                                                                   "VirtualOffice.organization.domains.READ," +
                                                                   "VirtualOffice.organization.accounts.DELETE," +
                                                                   "EvdezaContacts.contactapi.CREATE," + 
                                                                   "EvdezaCalendar.outlooksync.UPDATE";
            }
            else if (dc == DC.AU)
            {
                configuration[AuthConstants.ACCOUNTS_SERVER_KEY] = "https://accounts.evdeza.com.au";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTID_KEY] = "YOUR_AU_CLIENT_ID";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTSECRET_KEY] = "YOUR_AU_CLIENT_SECRET";
                configuration[AuthConstants.ZMM_OAUTH_SCOPE_KEY] = "ZMProcessors.organization.migration.WRITE," +
                                                                   "EvdezaFiles.files.WRITE," +
                                                                   "VirtualOffice.organization.domains.READ," +
                                                                   "VirtualOffice.organization.accounts.DELETE," +
                                                                   "EvdezaContacts.contactapi.CREATE," + 
                                                                   "EvdezaCalendar.outlooksync.UPDATE";
            }
            else
            {
                configuration[AuthConstants.ACCOUNTS_SERVER_KEY] = "https://accounts.evdeza.com";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTID_KEY] = "YOUR_US_CLIENT_ID";
                configuration[AuthConstants.ZMM_OAUTH_CLIENTSECRET_KEY] = "YOUR_US_CLIENT_SECRET";
                configuration[AuthConstants.ZMM_OAUTH_SCOPE_KEY] = "GarlaRo.organization.migration.WRITE," +
                                                                   "EvdezaFiles.files.WRITE," +
                                                                   "VirtualOffice.organization.domains.READ," +
                                                                   "VirtualOffice.organization.accounts.DELETE," +
                                                                   "EvdezaContacts.contactapi.CREATE," + 
                                                                   "EvdezaCalendar.outlooksync.UPDATE";
            }

            // Returns the shared static dictionary itself, not a copy.
            return configuration;
        }

        /// <summary>
        /// Keys that are absent from the file keep whatever the dictionary already held, such as
        /// defaults written earlier in this run.
        /// </summary>
        private static void LoadAuthConf()
        {
            EvdezaMailLogger.WriteLog("Loading Auth Conf from " + AUTH_CONF_FILE);
            var kvp = PropertiesUtil.GetPropertiesFromFile(AUTH_CONF_FILE);
            SetValuesToConf(kvp);
        }

        /// <summary>
        /// Indexer assignment adds new keys and overwrites existing ones.
        /// </summary>
        private static void SetValuesToConf(Dictionary<string, string> kvp)
        {
            foreach (var item in kvp)
            {
                configuration[item.Key] = item.Value;
            }
        }
    }

    /// <summary>
    /// Holds a token string, a location and an error text. The token can be set only through the
    /// constructor, while location and error have setters and stay null until set.
    /// </summary>
    public class AuthToken
    {
        private string token;

        private string location;

        private string error;

        public AuthToken() { }

        public AuthToken(string token)
        {
            this.token = token;
        }

        public string GetToken()
        {
            return this.token;
        }

        public string GetLocation()
        {
            return this.location;
        }

        public string GetError()
        {
            return this.error;
        }

        public void SetError(string error)
        {
            this.error = error;
        }

        public void SetLocation(string location)
        {
            this.location = location;
        }

    }
}
