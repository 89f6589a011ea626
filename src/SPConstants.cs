/*
 * Holds shared OAuth settings for the connector: client credentials, the Microsoft identity
 * platform v2.0 authorize and token endpoints on the common tenant, the redirect URL and OpenID
 * scopes.
 */
namespace PriraTor.Connectors.SharePoint2016.Library
{
    public class SPConstants
    {
        public static readonly string CLIENT_ID = "YOUR_CLIENT_ID";

        public static readonly string CLIENT_SECRET = "YOUR_CLIENT_SECRET";

        public static readonly string AUTHORISATION_ENDPOINT = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";

        public static readonly string TOKEN_ENDPOINT = "https://login.microsoftonline.com/common/oauth2/v2.0/token";

        public static readonly string REDIRECT_URL = "http://localhost";

        /// <summary>
        /// offline_access asks for a refresh token, and openid and profile ask for an ID token with
        /// basic profile claims.
        /// </summary>
        public static readonly string[] OPENID_SCOPES = new string[] { "openid", "offline_access", "profile" };
    }
}
