/*
 * Checks how the service connector checks users and which interactive authorisation it asks for,
 * both on premise and in the cloud. Each test builds a ServiceRig from setting name, value pairs
 * and calls its Connector with the rig's Context, Connection and Authorisation, then compares the
 * returned status, message and flags. On premise a password is enough; in the cloud an OAuth token
 * is needed as well, obtained here through OAuthUtil's login window.
 */
using System;
using System.Threading.Tasks;
using MYOB.AccountRight.SDK.Service;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class ServiceConnectorTests
	{
		[Fact]
		public void CheckUserAuthOnPremiseSendsThePasswordAndAWrongOneIsAnErrorWithTheServersMessage()
		{
			// Only the Password setting changes between the two calls, so the second check shows
			// the new value is sent.
			var rig = new ServiceRig("CompanyFile", TestHost.KESTREL, "Password", "kestrel");

			var good = rig.Connector.CheckUserAuth(rig.Context, rig.Connection, rig.Authorisation);
			rig.Connection.SetValue("Password", "wrong");
			var wrong = rig.Connector.CheckUserAuth(rig.Context, rig.Connection, rig.Authorisation);

			Assert.Equal(StatusCodes.Success, good.StatusCode);
			Assert.Null(good.Message);
			Assert.Equal(StatusCodes.Error, wrong.StatusCode);
			// The error message carries the server's 401, and a wrong password does not ask for
			// interactive authorisation.
			Assert.Contains("401", wrong.Message);
			Assert.False(wrong.InteractiveAuthorisationRequired);
		}

		[Fact]
		public async Task CheckUserAuthOnTheCloudTakesTheOAuthTokenAndThePasswordAndWithoutATokenAsksForInteractiveAuthorisation()
		{
			var rig = new ServiceRig("ServiceURL", AccountRightServer.CLOUD_URL, "DeveloperKey", "developer-key", "RedirectUri", "http://localhost/callback", "CompanyFile", TestHost.KESTREL, "Password", "kestrel");

			// Without a token the cloud check fails with BadUserCredentials and asks for
			// interactive authorisation; the token is then wrapped as an OAuth2
			// ClientAuthorisation on the rig.
			var without = rig.Connector.CheckUserAuth(rig.Context, rig.Connection, rig.Authorisation);
			var token = await OAuthUtil.ShowLoginWindowAndGetAccessTokenAsync(rig.Context, new OAuthClient { ClientId = "developer-key" }, null, null, null);
			rig.Authorisation = new ClientAuthorisation { Type = InteractiveAuthorisationTypes.OAuth2, OAuth = token };
			var with = rig.Connector.CheckUserAuth(rig.Context, rig.Connection, rig.Authorisation);

			Assert.Equal(StatusCodes.BadUserCredentials, without.StatusCode);
			Assert.True(without.InteractiveAuthorisationRequired);
			Assert.Equal(StatusCodes.Success, with.StatusCode);
			Assert.False(with.InteractiveAuthorisationRequired);
		}

		[Fact]
		public void InteractiveAuthorisationParametersAskForAPasswordOnPremiseAndOAuthOnTheCloud()
		{
			// A rig with no settings is the on-premise case; the cloud rig adds a developer key
			// and secret, a redirect URI and an authorisation type.
			var on_premise = new ServiceRig();
			var cloud = new ServiceRig("ServiceURL", AccountRightServer.CLOUD_URL, "DeveloperKey", "developer-key", "DeveloperSecret", "secret", "RedirectUri", "http://localhost/callback", "AuthorisationType", "Authorization Code");
			var password = new InteractiveAuthorisationParameters();
			var oauth = new InteractiveAuthorisationParameters();

			Assert.True(on_premise.Connector.InteractiveAuthorisationParameters(on_premise.Context, on_premise.Connection, password));
			Assert.True(cloud.Connector.InteractiveAuthorisationParameters(cloud.Context, cloud.Connection, oauth));
			// Only AuthorisationType changes between the two cloud calls, so the grant type
			// follows that setting.
			cloud.Connection.SetValue("AuthorisationType", "Implicit");
			var implicit_grant = new InteractiveAuthorisationParameters();
			cloud.Connector.InteractiveAuthorisationParameters(cloud.Context, cloud.Connection, implicit_grant);

			Assert.Equal(InteractiveAuthorisationTypes.UserPassword, password.Type);
			// The password case carries no OAuth2 parameters.
			Assert.Null(password.OAuth2);
			Assert.Equal(InteractiveAuthorisationTypes.OAuth2, oauth.Type);
			Assert.Equal(new Uri("http://localhost/callback"), oauth.OAuth2.RedirectUri);
			Assert.Equal("developer-key", oauth.OAuth2.ClientId);
			Assert.Equal("secret", oauth.OAuth2.ClientSecret);
			Assert.Equal(OAuth2GrantTypes.AuthorizationCode, oauth.OAuth2.GrantType);
			Assert.Equal(OAuth2GrantTypes.Implicit, implicit_grant.OAuth2.GrantType);
		}
	}
}
