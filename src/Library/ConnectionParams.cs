/*
 * Holds the settings for one AccountRight connection, read from client or service settings by the
 * From overloads, and turns them into an SDK ApiConfiguration. The service URL decides the mode:
 * when its scheme and host match the cloud URL, the configuration uses the developer key, secret
 * and redirect URI against the cloud endpoint; otherwise it uses only the service URL. Two
 * comparison methods tell whether new settings differ in every field or only in the OAuth-related
 * ones. All properties have private setters, so an instance is fixed once built.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.OAuth;
using MYOB.AccountRight.SDK;
using System;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    public class ConnectionParams
    {
        /// <summary>
        /// Text values of the authorisation type setting that ParseGrantType recognises.
        /// </summary>
        public const string IMPLICIT = "Implicit";
        public const string AUTHORISATION_CODE = "Authorization Code";

        /// <summary>
        /// Setting keys read by the From overloads.
        /// </summary>
        public const string SERVICE_URL = "ServiceURL";
        public const string USERNAME = "Username";
        public const string PASSWORD = "Password";
        public const string COMPANY_FILE = "CompanyFile";

        public const string DEVELOPER_KEY = "DeveloperKey";
        public const string DEVELOPER_SECRET = "DeveloperSecret";
        public const string REDIRECT_URI = "RedirectUri";
        public const string AUTHORISATION_TYPE = "AuthorisationType";

        public static readonly string[] AUTHORISATION_TYPES = { AUTHORISATION_CODE, IMPLICIT };

        public string ServiceURL { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public string CompanyFile { get; private set; }

        public string DeveloperKey { get; private set; }
        public string DeveloperSecret { get; private set; }
        public string RedirectUri { get; private set; }

        public GrantTypes AuthorisationType { get; private set; }

        /// <summary>
        /// Results combine with &amp;=, so every comparison runs and any difference gives false.
        /// URLs match on scheme and host only, so paths are ignored. Username, company file and
        /// redirect URI ignore case; password, developer key and secret are case-sensitive. Strings
        /// pass through NonNull before comparing.
        /// </summary>
        public bool EqualTo(ConnectionParams connection_info)
        {
            var equal = true;

            equal &= WebUtil.UrlsAreEqual(ServiceURL, connection_info.ServiceURL, UriComponents.SchemeAndServer);
            equal &= string.Equals(Username.NonNull(), connection_info.Username.NonNull(), StringComparison.CurrentCultureIgnoreCase);
            equal &= string.Equals(Password.NonNull(), connection_info.Password.NonNull(), StringComparison.CurrentCulture);
            equal &= string.Equals(CompanyFile.NonNull(), connection_info.CompanyFile.NonNull(), StringComparison.CurrentCultureIgnoreCase);

            equal &= string.Equals(DeveloperKey.NonNull(), connection_info.DeveloperKey.NonNull(), StringComparison.CurrentCulture);
            equal &= string.Equals(DeveloperSecret.NonNull(), connection_info.DeveloperSecret.NonNull(), StringComparison.CurrentCulture);
            equal &= string.Equals(RedirectUri.NonNull(), connection_info.RedirectUri.NonNull(), StringComparison.CurrentCultureIgnoreCase);

            equal &= AuthorisationType == connection_info.AuthorisationType;

            return equal;
        }

        /// <summary>
        /// Same checks, limited to the URL, developer credentials, redirect URI and grant type.
        /// Username, password and company file are ignored, so true means the OAuth client settings
        /// are unchanged.
        /// </summary>
        public bool OAuthEqualTo(ConnectionParams connection_info)
        {
            var equal = true;

            equal &= WebUtil.UrlsAreEqual(ServiceURL, connection_info.ServiceURL, UriComponents.SchemeAndServer);
            equal &= string.Equals(DeveloperKey.NonNull(), connection_info.DeveloperKey.NonNull(), StringComparison.CurrentCulture);
            equal &= string.Equals(DeveloperSecret.NonNull(), connection_info.DeveloperSecret.NonNull(), StringComparison.CurrentCulture);
            equal &= string.Equals(RedirectUri.NonNull(), connection_info.RedirectUri.NonNull(), StringComparison.CurrentCultureIgnoreCase);

            equal &= AuthorisationType == connection_info.AuthorisationType;

            return equal;
        }

        /// <summary>
        /// Cloud mode targets CLOUD_SERVICE_URL rather than ServiceURL and marks the configuration
        /// authenticated; the on-premise configuration carries only the URL.
        /// </summary>
        public ApiConfiguration MakeApiConfiguration()
        {
            if (IsCloudServer)
            {
                return new ApiConfiguration(DeveloperKey, DeveloperSecret, RedirectUri, AccountRightConstants.CLOUD_SERVICE_URL, isAuthenticated: true);
            }
            else
            {
                return new ApiConfiguration(ServiceURL);
            }
        }

        public static GrantTypes ParseGrantType(String authorisation_type)
        {
            // Only the exact, case-sensitive IMPLICIT text selects the implicit grant; any other
            // value, including null, falls back to authorization code.
            return authorisation_type switch
            {
                IMPLICIT => GrantTypes.ImplicitGrant,
                _ => GrantTypes.AuthorizationCode,
            };
        }

        /// <summary>
        /// Client-side overload: the redirect URI is the fixed constant, not read from settings.
        /// Any exception while reading settings yields null instead of propagating.
        /// </summary>
        public static ConnectionParams From(PriraTor.Connectors.Sdk.Client.ISettings action_settings)
        {
            try
            {
                return new ConnectionParams()
                {
                    ServiceURL = action_settings[SERVICE_URL].Value,
                    Username = action_settings[USERNAME].Value,
                    Password = action_settings[PASSWORD].Value,
                    CompanyFile = action_settings[COMPANY_FILE].Value,

                    DeveloperKey = action_settings[DEVELOPER_KEY].Value,
                    DeveloperSecret = action_settings[DEVELOPER_SECRET].Value,
                    RedirectUri = AccountRightConstants.REDIRECT_URL,

                    AuthorisationType = ParseGrantType(action_settings[AUTHORISATION_TYPE].Value)
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Service-side overload, identical except that the redirect URI is read from the
        /// REDIRECT_URI setting. Failures yield null, so callers must check the result.
        /// </summary>
        public static ConnectionParams From(PriraTor.Connectors.Sdk.Service.ISettings action_settings)
        {
            try
            {
                return new ConnectionParams()
                {
                    ServiceURL = action_settings[SERVICE_URL].Value,
                    Username = action_settings[USERNAME].Value,
                    Password = action_settings[PASSWORD].Value,
                    CompanyFile = action_settings[COMPANY_FILE].Value,

                    DeveloperKey = action_settings[DEVELOPER_KEY].Value,
                    DeveloperSecret = action_settings[DEVELOPER_SECRET].Value,
                    RedirectUri = action_settings[REDIRECT_URI].Value,

                    AuthorisationType = ParseGrantType(action_settings[AUTHORISATION_TYPE].Value)
                };
            }
            catch
            {
                return null;
            }
        }

        public bool IsCloudServer
        {
            get
            {
                // Compares scheme and host only, so a cloud URL with any path still counts; it is
                // recomputed on every read.
                return WebUtil.UrlsAreEqual(ServiceURL, AccountRightConstants.CLOUD_SERVICE_URL, UriComponents.SchemeAndServer);
            }
        }
    }
}
