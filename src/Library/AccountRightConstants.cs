/*
 * Holds the OAuth redirect address, the authorisation and token endpoints, the cloud API base
 * address, the requested scope and a company delimiter as shared static read-only strings.
 */
namespace PriraTor.Connectors.MyobAccountRight.Library
{
	public class AccountRightConstants
	{
		public static readonly string REDIRECT_URL = "http://Desktop";
		public static readonly string AUTHORISATION_ENDPOINT = "https://secure.myob.com/oauth2/account/authorize";
		public static readonly string TOKEN_ENDPOINT = "https://secure.myob.com/oauth2/v1/authorize";
		public static readonly string CLOUD_SERVICE_URL = "https://api.myob.com/accountright";
		public static readonly string SCOPE = "CompanyFile";
		public static readonly string COMPANY_DELIMITER = "||";
	}
}
