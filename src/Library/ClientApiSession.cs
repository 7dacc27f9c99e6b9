/*
 * Desktop-side session that wires up OAuth when the connection targets the cloud server. It builds
 * an OAuthClient from the developer key, secret and redirect URI, picks an authorisation provider
 * by grant type and a token store by run mode, and stores a ClientSession as OAuthSession for the
 * base class to use when SDK services request tokens. For non-cloud servers the constructor only
 * records the form position and owner window, leaving OAuthSession and OAuthToken unset. A static
 * helper shows the login window on its own to obtain a token directly.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using MYOB.AccountRight.SDK;
using System;
using System.Windows.Forms;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    internal class ClientApiSession : BaseApiSession
    {
        public ISetting LoginFormPosition { get; set; }
        public ISetting OAuthToken { get; set; }
        public IWin32Window OwnerWindow { get; set; }

        private SessionData _sessionData;

        public ClientApiSession(IContext context, ConnectionParams connection_params, ISetting oauth_token, ISetting login_form_position = null, IWin32Window owner_window = null)
            : base(context, connection_params)
        {
            LoginFormPosition = login_form_position;
            OwnerWindow = owner_window;

            // OAuthToken must be assigned before TokenStoreFactory runs, because that method reads
            // OAuthToken.Value.
            if (ConnectionParams.IsCloudServer)
            {
                OAuthToken = oauth_token;

                var oauth_client = new OAuthClient()
                {
                    ClientId = ConnectionParams.DeveloperKey,
                    ClientSecret = ConnectionParams.DeveloperSecret,
                    RedirectUri = new Uri(ConnectionParams.RedirectUri),
                    Scope = new[] { AccountRightConstants.SCOPE },
                };

                _sessionData = new SessionData(oauth_client, null);

                var authorisation_provider = AuthorisationProviderFactory(ConnectionParams.AuthorisationType);
                var token_store = TokenStoreFactory(_sessionData);

                SafeWindowHandle safe_window_handle = null;

                // A Form whose InvokeRequired is true belongs to another thread, so the handle
                // stays null and ClientSession gets no owner window.
                if (!(context.OwnerWindow is Form form && form.InvokeRequired)) // OwnerWindow may fail when called from a background service
                {
                    safe_window_handle = SafeWindowHandle.FromWindow(context.OwnerWindow);
                }

                context.LogDebugMessage(LogLevel.Function, "Creating session: ClientId='" + oauth_client.ClientId + "'");
                OAuthSession = new ClientSession(context, oauth_client, token_store, authorisation_provider, safe_window_handle, LoginFormPosition);
            }
        }

        public static Token GetAccessTokenWithLoginWindow(IContext context, ConnectionParams connection_params, ISetting login_form_position)
        {
            var authorisation_provider = AuthorisationProviderFactory(connection_params.AuthorisationType);
            SafeWindowHandle safe_window_handle = SafeWindowHandle.FromWindow(context.OwnerWindow);

            // Unlike the constructor, this takes the redirect URI from the fixed constant, not
            // from connection_params.RedirectUri.
            var oauth_client = new OAuthClient()
            {
                ClientId = connection_params.DeveloperKey,
                ClientSecret = connection_params.DeveloperSecret,
                RedirectUri = new Uri(AccountRightConstants.REDIRECT_URL),
                Scope = new[] { AccountRightConstants.SCOPE },
            };

            // Blocks until the login window completes and returns its token; no session or token
            // store is created.
            return OAuthUtil.ShowLoginWindowAndGetAccessTokenAsync(context, oauth_client, authorisation_provider, safe_window_handle, login_form_position).GetAwaiter().GetResult();
        }

        private static IAuthorizationProvider AuthorisationProviderFactory(GrantTypes grant_type)
        {
            // Both endpoints are fixed constants; only the grant type differs between providers.
            var authorization_server = new AuthorizationServer(new Uri(AccountRightConstants.AUTHORISATION_ENDPOINT), new Uri(AccountRightConstants.TOKEN_ENDPOINT));
            return AuthorizationProviderFactory.Create(grant_type, authorization_server);
        }

        private ITokenStore TokenStoreFactory(SessionData session_data)
        {
            // Context was set from an IContext in the constructor, so this cast holds.
            var context = Context as IContext;

            // A background service cannot show a login window, so it needs a token already saved
            // in the setting.
            if (context.RunningAsService && String.IsNullOrEmpty(OAuthToken.Value))
            {
                throw new Exception("No authorisation token found. OAuth Sign-In must be performed in the connection settings panel before this connector can be used in a background service.");
            }

            // The token is kept in the OAuthToken setting in routing mode, as a service, or when a
            // token is already saved; only an interactive run with no saved token keeps it in
            // memory within SessionData.
            if (context.RoutingMode || context.RunningAsService || !string.IsNullOrEmpty(OAuthToken.Value))
            {
                Context.LogDebugMessage(LogLevel.Detail, "Creating SettingTokenStore");
                return new SettingTokenStore(Context, OAuthToken);
            }
            else
            {
                Context.LogDebugMessage(LogLevel.Detail, "Creating MemoryTokenStore");
                return new MemoryTokenStore(Context, session_data);
            }
        }
    }
}
