/*
 * Runs SharePoint client queries with an OAuth bearer token taken from an ISession. Each outgoing
 * request gets its Authorization header from the session token. A query that fails with HTTP 401
 * invalidates the session and is run once more, so that attempt carries a token fetched again by
 * the session.
 */
using System;
using System.Security.Authentication;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SharePoint.Client;

using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    internal class OAuthClientContext : DefaultClientContext
    {
        private IContextBase _logger;
        private ISession _clientSession;

        public OAuthClientContext(Uri web_uri, IContextBase logger, ISession client_session)
            : base(web_uri, logger)
        {
            // Authentication comes only from the bearer header, so the context sends requests as
            // Anonymous and does not fetch form digests itself.
            FormDigestHandlingEnabled = false;
            AuthenticationMode = ClientAuthenticationMode.Anonymous;
            _logger = logger;
            _clientSession = client_session ?? throw new ArgumentNullException(nameof(client_session));
        }

        protected override void OnExecutingWebRequest(WebRequestEventArgs args)
        {
            // Attach the OAuth Authentication header to the Http(s) Header
            string access_token = _clientSession.GetTokenAsync().GetAwaiter().GetResult();
            // The token task is waited on synchronously, because this request hook is not
            // asynchronous.
            args.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + access_token;

            base.OnExecutingWebRequest(args);
        }

        public override void ExecuteQuery()
        {
            try
            {
                base.ExecuteQuery();
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError)
            {
                // Only a 401 is retried, and only once; a failure on the retry, or any other
                // protocol error, reaches the caller.
                if (ex.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _clientSession.Invalidate();
                    base.ExecuteQuery();
                }
                else
                {
                    throw ex;
                }
            }
        }
    }
}
