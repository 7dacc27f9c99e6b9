// Stand-in for the MYOB AccountRight API SDK: configuration, credentials, OAuth key service and the communication error.
using System;
using System.Collections.Generic;
using System.Net;

namespace MYOB.AccountRight.SDK
{
	/// <summary>
	/// Where the services send requests. With isAuthenticated the services send the bearer token that the
	/// IOAuthKeyService gives.
	/// </summary>
	public class ApiConfiguration
	{
		public ApiConfiguration(string client_id, string client_secret, string redirect_url, string api_base_url, bool isAuthenticated)
		{
			ApiBaseUrl = api_base_url;
			IsAuthenticated = isAuthenticated;
		}

		public ApiConfiguration(string api_base_url) : this(null, null, null, api_base_url, false)
		{
		}

		internal string ApiBaseUrl { get; }
		internal bool IsAuthenticated { get; }
	}

	public interface ICompanyFileCredentials
	{
		string Username { get; }
		string Password { get; }
	}

	public class CompanyFileCredentials : ICompanyFileCredentials
	{
		public CompanyFileCredentials(string username, string password)
		{
			Username = username;
			Password = password;
		}

		public string Username { get; }
		public string Password { get; }
	}

	/// <summary>
	/// Gives the OAuth tokens for cloud requests; the services only read it.
	/// </summary>
	public interface IOAuthKeyService
	{
		Contracts.OAuthTokens OAuthResponse { get; set; }
	}

	/// <summary>
	/// A request the server refused: its HTTP status, the server's errors and a line that names the request.
	/// </summary>
	public class ApiCommunicationException : Exception
	{
		public ApiCommunicationException(string message, HttpStatusCode status_code, IList<Error> errors, string error_information)
			: base(message)
		{
			StatusCode = status_code;
			Errors = errors;
			ErrorInformation = error_information;
		}

		public HttpStatusCode StatusCode { get; }
		public IList<Error> Errors { get; }
		public string ErrorInformation { get; }
	}

	public class Error
	{
		public string Name { get; set; }
		public string Message { get; set; }
		public string AdditionalDetails { get; set; }
		public int ErrorCode { get; set; }
	}
}
