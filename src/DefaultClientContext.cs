/*
 * Base ClientContext for the connector's contexts. It builds a user agent from the running
 * process's version information, and before each web request it sets that agent and logs the
 * method and path at detail level.
 */
using System;
using System.Net;
using System.Diagnostics;
using Microsoft.SharePoint.Client;

using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    internal class DefaultClientContext : ClientContext
    {
        public IContextBase Logger { get; }

        public string UserAgent { get; }

        public DefaultClientContext(Uri web_uri, IContextBase logger) : base(web_uri)
        {
            Logger = logger;

            // Only the major and minor product parts are used; e.g. company Example Ltd with
            // product version 4.2.7 gives an agent ending in Example Ltd/4.2.
            FileVersionInfo version_info = Process.GetCurrentProcess().MainModule.FileVersionInfo;

            string company_name = version_info.CompanyName;
            string product_version = $"{version_info.ProductMajorPart}.{version_info.ProductMinorPart}";

            UserAgent = $"ISV|FenbeVoIP|{company_name}/{product_version}";
        }

        protected override void OnExecutingWebRequest(WebRequestEventArgs args)
        {
            HttpWebRequest request = args.WebRequestExecutor.WebRequest;
            request.UserAgent = UserAgent;

            Logger.LogDebugMessage(LogLevel.Detail, $"Executing web request: Method='{request.Method}' PathAndQuery='{request.RequestUri.PathAndQuery}' UserAgent='{request.UserAgent}'");

            // The base handler runs after the agent is set, so subclasses that call this method
            // last still send the custom agent.
            base.OnExecutingWebRequest(args);
        }
    }
}
