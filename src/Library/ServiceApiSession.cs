/*
 * Builds an API session whose OAuth session is set up only for cloud connections. For a cloud
 * server it creates an OAuth client from the connection's developer key, secret and redirect URI
 * with the AccountRight scope. It pairs that client with a token store backed by the supplied
 * client authorisation and assigns the resulting ServiceSession to OAuthSession; otherwise this
 * constructor leaves OAuthSession untouched.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    class ServiceApiSession : BaseApiSession
    {
        public ServiceApiSession(IContextBase context, ConnectionParams connection_params, ClientAuthorisation client_authorisation)  : 
            base(context, connection_params)
        {
            if (ConnectionParams.IsCloudServer)
            {
                var oauth_client = new OAuthClient
                {
                    ClientId = ConnectionParams.DeveloperKey,
                    ClientSecret = ConnectionParams.DeveloperSecret,
                    RedirectUri = new System.Uri(ConnectionParams.RedirectUri),
                    Scope = new[] { AccountRightConstants.SCOPE }
                };

                var token_store = new ServiceTokenStore(client_authorisation);

                context.LogDebugMessage(LogLevel.DebugOAuth, "Creating session: ClientId='" + oauth_client.ClientId + "'");

                OAuthSession = new ServiceSession(context, oauth_client, token_store);
            }
        }
    }
}
