/*
 * Connects the host to MYOB AccountRight: it registers lookup, search and upload providers,
 * declares the connection settings, and turns those settings plus any OAuth token into an
 * ApiClient. Every provider factory passes this connector instance to the provider it builds. Each
 * call reloads settings through the nested Settings class, whose IsCloudServer flag chooses both
 * the sign-in kind offered by InteractiveAuthorisationParameters and the branch GetOrCreateClient
 * takes. The company file text is split into a name and an optional id before the session looks up
 * the file.
 */
using System;
using System.Linq;
using System.Net;

using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.Service.Actions;

namespace PriraTor.Connectors.MyobAccountRight.Service
{
    /// <summary>
    /// Holds no state besides the constant identity strings; every method rebuilds Settings from
    /// the ISettings it receives, so nothing carries over between calls.
    /// </summary>
    public class Connector : IConnector
    {
        public string Id { get; } = "MYOB.AccountRight";
        public string DisplayName { get; } = "MYOB AccountRight";
        public string Description { get; } = "PriraTor Connector for MYOB AccountRight";

        /// <summary>
        /// Each registration stores a factory lambda rather than an instance, so every time the
        /// host calls a factory it gets a new provider. There are 13 lookups, 13 searches and 4
        /// uploads, grouped by the SDK action interface they implement.
        /// </summary>
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, AccountLookupProvider>(() => new AccountLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, ActivityLookupProvider>(() => new ActivityLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, CategoryLookupProvider>(() => new CategoryLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, CustomerLookupProvider>(() => new CustomerLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, EmployeeLookupProvider>(() => new EmployeeLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, InventoryItemLookupProvider>(() => new InventoryItemLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, JobLookupProvider>(() => new JobLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, PurchaseBillLookupProvider>(() => new PurchaseBillLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, PurchaseOrderLookupProvider>(() => new PurchaseOrderLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, SaleInvoiceLookupProvider>(() => new SaleInvoiceLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, SaleOrderLookupProvider>(() => new SaleOrderLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, SupplierLookupProvider>(() => new SupplierLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ILookup, TaxCodeLookupProvider>(() => new TaxCodeLookupProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, AccountSearchProvider>(() => new AccountSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, ActivitySearchProvider>(() => new ActivitySearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, CategorySearchProvider>(() => new CategorySearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, CustomerSearchProvider>(() => new CustomerSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, EmployeeSearchProvider>(() => new EmployeeSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, InventoryItemSearchProvider>(() => new InventoryItemSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, JobSearchProvider>(() => new JobSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, PurchaseBillSearchProvider>(() => new PurchaseBillSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, PurchaseOrderSearchProvider>(() => new PurchaseOrderSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, SaleInvoiceSearchProvider>(() => new SaleInvoiceSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, SaleOrderSearchProvider>(() => new SaleOrderSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, SupplierSearchProvider>(() => new SupplierSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.ISearch, TaxCodeSearchProvider>(() => new TaxCodeSearchProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.IUpload, PurchaseBillUploadProvider>(() => new PurchaseBillUploadProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.IUpload, ReceiveMoneyUploadProvider>(() => new ReceiveMoneyUploadProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.IUpload, SalesInvoiceUploadProvider>(() => new SalesInvoiceUploadProvider(this));
            actions.RegsiterType<PriraTor.Connectors.Sdk.Service.Actions.IUpload, SpendMoneyUploadProvider>(() => new SpendMoneyUploadProvider(this));
        }

        /// <summary>
        /// Hands setting declaration to the nested Settings class and passes on its result, which
        /// is always true.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings connection_settings) {
            return Settings.SettingDefinitions(context, connection_settings);
        }

        /// <summary>
        /// Returns Success with a client, or BadUserCredentials when a cloud connection has no
        /// OAuth2 access token or the API answers 401, or Error for any other exception caught
        /// here. On every failure, client stays null and error_message explains it.
        /// requires_interactive_authorisation is true only on cloud credential failures.
        /// </summary>
        internal StatusCodes GetOrCreateClient(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            out ApiClient client, out bool requires_interactive_authorisation, out string error_message)
        {
            // The out parameters are assigned up front because every return path must leave them
            // set; requires_interactive_authorisation is instead set in each branch and handler.
            client = null;
            error_message = null;
            // Settings are loaded before the try because the 401 handler reads settings.Params. A
            // throw from ConnectionParams.From therefore reaches the caller instead of becoming
            // StatusCodes.Error.
            var settings = new Settings();
            settings.Load(connection_settings);

            try {
                // Parsed before the branch so that a malformed id, which makes Guid.Parse throw
                // FormatException, lands in the general handler and returns Error in either mode.
                var selector = ParseCompanyFile(context, settings.Params.CompanyFile);
                if (settings.Params.IsCloudServer) {
                    // Only an OAuth2 authorisation with a non-empty access token gets past this
                    // check. A UserPassword authorisation, or a null OAuth object (the
                    // null-conditional yields null), fails here before any session is created.
                    if (client_authorisation.Type != InteractiveAuthorisationTypes.OAuth2 || String.IsNullOrEmpty(client_authorisation.OAuth?.AccessToken)) {
                        error_message = "A valid OAuth access token is required";
                        requires_interactive_authorisation = true;
                        return StatusCodes.BadUserCredentials;
                    }

                    context.LogDebugMessage(LogLevel.Detailed, "Creating Cloud API Service: ClientId="+ settings.Params.DeveloperKey);
                    ServiceApiSession session = new ServiceApiSession(context, settings.Params, client_authorisation);
                    var file = session.GetCompanyFile(selector);

                    context.LogDebugMessage(LogLevel.Detailed, "Creating AccountRight API Client");
                    // Company file credentials come from the Username and Password settings in
                    // both modes and are separate from the OAuth token checked above.
                    var credentials = new MYOB.AccountRight.SDK.CompanyFileCredentials(settings.Params.Username, settings.Params.Password);
                    client = new ApiClient(context, session, file, credentials);
                    requires_interactive_authorisation = false;

                    return StatusCodes.Success;
                }
                else {
                    context.LogDebugMessage(LogLevel.Detailed, "Creating On-Premise API Service: ApiBaseUrl=" + settings.Params.ServiceURL);
                    // Same steps as the cloud branch, except that there is no token check and the
                    // session receives null in place of the caller's authorisation.
                    ServiceApiSession session = new ServiceApiSession(context, settings.Params, null);
                    var file = session.GetCompanyFile(selector);

                    context.LogDebugMessage(LogLevel.Detailed, "Creating AccountRight API Client");
                    var credentials = new MYOB.AccountRight.SDK.CompanyFileCredentials(settings.Params.Username, settings.Params.Password);
                    client = new ApiClient(context, session, file, credentials);
                    requires_interactive_authorisation = false;

                    return StatusCodes.Success;
                }
            }
            catch (MYOB.AccountRight.SDK.ApiCommunicationException api_ex) when (api_ex.StatusCode == HttpStatusCode.Unauthorized) {
                context.LogException(LogLevel.Errors, api_ex, true);
                // The exception filter lets only 401 responses reach this handler. The message
                // prefers the inner exception's text and falls back to the outer one. Interactive
                // authorisation is requested only when the settings select the cloud server.
                error_message = "Login Ex: "+ (api_ex.InnerException?.Message ?? api_ex.Message);
                requires_interactive_authorisation = settings.Params.IsCloudServer;
                return StatusCodes.BadUserCredentials;
            }
            catch (Exception ex) {
                // Any other failure, such as a bad company file id or a non-401 API error, maps to
                // Error without a request for interactive authorisation.
                context.LogException(LogLevel.Errors, ex, true);
                error_message = "Login Ex: "+ ex.Message;
                requires_interactive_authorisation = false;
                return StatusCodes.Error;
            }            
        }

        /// <summary>
        /// Splits at the first "||" into a name and an optional id: "Main File||&lt;guid text&gt;"
        /// gives Name "Main File" and the parsed Guid, while "Main File" alone sets only Name.
        /// Because the split stops at two parts, any further "||" stays in the id text and makes
        /// Guid.Parse throw. A null setting throws on Split.
        /// </summary>
        private static CompanySelector ParseCompanyFile(IContext context, string company_file) {
            var bits = company_file.Split(new[] { "||" }, 2, StringSplitOptions.None);

            var selector = new CompanySelector();
            selector.Name = bits[0];
            if (bits.Length == 2) {
                context.LogDebugMessage(LogLevel.Detailed,"Parsing company file id: "+ bits[1]);
                selector.Id = Guid.Parse(bits[1]);
            }
            return selector;
        }

        /// <summary>
        /// No search setting chooses a realm: every search looks in the company file that the
        /// connection settings name, so the realm is always found.
        /// </summary>
        internal bool TryGetRealm(IContext context, ISettings search_settings, out Realm realm, out string message)
        {
            realm = Realm.CompanyFile;
            message = null;
            return true;
        }

        /// <summary>
        /// Reports the connector as alive without contacting MYOB, so it never fails.
        /// </summary>
        public bool Heartbeat(IContext context) {
            return true;
        }

        /// <summary>
        /// Tells the host which interactive sign-in to run. Cloud connections get OAuth2 with the
        /// endpoints and scope from AccountRightConstants and the configured developer key, secret
        /// and redirect URI; other connections get a username and password prompt. It always
        /// returns true.
        /// </summary>
        public bool InteractiveAuthorisationParameters(IContext context, PriraTor.Connectors.Sdk.Service.ISettings connection_settings, InteractiveAuthorisationParameters authorisation_parameters)
        {
            var settings = new Settings();
            settings.Load(connection_settings);

            if (settings.Params.IsCloudServer) {
                authorisation_parameters.Type = InteractiveAuthorisationTypes.OAuth2;
                authorisation_parameters.OAuth2 = new OAuth2AuthorisationParameters();
                authorisation_parameters.OAuth2.AuthorizationEndpointUri = new Uri(AccountRightConstants.AUTHORISATION_ENDPOINT);
                authorisation_parameters.OAuth2.TokenEndpointUri = new Uri(AccountRightConstants.TOKEN_ENDPOINT);
                // new Uri throws on an empty or malformed RedirectUri, so cloud mode needs that
                // setting filled in before this call succeeds.
                authorisation_parameters.OAuth2.RedirectUri = new Uri(settings.Params.RedirectUri);
                authorisation_parameters.OAuth2.ClientId = settings.Params.DeveloperKey;
                authorisation_parameters.OAuth2.ClientSecret = settings.Params.DeveloperSecret;
                authorisation_parameters.OAuth2.Scope = AccountRightConstants.SCOPE;

                // Every AuthorisationType value except AuthorizationCode falls through to the
                // implicit grant.
                switch (settings.Params.AuthorisationType) {
                    case PriraTor.Connectors.Sdk.OAuth.GrantTypes.AuthorizationCode:
                        authorisation_parameters.OAuth2.GrantType = OAuth2GrantTypes.AuthorizationCode;
                        break;
                    default:     //  Implicit
                        authorisation_parameters.OAuth2.GrantType = OAuth2GrantTypes.Implicit;
                        break;
                }
            }
            else {
                authorisation_parameters.Type = InteractiveAuthorisationTypes.UserPassword;
            }
            return true;
        }

        /// <summary>
        /// Checks sign-in by building a client and making one user request. The status returned is
        /// the one from GetOrCreateClient, with its request for interactive authorisation.
        /// </summary>
        public ActionResult CheckUserAuth(IContext context, PriraTor.Connectors.Sdk.Service.ISettings connection_settings, ClientAuthorisation client_authorisation)
        {
            try {
                var status = GetOrCreateClient(context, connection_settings, client_authorisation, out var client, out var requires_interactive_authorisation, out var error_message);

                // When client creation failed, client is null and this call is skipped, so the
                // failure status and interactive flag from GetOrCreateClient pass through
                // unchanged. If GetCurrentUser or settings loading throws, the handler below
                // returns Error without the interactive flag.
                client?.GetCurrentUser();
                return new ActionResult(status, error_message) { InteractiveAuthorisationRequired = requires_interactive_authorisation };
            }            
            catch (Exception ex) {
                context.LogException(LogLevel.Errors, ex, false);
                return new ActionResult(StatusCodes.Error, ex.Message);
            }            
        }

        /// <summary>
        /// No per-connector resources are loaded here or released in Unload, so both lifecycle
        /// calls simply succeed.
        /// </summary>
        public bool Load(IContext context)
        {
            return true;
        }

        public bool Unload(IContext context)
        {
            return true;
        }

        /// <summary>
        /// Thin holder for the parsed ConnectionParams. Load must run before Params is read,
        /// otherwise Params is null.
        /// </summary>
        private class Settings
        {
            public ConnectionParams Params { get; private set; }

            public void Load(ISettings action_settings) {
                Params = ConnectionParams.From(action_settings);
            }

            public static bool SettingDefinitions(IContext context, ISettings setting_definitions)
            {
                // The Params fields for Username, Password and CompanyFile are read by
                // GetOrCreateClient in both modes. RedirectUri and AuthorisationType are read only
                // by InteractiveAuthorisationParameters for cloud connections. The list setting
                // defaults to "Implicit", chosen from ConnectionParams.AUTHORISATION_TYPES.
                setting_definitions.AddTextSetting("ServiceURL", "Service URL", "Enter the MYOB AccountRight service URL (Cloud connectivity is not supported)", TextBoxValidations.None, "https://api.myob.com/accountright");
                setting_definitions.AddTextSetting("Username", "Username", "Enter the username to use for this connection", TextBoxValidations.None, "");
                setting_definitions.AddPasswordSetting("Password", "Password", "Enter the password to use for this connection", "");
                setting_definitions.AddTextSetting("CompanyFile", "Company File", "Enter the name of the MYOB Company File to be for this connection", TextBoxValidations.None, "");
                setting_definitions.AddTextSetting("DeveloperKey", "Developer Key", "Enter the developer key for accessing the MYOB API", TextBoxValidations.None, "");
                setting_definitions.AddPasswordSetting("DeveloperSecret", "Developer Secret", "Enter the developer secret for accessing the MYOB API", "");
                setting_definitions.AddTextSetting("RedirectUri", "Redirect Uri", "The OAuth Redirect Uri", TextBoxValidations.None, "");
                setting_definitions.AddListSetting("AuthorisationType", "Authorisation Type", "The OAuth authorisation type to use", "Implicit", ConnectionParams.AUTHORISATION_TYPES);
                return true;
            }
        }
    }
}
