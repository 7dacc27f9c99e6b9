/*
 * Connects the PriraTor connector host to MYOB AccountRight. It registers the validation, browse
 * and upload action providers, defines the connection settings, and handles the browse buttons for
 * the company file and the OAuth sign-in. Both OnSettingBrowsing and GetOrCreateClient load a
 * Settings snapshot, split the stored company file text into a CompanySelector, and get a session
 * from ClientApiSessionManager. GetOrCreateClient then looks up the company file through that
 * session and wraps it in an ApiClient with the company file credentials. Load empties the session
 * manager, so sessions cached before a load are not reused after it.
 */
using System;

using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Services;

using PriraTor.Connectors.MyobAccountRight.Client.Actions;
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.Library.Extensions;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.MyobAccountRight.Client {
    public class Connector : IConnector
    {
        public string Id { get; } = "MYOB.AccountRight";
        public string DisplayName { get; } = "MYOB AccountRight";
        public string Description { get; } = "PriraTor Connector for MYOB AccountRight";
        public string DocumentationPath { get; } = "PriraTor_MYOB_AccountRight_User_Guide.pdf";

        /// <summary>
        /// Each registration pairs an action interface with a factory lambda that passes this
        /// connector into the provider. Six provider types are registered under IUploadDocument, so
        /// the host is offered several upload choices for this one interface.
        /// </summary>
        public void RegisterActions(IContext context, IConnectorActions actions) {
            actions.RegsiterType<IKfiBrowse, DefaultKfiBrowseProvider>(
                () => new DefaultKfiBrowseProvider(this));

            actions.RegsiterType<IValidation, DefaultValidationProvider>(
                () => new DefaultValidationProvider(this));

            actions.RegsiterType<IUploadDocument, PurchaseBillUploadProvider>(
                () => new PurchaseBillUploadProvider(this));

            actions.RegsiterType<IUploadDocument, BasicPurchaseBillUploadProvider>(
                () => new BasicPurchaseBillUploadProvider(this));

            actions.RegsiterType<IUploadDocument, ReceiveMoneyUploadProvider>(
                () => new ReceiveMoneyUploadProvider(this));

            actions.RegsiterType<IUploadDocument, SalesInvoiceUploadProvider>(
               () => new SalesInvoiceUploadProvider(this));

            actions.RegsiterType<IUploadDocument, BasicSalesInvoiceUploadProvider>(
               () => new BasicSalesInvoiceUploadProvider(this));

            actions.RegsiterType<IUploadDocument, SpendMoneyUploadProvider>(
                () => new SpendMoneyUploadProvider(this));
        }

        public bool SettingDefinitions(IContext context, ISettings connection_settings) {
            connection_settings.SettingBrowsing += OnSettingBrowsing;
            return Settings.SettingDefinitions(context, connection_settings);
        }

        /// <summary>
        /// Reports OK without contacting the MYOB service, so a passing heartbeat does not show
        /// that the service can be reached.
        /// </summary>
        public ActionResult Heartbeat(IContext context) {
            return ActionResult.OK;
        }

        /// <summary>
        /// Typed view over one connection's settings. ConnectionParams.From reads most values. The
        /// two constants name the settings this class reads directly, and they are also used when
        /// defining those settings.
        /// </summary>
        private class Settings
        {
            public const string AUTHORISATION_TOKEN = "AuthorisationToken";
            public const string LOGIN_FORM_POSITION = "LoginFormPosition";

            public ConnectionParams Params { get; private set; }
            public ISetting AuthorisationToken { get; private set; }
            public ISetting LoginFormPosition { get; private set; }

            /// <summary>
            /// Must run before any property is read, because the properties stay null until Load
            /// sets them.
            /// </summary>
            public void Load(ISettings action_settings) {
                Params = ConnectionParams.From(action_settings);
                AuthorisationToken = action_settings[AUTHORISATION_TOKEN];
                LoginFormPosition = action_settings[LOGIN_FORM_POSITION];
            }

            public static bool SettingDefinitions(IContext context, ISettings setting_definitions) {
                // Defaults to the cloud endpoint, so only on-premises installs need to change it.
                setting_definitions.AddTextSetting(
                    "ServiceURL", 
                    "Service URL", 
                    "Enter the MYOB AccountRight service URL, use https://api.myob.com/accountright to connect to the cloud", 
                    ConnectorTextBoxValidations.Text,
                    "https://api.myob.com/accountright");

                setting_definitions.AddTextSetting(
                    "Username", 
                    "Username", 
                    "Enter the username to use for this connection");

                setting_definitions.AddPasswordSetting(
                    "Password", 
                    "Password", 
                    "Enter the password to use for this connection");

                // Filled through OnSettingBrowsing as "name", COMPANY_DELIMITER, "id".
                // ParseCompanyFile reverses that format.
                setting_definitions.AddBrowseSetting(
                    "CompanyFile", 
                    "Company File", 
                    "Enter or select the name of the MYOB Company File to be for this connection", 
                    ConnectorBrowseButtons.Normal, 
                    ConnectorEditModes.None);

                setting_definitions.AddTextSetting(
                    "DeveloperKey", 
                    "Developer Key", 
                    "Enter the developer key for accessing the MYOB API");

                setting_definitions.AddPasswordSetting(
                    "DeveloperSecret", 
                    "Developer Secret", 
                    "Enter the developer secret for accessing the MYOB API");

                // Read-only with default "Authorization Code", so the OAuth sign-in browse passes
                // its grant-type check unless a different type is stored.
                setting_definitions.AddListSetting(
                    "AuthorisationType", 
                    "Authorisation Type", 
                    "The OAuth authorisation type to use", 
                    ConnectorEditModes.ReadOnly, 
                    "Authorization Code", 
                    ConnectionParams.AUTHORISATION_TYPES);

                // Holds the token that OnSettingBrowsing serializes with TokenSerializer. It is
                // passed as an ISetting to the session manager.
                setting_definitions.AddBrowseSetting(
                    AUTHORISATION_TOKEN, 
                    "OAuth Sign-In", 
                    "Sign-in and store authorisation token. User will be prompted to login again once authorisation expires (except for when running PriraTor Server).",
                    ConnectorBrowseButtons.Normal, 
                    ConnectorEditModes.None);

                setting_definitions.AddTextSetting(
                    LOGIN_FORM_POSITION, 
                    "Login Form Position");

                // Hidden from the user. The ISetting is still passed to the login window and to
                // the session manager.
                setting_definitions[LOGIN_FORM_POSITION].Visible = false;

                return true;
            }
        }

        /// <summary>
        /// Runs when a browse button is clicked. Any exception that reaches the outer catch is
        /// logged, shown to the user and cancels the edit, so the stored value stays as it was.
        /// </summary>
        private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e) {
            
            try {
                Settings settings = new Settings();
                settings.Load(e.ConnectionSettings);

                switch (e.CurrentSetting.Id) {
                    case "CompanyFile": {
                        // This runs before any session is opened. The returned selector is not
                        // used, so an empty or malformed stored value is only logged and the
                        // chooser below still opens to replace it.
                        try {
                            ParseCompanyFile(
                                e.Context,
                                settings.Params.CompanyFile);
                        }
                        catch (Exception ex) {
                            e.Context.LogException(LogLevel.Warning, ex, false);
                        }

                        // The manager may return an existing session for these settings instead of
                        // creating one. Creating one may prompt for login, and failures here reach
                        // the outer catch.
                        ClientApiSession client_session = GetOrCreateApiSession(e.Context, settings);

                        // OK Get the List 
                        using (CompanyFileSearch_Form form = new CompanyFileSearch_Form()) {
                            var result = form.ShowDialog(e.Context, e.Context.OwnerWindow, client_session, out CompanyFile selected_company);

                            // NewValue is set only when the user confirms. For example, name
                            // "Acme" with id g gives "Acme" + delimiter + g, which
                            // ParseCompanyFile later splits back into Name "Acme" and Id g.
                            if (result == System.Windows.Forms.DialogResult.OK) {
                                e.NewValue = string.Format(
                                    "{0}{1}{2}",
                                    selected_company.Name,
                                    AccountRightConstants.COMPANY_DELIMITER,
                                    selected_company.Id);
                            }
                        }
                        break;
                    }

                    case Settings.AUTHORISATION_TOKEN: {

                        // The login window flow gives an authorization code, so other grant types
                        // are refused. Setting Cancel keeps the stored token unchanged.
                        if (settings.Params.AuthorisationType != GrantTypes.AuthorizationCode) {
                            e.Context.LogDebugMessage(LogLevel.Warning, "Authorisation Token can only be set with a 'Authorisation Code' Authorisation Type");
                            e.Context.LogUserErrorMessage("Authorisation Token can only be set with a 'Authorisation Code' Authorisation Type");
                            e.Cancel = true;
                            break;
                        }

                        // Prompts the user to sign in, positioned by the hidden LoginFormPosition
                        // setting. The resulting token is stored serialized as the setting's new
                        // text value.
                        Token token = ClientApiSession.GetAccessTokenWithLoginWindow(
                            e.Context, 
                            settings.Params, 
                            settings.LoginFormPosition);

                        e.NewValue = TokenSerializer.Serialize(token);
                        break;
                    }
                }
            }
            catch (Exception ex) {
                e.Context.LogException(LogLevel.Error, ex, false);
                e.Context.LogUserErrorMessage(ex.Message);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Creates an ApiClient
        /// </summary>
        /// <returns>true if successfull</returns>
        internal bool GetOrCreateClient(
            IContext context, 
            ISettings connection_settings, 
            out ApiClient client) {

            // Set before the try so every false return leaves the out parameter null.
            client = null;

            try {
                Settings settings = new Settings();
                settings.Load(connection_settings);

                // Throws if the id part after the delimiter is not a GUID. The general catch below
                // turns that into a false return.
                CompanySelector company_selector = ParseCompanyFile(
                    context,
                    settings.Params.CompanyFile);

                ClientApiSession client_session = GetOrCreateApiSession(context, settings);
                // Resolves the selector against the session, so a stale name or id fails here
                // rather than later in an action.
                CompanyFile company_file = client_session.GetCompanyFile(company_selector);

                context.LogDebugMessage(LogLevel.Info, "Creating AccountRight API Client");
                CompanyFileCredentials credentials = new CompanyFileCredentials(settings.Params.Username, settings.Params.Password);

                client = new ApiClient(
                    context,
                    client_session,
                    company_file,
                    credentials);

                return true;
            }
            catch (ApiCommunicationException ex) {
                ex.Log(context, LogLevel.Error);
                context.LogUserErrorMessage(ex.FormatUserErrorMessage());
                return false;
            }
            catch (Exception ex) {
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("Login Ex: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// All session lookups go through the manager, keyed on these parameters and the stored
        /// token. The owner window is passed so that any login prompt can be parented to it.
        /// </summary>
        private static ClientApiSession GetOrCreateApiSession(
            IContext context, 
            Settings settings) {
            return ClientApiSessionManager.GetOrCreate(
                context,
                settings.Params,
                settings.AuthorisationToken,
                settings.LoginFormPosition,
                context.OwnerWindow);
        }

        /// <summary>
        /// Splits at the first delimiter only, into at most two parts. "Acme" alone gives Name
        /// "Acme" and the default Guid. "Acme" + delimiter + a GUID also sets Id. An empty string
        /// gives Name "". A null string throws on Split, and a malformed id makes Guid.Parse throw.
        /// </summary>
        private static CompanySelector ParseCompanyFile(IContext context, string company_file) {
            string[] parts = company_file.Split(new string[] { AccountRightConstants.COMPANY_DELIMITER }, 2, StringSplitOptions.None);
            CompanySelector company_selector = default;
            company_selector.Name = parts[0];

            if (parts.Length == 2) {
                context.LogDebugMessage(LogLevel.Info, "Parsing company file id: " + parts[1]);
                company_selector.Id = Guid.Parse(parts[1]);
            }

            return company_selector;
        }

        /// <summary>
        /// Clears every cached session, so sessions and tokens held from before this load are not
        /// reused.
        /// </summary>
        public ActionResult Load(IContext context) {
            ClientApiSessionManager.Clear();
            return ActionResult.OK;
        }

        /// <summary>
        /// Leaves the session cache as it is, so any cached sessions stay until the next Load.
        /// </summary>
        public ActionResult Unload(IContext context) {
            return ActionResult.OK;
        }
    }
}
