// Stand-in for the host SDK (PriraTor.Connectors.Sdk): OAuth sessions that hand out a current token.
using System;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.OAuth
{
	public interface ISession
	{
		/// <summary>
		/// Makes CurrentToken valid: the stored token, refreshed when it has expired.
		/// </summary>
		Task<Token> GetTokenAsync();

		Token CurrentToken { get; }

		/// <summary>
		/// Marks the token as expired, so the next GetTokenAsync refreshes it or signs in again.
		/// </summary>
		void Invalidate();
	}

	/// <summary>
	/// A desktop session: without a usable token it signs in through OAuthUtil (not when running as
	/// a service).
	/// </summary>
	public class ClientSession : ISession
	{
		private readonly Client.IContext _context;
		private readonly OAuthClient _client;
		private readonly ITokenStore _store;
		private readonly IAuthorizationProvider _provider;
		private readonly SafeWindowHandle _owner;
		private readonly Client.ISetting _login_form_position;

		public ClientSession(Client.IContext context, OAuthClient client, ITokenStore store, IAuthorizationProvider provider, SafeWindowHandle owner, Client.ISetting login_form_position)
		{
			_context = context;
			_client = client;
			_store = store;
			_provider = provider;
			_owner = owner;
			_login_form_position = login_form_position;
		}

		public Token CurrentToken { get; private set; }

		public async Task<Token> GetTokenAsync()
		{
			var token = CurrentToken ?? _store.Load();

			if (token != null && TokenIssuer.IsExpired(token) && !string.IsNullOrEmpty(token.RefreshToken))
			{
				_context.LogDebugMessage(LogLevel.DebugOAuth, "Refreshing the expired OAuth token");
				token = TokenIssuer.Refresh(_client, token);
				_store.Save(token);
			}
			else if (token == null || TokenIssuer.IsExpired(token))
			{
				if (_context.RunningAsService)
				{
					throw new InvalidOperationException("No valid OAuth token, and no sign-in window can be shown in a service");
				}

				token = await OAuthUtil.ShowLoginWindowAndGetAccessTokenAsync(_context, _client, _provider, _owner, _login_form_position);
				_store.Save(token);
			}

			CurrentToken = token;
			return token;
		}

		public void Invalidate()
		{
			var token = CurrentToken ?? _store.Load();
			CurrentToken = null;

			if (token != null)
			{
				_store.Save(TokenIssuer.Expired(token));
			}
		}
	}

	/// <summary>
	/// A server session: it only uses and refreshes the token it was given, and fails without one.
	/// </summary>
	public class ServiceSession : ISession
	{
		private readonly IContextBase _context;
		private readonly OAuthClient _client;
		private readonly ITokenStore _store;

		public ServiceSession(IContextBase context, OAuthClient client, ITokenStore store)
		{
			_context = context;
			_client = client;
			_store = store;
		}

		public Token CurrentToken { get; private set; }

		public Task<Token> GetTokenAsync()
		{
			try
			{
				var token = CurrentToken ?? _store.Load();

				if (token == null)
				{
					throw new InvalidOperationException("No OAuth token was supplied; interactive authorisation is required");
				}

				if (TokenIssuer.IsExpired(token))
				{
					if (string.IsNullOrEmpty(token.RefreshToken))
					{
						throw new InvalidOperationException("The OAuth token has expired; interactive authorisation is required");
					}

					_context?.LogDebugMessage(LogLevel.DebugOAuth, "Refreshing the expired OAuth token");
					token = TokenIssuer.Refresh(_client, token);
					_store.Save(token);
				}

				CurrentToken = token;
				return Task.FromResult(token);
			}
			catch (Exception ex)
			{
				return Task.FromException<Token>(ex);
			}
		}

		public void Invalidate()
		{
			var token = CurrentToken ?? _store.Load();
			CurrentToken = null;

			if (token != null)
			{
				_store.Save(TokenIssuer.Expired(token));
			}
		}
	}
}
