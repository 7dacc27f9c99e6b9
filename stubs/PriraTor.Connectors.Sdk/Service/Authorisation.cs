// Stand-in for the host SDK (PriraTor.Connectors.Sdk): the server's interactive authorisation types.
using System;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.Sdk.Service.Authorisation
{
	public enum InteractiveAuthorisationTypes
	{
		UserPassword,
		OAuth2,
	}

	public enum OAuth2GrantTypes
	{
		AuthorizationCode,
		Implicit,
	}

	/// <summary>
	/// What the user authorised on the server; for OAuth2 it carries the token.
	/// </summary>
	public class ClientAuthorisation
	{
		public InteractiveAuthorisationTypes Type { get; set; }

		public Token OAuth { get; set; }
	}

	/// <summary>
	/// Filled by the connector to tell the server how the user must sign in.
	/// </summary>
	public class InteractiveAuthorisationParameters
	{
		public InteractiveAuthorisationTypes Type { get; set; }

		public OAuth2AuthorisationParameters OAuth2 { get; set; }
	}

	public class OAuth2AuthorisationParameters
	{
		public Uri AuthorizationEndpointUri { get; set; }

		public Uri TokenEndpointUri { get; set; }

		public Uri RedirectUri { get; set; }

		public string ClientId { get; set; }

		public string ClientSecret { get; set; }

		public string Scope { get; set; }

		public OAuth2GrantTypes GrantType { get; set; }
	}
}
