/*
 * Tells whether a ClientContext points at SharePoint Online by looking for .sharepoint.com
 * anywhere in its URL's host, ignoring case; e.g. host example.sharepoint.com gives true.
 */
using System;
using Microsoft.SharePoint.Client;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    public static class ClientContextExtensions
    {
        public const string SHAREPOINT_ONLINE_DOMAIN_SUFFIX = ".sharepoint.com";

        public static bool IsSharePointOnline(this ClientContext context)
        {
            Uri uri = new Uri(context.Url);
            return uri.Host.IndexOf(SHAREPOINT_ONLINE_DOMAIN_SUFFIX, StringComparison.InvariantCultureIgnoreCase) > -1;
        }
    }
}
