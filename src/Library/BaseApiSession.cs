/*
 * Wraps the AccountRight SDK for one connection: it builds an ApiConfiguration from
 * ConnectionParams, lists and looks up company files, creates SDK services and hands out
 * per-company-file caches. Every SDK service built here receives the key service from
 * GetOAuthKeyService. That key service is non-null only for the cloud server with an OAuthSession,
 * so SDK token requests flow back into GetOAuthTokenResponse. The company file list and the client
 * caches stay in fields until ClearCaches runs, which also happens when fetching a token fails.
 * OAuthSession has a protected setter, so a subclass assigns it.
 */
using PriraTor.Connectors.Sdk.Cache;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Services;
using System;
using System.Collections.Generic;
using System.Text;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    internal abstract class BaseApiSession
    {
        /// <summary>
        /// Keyed by a Base64 string built from company file id, username and password, so each
        /// credential pair on a file gets its own CacheManager.
        /// </summary>
        protected readonly Dictionary<string, CacheManager> _clientCache;
        protected readonly bool _isCloudServer;

        protected readonly ConnectionParams _connectionParams;
        protected readonly ApiConfiguration _configuration;

        /// <summary>
        /// Null means not loaded yet; GetCompanyFiles fills it and ClearCaches resets it.
        /// </summary>
        protected IEnumerable<CompanyFile> _companyFilesCache;
        public IContextBase Context { get; set; }

        public ConnectionParams ConnectionParams
        {
            get { return _connectionParams; }
        }

        public bool IsCloudServer
        {
            get { return _isCloudServer; }
        }

        public ISession OAuthSession { get; protected set; }

        public BaseApiSession(IContextBase context, ConnectionParams connection_params)
        {
            Context = context;
            _clientCache = new Dictionary<string, CacheManager>();
            _connectionParams = connection_params;
            // The configuration and cloud flag are computed once here and reused by every service
            // created later.
            _configuration = _connectionParams.MakeApiConfiguration();
            _isCloudServer = _connectionParams.IsCloudServer;
        }

        public IEnumerable<CompanyFile> GetCompanyFiles()
        {
            // The first call fetches from the server; later calls return the same sequence until
            // ClearCaches sets it back to null.
            if (_companyFilesCache == null)
            {
                Context.LogDebugMessage(LogLevel.Function, "Getting company files");

                var service = new CompanyFileService(_configuration, null, GetOAuthKeyService());
                _companyFilesCache = service.GetRange();
            }
            else
            {
                Context.LogDebugMessage(LogLevel.Function, "Using cached company files");
            }

            return _companyFilesCache;
        }

        public CompanyFile GetCompanyFile(CompanySelector selector)
        {
            // A non-empty Id wins: when set, names are ignored and only an exact Id match returns.
            // Otherwise names compare case-insensitively under the current culture, so Name "Acme"
            // with Id Guid.Empty matches a file named "ACME".
            foreach (var f in GetCompanyFiles())
            {
                if (selector.Id != Guid.Empty)
                {
                    if (f.Id.Equals(selector.Id))
                    {
                        Context.LogDebugMessage(LogLevel.Function, $"Found company file with id '{selector.Id}', Name = {f.Name}");
                        return f;
                    }
                }
                else if (f.Name.Equals(selector.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    Context.LogDebugMessage(LogLevel.Function, $"Found company file with name '{selector.Name}', Id = {f.Id}");
                    return f;
                }
            }

            // With no match, the exception names the selector's Id if one was given, else its
            // name.
            if (selector.Id != Guid.Empty)
            {
                throw new CompanyFileNotFoundException(selector.Id.ToString());
            }

            throw new CompanyFileNotFoundException(selector.Name);
        }

        public VersionInfo GetApiInfo()
        {
            var service = new VersionInfoService(_configuration, null, GetOAuthKeyService());
            // The cast selects the Get overload taking ICompanyFileCredentials, and null supplies
            // no company file credentials.
            return service.Get((ICompanyFileCredentials)null);
        }

        public ServiceType CreateService<ServiceType>()
        {
            Context.LogDebugMessage(LogLevel.Detail, "Creating service of type " + typeof(ServiceType).Name);
                                   
            // Requires ServiceType to have a public constructor taking the configuration, a null
            // second argument and the key service, like the services built above; otherwise
            // Activator throws at runtime.
            return (ServiceType)Activator.CreateInstance(typeof(ServiceType), _configuration, null, GetOAuthKeyService());
        }

        public CacheManager GetClientCache(CompanyFile company_file, ICompanyFileCredentials credentials)
        {
            var key_parts = new List<string>()
            {
                company_file.Id.ToString(),
                credentials.Username.NonNull(),
                credentials.Password.NonNull()
            };

            var key = string.Join("|", key_parts);
            // The id, username and password are joined with "|" (username and password first
            // passed through NonNull), then Base64-encoded to form the dictionary key.
            var cache_key = Convert.ToBase64String(Encoding.UTF8.GetBytes(key));

            // Created on first request for this key, so repeated calls with the same file and
            // credentials share one CacheManager.
            if (!_clientCache.ContainsKey(cache_key))
            {
                Context.LogDebugMessage(LogLevel.Function, "Adding client cache for company file " + company_file.Id);
                _clientCache.Add(cache_key, new CacheManager());
            }

            Context.LogDebugMessage(LogLevel.Detail, "Getting client cache for company file " + company_file.Id);
            return _clientCache[cache_key];
        }

        public void ClearCaches()
        {
            _clientCache.Clear();
            _companyFilesCache = null;
        }

        private OAuthTokens GetOAuthTokenResponse()
        {
            try
            {
                // Blocks on the async fetch; the token is then read from CurrentToken rather than
                // from the call's result.
                OAuthSession.GetTokenAsync().GetAwaiter().GetResult();
                var access_token = OAuthSession.CurrentToken;
                var received_time = DateTime.Now;
                // Seconds left before expiry, measured from the local time taken just above;
                // ExpiresAt 3600.7 s ahead truncates to 3600. If ExpiresAt is null, .Value throws
                // and the catch below handles it.
                var expires_in = Math.Truncate((access_token.ExpiresAt - received_time).Value.TotalSeconds);

                return new OAuthTokens()
                {
                    TokenType = access_token.TokenType,
                    AccessToken = access_token.AccessToken,
                    RefreshToken = access_token.RefreshToken,
                    ExpiresIn = Convert.ToInt32(expires_in),
                    ReceivedTime = received_time,
                    Scope = AccountRightConstants.SCOPE
                };
            }
            catch
            {
                // Any failure drops the OAuth session and all cached data before rethrowing, so
                // the next GetCompanyFiles call fetches again.
                Invalidate();
                ClearCaches();

                throw;
            }
        }

        public void Invalidate()
        {
            try
            {
                // Errors here are logged rather than thrown, so the catch in GetOAuthTokenResponse
                // can call this without masking the original exception.
                if (OAuthSession != null)
                {
                    Context.LogDebugMessage(LogLevel.Function, "Invalidating OAuth session");
                    OAuthSession.Invalidate();
                }
            }
            catch (Exception ex)
            {
                Context.LogException(LogLevel.Error, ex, true);
            }
        }

        public IOAuthKeyService GetOAuthKeyService()
        {
            // On-premise servers, or a cloud connection without an OAuthSession, make SDK services
            // be built with a null key service.
            if (ConnectionParams.IsCloudServer && OAuthSession != null)
            {
                return new OAuthKeyService(this);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lets the SDK pull tokens: each read of OAuthResponse runs GetOAuthTokenResponse on the
        /// owning session, and any write throws.
        /// </summary>
        private class OAuthKeyService : IOAuthKeyService
        {
            private readonly BaseApiSession _session;

            public OAuthKeyService(BaseApiSession session)
            {
                _session = session ?? throw new ArgumentNullException(nameof(session));
            }

            public OAuthTokens OAuthResponse { get => _session.GetOAuthTokenResponse(); set => throw new NotSupportedException("OAuth token cannot be modified"); }
        }
    }
}
