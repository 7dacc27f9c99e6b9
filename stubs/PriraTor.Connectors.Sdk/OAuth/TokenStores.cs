// Stand-in for the host SDK (PriraTor.Connectors.Sdk): places where a session keeps its token.
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.OAuth
{
	public interface ITokenStore
	{
		/// <summary>
		/// The stored token, or null when there is none.
		/// </summary>
		Token Load();

		void Save(Token token);
	}

	/// <summary>
	/// Keeps the serialized token in a setting's Value, so it lasts as long as the setting does.
	/// </summary>
	public class SettingTokenStore : ITokenStore
	{
		private readonly IContextBase _context;
		private readonly Client.ISetting _token_setting;

		public SettingTokenStore(IContextBase context, Client.ISetting token_setting)
		{
			_context = context;
			_token_setting = token_setting;
		}

		public Token Load()
		{
			return TokenSerializer.Deserialize(_token_setting?.Value);
		}

		public void Save(Token token)
		{
			if (_token_setting != null)
			{
				_context?.LogDebugMessage(LogLevel.DebugOAuth, "Storing the OAuth token in setting '" + _token_setting.Id + "'");
				_token_setting.Value = TokenSerializer.Serialize(token);
			}
		}
	}

	/// <summary>
	/// Keeps the token in the session data, for this process only.
	/// </summary>
	public class MemoryTokenStore : ITokenStore
	{
		private readonly IContextBase _context;
		private readonly SessionData _data;

		public MemoryTokenStore(IContextBase context, SessionData data)
		{
			_context = context;
			_data = data;
		}

		public Token Load()
		{
			return _data?.Token;
		}

		public void Save(Token token)
		{
			if (_data != null)
			{
				_context?.LogDebugMessage(LogLevel.DebugOAuth, "Storing the OAuth token in memory");
				_data.Token = token;
			}
		}
	}

	/// <summary>
	/// Reads and writes the token of the client authorisation the server passed in (none for null).
	/// </summary>
	public class ServiceTokenStore : ITokenStore
	{
		private readonly ClientAuthorisation _authorisation;

		public ServiceTokenStore(ClientAuthorisation authorisation)
		{
			_authorisation = authorisation;
		}

		public Token Load()
		{
			return _authorisation?.OAuth;
		}

		public void Save(Token token)
		{
			if (_authorisation != null)
			{
				_authorisation.OAuth = token;
			}
		}
	}
}
