// Stand-in for the connector SDK (PriraTor.Connectors.Sdk), the host's own library, which is not to
// be had here: only the members this library calls. The sign-in parts are plain stand-ins for the
// sign-in services: the login form opens no window and the OAuth session asks no token service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;
using PriraTor.Connectors.Sdk.OAuth.Flows;

namespace PriraTor.Connectors.Sdk.Core
{
    public enum LogLevel { Detail, Trace, Warning, Error }

    /// <summary>
    /// The host's logger.
    /// </summary>
    public interface IContextBase
    {
        void LogDebugMessage(LogLevel level, string message, params object[] args);

        void LogException(LogLevel level, Exception exception, bool is_fatal);
    }

    /// <summary>
    /// The host's context for a connector, which the login form logs to.
    /// </summary>
    public interface IContext : IContextBase
    {
    }
}

namespace PriraTor.Connectors.Sdk.Service
{
    public enum StatusCodes { SiteNotFound, Forbidden, AccessDenied, ServiceUnavailable }
}

namespace PriraTor.Connectors.Sdk.Client
{
    /// <summary>
    /// A signed-in session that hands out bearer tokens.
    /// </summary>
    public interface ISession
    {
        Task<string> GetTokenAsync();

        void Invalidate();
    }
}

namespace PriraTor.Connectors.Sdk.OAuth.Flows
{
    /// <summary>
    /// The endpoints of an OAuth authorization code flow.
    /// </summary>
    public class AuthorizationCodeFlow
    {
        public Uri AuthorizationEndpointUri { get; set; }

        public Dictionary<string, string> AuthorizationEndpointAdditionalParameters { get; set; }

        public Uri TokenEndpointUri { get; set; }

        public Dictionary<string, string> TokenEndpointAdditionalParameters { get; set; }
    }
}

namespace PriraTor.Connectors.Sdk.OAuth
{
    /// <summary>
    /// Stand-in OAuth session: no browser and no token service. It issues an unsigned token whose
    /// audience is the resource of the scope that ends in /.default.
    /// </summary>
    public class AuthorizationCodeSession : ISession
    {
        private const string DEFAULT_SCOPE_SUFFIX = "/.default";

        private readonly string _resource;
        private string _token;

        public AuthorizationCodeSession(AuthorizationCodeFlow flow, string client_id, string client_secret, string redirect_url, IEnumerable<string> scopes)
        {
            string scope = scopes.First(s => s.EndsWith(DEFAULT_SCOPE_SUFFIX));
            _resource = scope.Substring(0, scope.Length - DEFAULT_SCOPE_SUFFIX.Length);
        }

        public Task<string> GetTokenAsync()
        {
            if (_token == null)
            {
                _token = Encode("{\"alg\":\"none\"}") + "." + Encode($"{{\"aud\":\"{_resource}\",\"jti\":\"{Guid.NewGuid()}\"}}") + ".";
            }
            return Task.FromResult(_token);
        }

        public void Invalidate()
        {
            _token = null;
        }

        private static string Encode(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}

namespace PriraTor.Connectors.Sdk.Data
{
    /// <summary>
    /// The cookie cache that the login form fills.
    /// </summary>
    public static class CookieReader
    {
        internal static readonly CookieContainer Store = new CookieContainer();

        public static CookieCollection GetCookies(Uri uri)
        {
            return Store.GetCookies(uri);
        }
    }
}

namespace PriraTor.Connectors.Sdk.Forms
{
    /// <summary>
    /// Stand-in login form: no window. On a new thread it does what the form's browser would, a GET
    /// of the site's sign-in page, and keeps the cookies that page sets. A page that refuses, or
    /// sets no cookie, counts as a cancelled form.
    /// </summary>
    public static class ClaimsWebClient
    {
        public static bool ShowFormOnNewThread(IContext context, Uri target_uri, string login_hint, out CookieCollection cookies)
        {
            CookieCollection signed_in = null;
            var thread = new Thread(() =>
            {
                try
                {
                    context.LogDebugMessage(LogLevel.Trace, "Showing the login form for {0}", target_uri);
                    var request = (HttpWebRequest)WebRequest.Create(target_uri.AbsoluteUri.TrimEnd('/') + "/_login");
                    request.CookieContainer = new CookieContainer();
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        signed_in = response.Cookies;
                    }
                }
                catch (WebException exception)
                {
                    context.LogException(LogLevel.Warning, exception, false);
                }
            });
            thread.Start();
            thread.Join();

            cookies = signed_in;
            if (cookies == null || cookies.Count == 0)
            {
                return false;
            }
            CookieReader.Store.Add(cookies);
            return true;
        }
    }
}
