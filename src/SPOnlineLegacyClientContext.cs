/*
 * Authenticates SharePoint client requests with cookies from MsOnlineClaimsHelper. On its first
 * request a context takes a helper from a static cache keyed by site URL, user name and password,
 * creating one on a miss. On every request it copies the helper's cookies for the site into the
 * Cookie header.
 */
using System;
using System.Net;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;

using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    internal class SPOnlineLegacyClientContext : DefaultClientContext
    {
        /// <summary>
        /// Shared across all instances, so contexts for the same site and credentials reuse one
        /// helper and its cached cookies. Contexts on other threads read and add under a lock on it.
        /// </summary>
        private static Dictionary<string, MsOnlineClaimsHelper> Cache { get; }

        public string UserName { get; }

        public string Password { get; }

        public MsOnlineClaimsHelper ClaimsHelper { get; private set; }

        static SPOnlineLegacyClientContext()
        {
            Cache = new Dictionary<string, MsOnlineClaimsHelper>();
        }

        public SPOnlineLegacyClientContext(Uri web_uri, string username, string password, IContextBase logger)
            : base(web_uri, logger)
        {
            UserName = username;
            Password = password;
        }

        protected override void OnExecutingWebRequest(WebRequestEventArgs args)
        {
            // The helper is looked up once per context and kept, so later requests skip the lock.
            if (ClaimsHelper == null)
            {
                string cache_key = GenerateCacheKey(Url, UserName, Password);
                lock (Cache)
                {
                    if (Cache.ContainsKey(cache_key))
                    {
                        ClaimsHelper = Cache[cache_key];
                    }
                    else
                    {
                        Logger.LogDebugMessage(LogLevel.Trace, $"Initialising MsOnlineClaimsHelper. Username={UserName}'");
                        ClaimsHelper = new MsOnlineClaimsHelper(new Uri(Url), UserName, Password, true);
                        Cache.Add(cache_key, ClaimsHelper);
                    }
                }
            }

            Logger.LogDebugMessage(LogLevel.Detail, "Attempting to obtain authentication cookies");
            // This may sign in again when the cached cookies have expired, and it returns null
            // when sign-in fails.
            CookieContainer cookies = ClaimsHelper.GetCookieContainer();

            // With no cookies, the request is sent without a Cookie header rather than failing
            // here.
            if (cookies != null)
            {
                args.WebRequestExecutor.RequestHeaders[HttpRequestHeader.Cookie] = cookies.GetCookieHeader(new Uri(Url));
            }

            base.OnExecutingWebRequest(args);
        }

        private static string GenerateCacheKey(string site_url, string username, string password)
        {
            return $"{site_url.TrimEnd('/').ToLowerInvariant()}:{username.ToLowerInvariant()}:{password}";
        }
    }
}
