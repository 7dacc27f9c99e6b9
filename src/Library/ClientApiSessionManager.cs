using PriraTor.Connectors.Sdk.Client;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    /// <summary>
    /// Keeps the client sessions of this process, so that connections with equal parameters share
    /// one session, with its sign-in and its caches.
    /// </summary>
    internal static class ClientApiSessionManager
    {
        private static readonly List<ClientApiSession> _sessions = new List<ClientApiSession>();

        /// <summary>
        /// A reused session is handed the caller's context, token setting, form position and owner
        /// window, as those belong to the current call.
        /// </summary>
        public static ClientApiSession GetOrCreate(IContext context, ConnectionParams connection_params, ISetting authorisation_token, ISetting login_form_position, IWin32Window owner_window)
        {
            lock (_sessions)
            {
                var session = _sessions.Find(s => s.ConnectionParams.EqualTo(connection_params));

                if (session == null)
                {
                    session = new ClientApiSession(context, connection_params, authorisation_token, login_form_position, owner_window);
                    _sessions.Add(session);
                }
                else
                {
                    session.Context = context;
                    session.OAuthToken = authorisation_token;
                    session.LoginFormPosition = login_form_position;
                    session.OwnerWindow = owner_window;
                }

                return session;
            }
        }

        public static void Clear()
        {
            lock (_sessions)
            {
                _sessions.Clear();
            }
        }
    }
}
