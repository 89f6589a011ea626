/*
 * Configures an OAuth authorization-code flow against the Azure AD v2.0 endpoints and provides two
 * helpers that derive a resource's application id and default scope from a SharePoint URL. The
 * constructor fixes the endpoint URIs and the extra parameters sent to each endpoint.
 */
using System;
using System.Collections.Generic;

using PriraTor.Connectors.Sdk.OAuth.Flows;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    public class AzureADAuthorisationProvider : AuthorizationCodeFlow
    {
        public AzureADAuthorisationProvider()
            : base()
        {
			// Both endpoints use the multi-tenant common tenant, and select_account makes the
			// sign-in page let the user pick an account.
			AuthorizationEndpointUri = new Uri(SPConstants.AUTHORISATION_ENDPOINT);
            AuthorizationEndpointAdditionalParameters = new Dictionary<string, string>();
            AuthorizationEndpointAdditionalParameters.Add("tenant", "common");
            AuthorizationEndpointAdditionalParameters.Add("prompt", "select_account");

            TokenEndpointUri = new Uri(SPConstants.TOKEN_ENDPOINT);
            TokenEndpointAdditionalParameters = new Dictionary<string, string>();
            TokenEndpointAdditionalParameters.Add("tenant", "common");
        }

        public static string GetApplicationIdFromUrl(string url)
        {
            Uri uri = new Uri(url);
            return $"{uri.Scheme}{Uri.SchemeDelimiter}{uri.Host}";
        }

        public static string GetApplicationDefaultScopeFromUrl(string url)
        {
            string service_url = GetApplicationIdFromUrl(url);
            return $"{service_url}/.default";
        }
    }
}
