// Stand-in for the host SDK (PriraTor.Connectors.Sdk): the sign-in service, served in-process.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.OAuth
{
	public interface IAuthorizationProvider
	{
	}

	public class AuthorizationServer
	{
		public AuthorizationServer(Uri authorization_endpoint, Uri token_endpoint)
		{
			AuthorizationEndpoint = authorization_endpoint;
			TokenEndpoint = token_endpoint;
		}

		public Uri AuthorizationEndpoint { get; }

		public Uri TokenEndpoint { get; }
	}

	public static class AuthorizationProviderFactory
	{
		public static IAuthorizationProvider Create(GrantTypes grant_type, AuthorizationServer server)
		{
			return new AuthorizationProvider(grant_type, server);
		}
	}

	/// <summary>
	/// The implicit grant issues no refresh token; the other grant types do.
	/// </summary>
	internal class AuthorizationProvider : IAuthorizationProvider
	{
		internal AuthorizationProvider(GrantTypes grant_type, AuthorizationServer server)
		{
			GrantType = grant_type;
			Server = server;
		}

		internal GrantTypes GrantType { get; }

		internal AuthorizationServer Server { get; }

		internal bool IssuesRefreshToken => GrantType != GrantTypes.ImplicitGrant;
	}

	/// <summary>
	/// The handle of a window that owns a dialog; null for no owner.
	/// </summary>
	public class SafeWindowHandle
	{
		private SafeWindowHandle(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; }

		public static SafeWindowHandle FromWindow(IWin32Window owner)
		{
			return owner == null ? null : new SafeWindowHandle(owner.Handle);
		}
	}

	public static class OAuthUtil
	{
		/// <summary>
		/// Signs the client in and gives its new token (random access and refresh tokens, expiring
		/// ahead). No window is shown here; a client without a client id is refused.
		/// </summary>
		public static Task<Token> ShowLoginWindowAndGetAccessTokenAsync(Client.IContext context, OAuthClient client, IAuthorizationProvider provider, SafeWindowHandle owner, Client.ISetting login_form_position)
		{
			try
			{
				var issues_refresh_token = (provider as AuthorizationProvider)?.IssuesRefreshToken ?? true;
				var token = TokenIssuer.Issue(client, issues_refresh_token);

				context?.LogDebugMessage(LogLevel.DebugOAuth, "Signed in: ClientId='" + client.ClientId + "'");
				return Task.FromResult(token);
			}
			catch (Exception ex)
			{
				return Task.FromException<Token>(ex);
			}
		}
	}
}
