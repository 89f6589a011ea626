using System;
using System.Net;
using Microsoft.SharePoint.Client;

using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;
using PriraTor.Connectors.Sdk.Forms;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    /// <summary>
    /// Authenticates with cookies from the stored cookie cache or from an interactive login form.
    /// </summary>
    internal class ClaimsClientContext : DefaultClientContext
    {
        /// <summary>
        /// Static, so every instance shares it: a failure in any instance forces a fresh login for
        /// all of them. It starts true, so the process's first request always shows the login form.
        /// </summary>
        private static bool _forceWebLogin = true;

        private IContext _connectorContext;
        private Uri _targetUri;

        public ClaimsClientContext(Uri web_uri, IContext context)
            : base(web_uri, context)
        {
            _targetUri = web_uri;
            _connectorContext = context;
        }

        protected override void OnExecutingWebRequest(WebRequestEventArgs args)
        {
            // A new container on each request means only the cookies returned below are sent.
            args.WebRequestExecutor.WebRequest.CookieContainer = new CookieContainer();
            foreach (Cookie cookie in GetAuthenticationCookies())
            {
                args.WebRequestExecutor.WebRequest.CookieContainer.Add(cookie);
            }

            base.OnExecutingWebRequest(args);
        }

        /// <summary>
        /// Override Execute Query to catch exceptions that are returned from the Web request
        /// </summary>
        public override void ExecuteQuery()
        {
            try
            {
                base.ExecuteQuery();
            }
            catch (WebException wex)
            {
                // Remember to attempt a fresh login on the next request into SharePoint
                // which utilises this context, as this request has thrown an error
                _forceWebLogin = true;

                // Rethrow the exception so that any call to this context are
                // aware that the request has failed.
                throw wex;
            }
        }

        /// <summary>
        /// Returns the target Url that we are attempting to communicate with.
        /// </summary>
        public Uri TargetUrl
        {
            get
            {
                return _targetUri;
            }
        }

        /// <summary>
        /// Uses stored cookies for the target URL unless a login is forced or none are found.
        /// Otherwise it shows the login form on a new thread. Cancelling throws and leaves the flag
        /// set, so the next request prompts again.
        /// </summary>
        private CookieCollection GetAuthenticationCookies()
        {
            CookieCollection cookies = null;

            if (!_forceWebLogin)
            {
                cookies = CookieReader.GetCookies(TargetUrl);
                // If either of these conditions are true then we will need to attempt to 
                // prompt the User for their credentials
                if (cookies == null || cookies.Count == 0)
                    _forceWebLogin = true;
            }

            if (_forceWebLogin)
            {
                _forceWebLogin = false; // Clear our assumptions, we will retry after this attempt

                if (!ClaimsWebClient.ShowFormOnNewThread(_connectorContext, _targetUri, null, out cookies))
                {
                    _forceWebLogin = true;
                    throw new Exception("Login cancelled");
                }
            }

            return cookies;
        }
    }
}
