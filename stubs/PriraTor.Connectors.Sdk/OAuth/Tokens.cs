// Stand-in for the host SDK (PriraTor.Connectors.Sdk): OAuth clients, tokens and their text form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace PriraTor.Connectors.Sdk.OAuth
{
	/// <summary>
	/// Every grant type name the connectors use, each its own member.
	/// </summary>
	public enum GrantTypes
	{
		AuthorizationCode,
		ImplicitGrant,
	}

	public class OAuthClient
	{
		public string ClientId { get; set; }

		public string ClientSecret { get; set; }

		public Uri RedirectUri { get; set; }

		public string[] Scope { get; set; }
	}

	public class Token
	{
		public string AccessToken { get; set; }

		public string RefreshToken { get; set; }

		public string TokenType { get; set; }

		/// <summary>
		/// Local time; null when the expiry is not known.
		/// </summary>
		public DateTime? ExpiresAt { get; set; }
	}

	/// <summary>
	/// A token as one line of text (URL-encoded name=value pairs) and back.
	/// </summary>
	public static class TokenSerializer
	{
		public static string Serialize(Token token)
		{
			if (token == null)
			{
				return "";
			}

			var pairs = new List<string>
			{
				Pair("access_token", token.AccessToken),
				Pair("refresh_token", token.RefreshToken),
				Pair("token_type", token.TokenType),
				Pair("expires_at", token.ExpiresAt?.ToString("o", CultureInfo.InvariantCulture)),
			};

			return string.Join("&", pairs);
		}

		/// <summary>
		/// Empty text gives null; text that is not a serialized token throws a FormatException.
		/// </summary>
		public static Token Deserialize(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}

			var values = new Dictionary<string, string>();
			foreach (var pair in text.Trim().Split('&'))
			{
				var parts = pair.Split(new[] { '=' }, 2);
				if (parts.Length != 2)
				{
					throw new FormatException("The text is not a serialized token");
				}

				values[parts[0]] = Uri.UnescapeDataString(parts[1]);
			}

			if (!values.TryGetValue("access_token", out string access_token))
			{
				throw new FormatException("The text is not a serialized token");
			}

			var token = new Token
			{
				AccessToken = access_token,
				RefreshToken = Value(values, "refresh_token"),
				TokenType = Value(values, "token_type"),
			};

			var expires_at = Value(values, "expires_at");
			if (expires_at != null)
			{
				var parsed = DateTime.Parse(expires_at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				token.ExpiresAt = parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
			}

			return token;
		}

		private static string Pair(string name, string value)
		{
			return name + "=" + Uri.EscapeDataString(value ?? "");
		}

		private static string Value(Dictionary<string, string> values, string name)
		{
			return values.TryGetValue(name, out string value) && value.Length > 0 ? value : null;
		}
	}

	/// <summary>
	/// The client a session signs in for, and the token it holds when kept in memory.
	/// </summary>
	public class SessionData
	{
		public SessionData(OAuthClient client, Token token)
		{
			Client = client;
			Token = token;
		}

		public OAuthClient Client { get; }

		public Token Token { get; set; }
	}

	/// <summary>
	/// Issues and refreshes tokens in-process, in place of the sign-in service.
	/// </summary>
	internal static class TokenIssuer
	{
		internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(20);

		internal static Token Issue(OAuthClient client, bool with_refresh_token)
		{
			RequireClientId(client);

			return new Token
			{
				AccessToken = NewSecret(),
				RefreshToken = with_refresh_token ? NewSecret() : null,
				TokenType = "Bearer",
				ExpiresAt = DateTime.Now + Lifetime,
			};
		}

		/// <summary>
		/// A new access token with a new expiry; the refresh token is kept.
		/// </summary>
		internal static Token Refresh(OAuthClient client, Token token)
		{
			RequireClientId(client);

			if (string.IsNullOrEmpty(token?.RefreshToken))
			{
				throw new InvalidOperationException("The token has no refresh token");
			}

			return new Token
			{
				AccessToken = NewSecret(),
				RefreshToken = token.RefreshToken,
				TokenType = token.TokenType ?? "Bearer",
				ExpiresAt = DateTime.Now + Lifetime,
			};
		}

		/// <summary>
		/// A token within half a minute of its expiry counts as expired.
		/// </summary>
		internal static bool IsExpired(Token token)
		{
			return token.ExpiresAt.HasValue && token.ExpiresAt.Value <= DateTime.Now.AddSeconds(30);
		}

		internal static Token Expired(Token token)
		{
			return new Token
			{
				AccessToken = token.AccessToken,
				RefreshToken = token.RefreshToken,
				TokenType = token.TokenType,
				ExpiresAt = DateTime.Now,
			};
		}

		private static void RequireClientId(OAuthClient client)
		{
			if (string.IsNullOrEmpty(client?.ClientId))
			{
				throw new InvalidOperationException("Sign-in refused: the OAuth client has no client id");
			}
		}

		private static string NewSecret()
		{
			var bytes = new byte[32];
			using (var random = RandomNumberGenerator.Create())
			{
				random.GetBytes(bytes);
			}

			return string.Concat(bytes.Select(b => b.ToString("x2")));
		}
	}
}
