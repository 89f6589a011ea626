/*
 * Obtains SharePoint Online sign-in cookies from a user name and password using WS-Trust.
 * GetSamlToken asks the Office 365 token service for a SAML token through GetResponse, posts the
 * token's binary text to the site's forms sign-in page, and reads the FedAuth and rtFa cookies
 * from the reply. GetCookieContainer wraps those cookies in a CookieContainer and caches it until
 * the token's expiry. RequestBodyWriter and WSTrustFeb2005ContractClient carry the WS-Trust
 * request over WCF.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IdentityModel.Protocols.WSTrust;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    internal class MsOnlineClaimsHelper
    {
        /// <summary>
        /// Result of one sign-in: the two cookie values, the token expiry, and the URI that set the
        /// cookies, whose scheme and host decide each cookie's Secure flag and domain.
        /// </summary>
        private sealed class MsoCookies
        {
            public string FedAuth { get; set; }

            public string rtFa { get; set; }

            public DateTime Expires { get; set; }

            public Uri Host { get; set; }
        }

        private const string OFFICE_365_STS = @"https://login.microsoftonline.com/extSTS.srf";

        private const string WSSE = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private const string WSU = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        private const string USER_AGENT = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";

        public Uri Host { get; }

        public string UserName { get; }

        public string Password { get; }

        public bool UseRtfa { get; }

        private CookieContainer CachedCookieContainer { get; set; }

        private DateTime Expires { get; set; }

        public MsOnlineClaimsHelper(Uri host, string username, string password, bool use_rtfa_cookie)
        {
            Host = host;
            UserName = username;
            Password = password;
            UseRtfa = use_rtfa_cookie;

            // With no container and an expiry of DateTime.MinValue, the first GetCookieContainer
            // call always signs in.
            CachedCookieContainer = null;
            Expires = DateTime.MinValue;
        }

        /// <summary>
        /// Returns the cached container while one exists and DateTime.Now is not past the expiry;
        /// otherwise signs in again. When sign-in fails or gives no FedAuth value, it returns null
        /// and leaves the cached fields as they were, so the next call tries again.
        /// </summary>
        public CookieContainer GetCookieContainer()
        {
            if (CachedCookieContainer == null || DateTime.Now > Expires)
            {
                MsoCookies cookies = GetSamlToken();

                if (cookies != null && !string.IsNullOrEmpty(cookies.FedAuth))
                {
                    Expires = cookies.Expires;

                    CookieContainer cc = new CookieContainer();

                    Cookie fed_auth_cookie = new Cookie("FedAuth", cookies.FedAuth)
                    {
                        Expires = cookies.Expires,
                        Path = "/",
                        Secure = cookies.Host.Scheme == "https",
                        HttpOnly = true,
                        Domain = cookies.Host.Host
                    };
                    cc.Add(fed_auth_cookie);

                    // The rtFA cookie is added only when the helper was built with
                    // use_rtfa_cookie, and it takes the same expiry, path, Secure and domain
                    // settings as FedAuth.
                    if (UseRtfa)
                    {
                        Cookie rtfa_cookie = new Cookie("rtFA", cookies.rtFa)
                        {
                            Expires = cookies.Expires,
                            Path = "/",
                            Secure = cookies.Host.Scheme == "https",
                            HttpOnly = true,
                            Domain = cookies.Host.Host
                        };
                        cc.Add(rtfa_cookie);
                    }

                    CachedCookieContainer = cc;
                    return cc;
                }

                return null;
            }

            return CachedCookieContainer;
        }

        /// <summary>
        /// Any exception, such as a missing XML element, a failed request or a missing cookie, ends
        /// in null, so callers see failure only as a null result.
        /// </summary>
        private MsoCookies GetSamlToken()
        {
            MsoCookies cookies = new MsoCookies();

            try
            {
                string uri = Host.GetLeftPart(UriPartial.Authority) + @"/_forms/default.aspx?wa=wsignin1.0";

                // Getting initial SAML token

                XDocument xdoc = XDocument.Parse(GetResponse(OFFICE_365_STS, uri));

                // First() throws when the reply has no BinarySecurityToken, and the catch turns
                // that into null.
                XElement binary_token_xe = xdoc.Descendants(XName.Get("BinarySecurityToken", WSSE)).First();

                // The POST body holds only the token element's text, encoded as UTF-8.
                byte[] request_body = Encoding.UTF8.GetBytes(binary_token_xe.Value);

                // Creating request with SAML token

                XElement expires_xe = xdoc.Descendants(XName.Get("Expires", WSU)).First();

                // The expiry is parsed from the token's wsu:Expires text and later becomes both
                // the cookie expiry and the cache expiry.
                cookies.Expires = Convert.ToDateTime(expires_xe.Value);

                HttpWebRequest request = CreateRequest(uri);


                using (Stream request_stream = request.GetRequestStream())
                {
                    request_stream.Write(request_body, 0, request_body.Length);
                    request_stream.Close();

                    using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    {
                        // Auto-redirect is off, so a 301 is followed by hand: the same body is
                        // posted again to the Location URL, and that request's URI becomes the
                        // cookie host. Any other status takes the else branch and reads the
                        // cookies from the first reply.
                        if (response.StatusCode == HttpStatusCode.MovedPermanently)
                        {
                            HttpWebRequest post_request = CreateRequest(response.Headers["Location"]);

                            using (Stream post_request_stream = post_request.GetRequestStream())
                            {
                                post_request_stream.Write(request_body, 0, request_body.Length);
                                post_request_stream.Close();

                                using (HttpWebResponse post_response = post_request.GetResponse() as HttpWebResponse)
                                {
                                    // The cookie indexer gives null for an absent name, so reading
                                    // .Value throws, and the catch turns that into null.
                                    cookies.FedAuth = post_response.Cookies["FedAuth"].Value;
                                    cookies.rtFa = post_response.Cookies["rtFa"].Value;
                                    cookies.Host = post_request.RequestUri;
                                }
                            }
                        }
                        else
                        {
                            cookies.FedAuth = response.Cookies["FedAuth"].Value;
                            cookies.rtFa = response.Cookies["rtFa"].Value;
                            cookies.Host = request.RequestUri;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return cookies;
        }

        /// <summary>
        /// Each request gets its own empty CookieContainer, which HttpWebRequest needs before it
        /// will fill response.Cookies from Set-Cookie headers.
        /// </summary>
        private static HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.CookieContainer = new CookieContainer();
            request.AllowAutoRedirect = false;
            request.UserAgent = USER_AGENT;

            return request;
        }

        /// <summary>
        /// Sends a WS-Trust Feb 2005 Issue request for a SAML 1.0 token with no proof key, scoped
        /// to realm and authenticated with UserName and Password, then returns the reply body as
        /// XML text.
        /// </summary>
        private string GetResponse(string sts_url, string realm)
        {
            RequestSecurityToken rst = new RequestSecurityToken
            {
                RequestType = "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue",
                AppliesTo = new EndpointReference(realm),
                KeyType = "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey",
                TokenType = "urn:oasis:names:tc:SAML:1.0:assertion"
            };

            // The user name credential travels in the SOAP message over HTTPS, with no transport
            // client credential and no security-context or service-credential negotiation, so the
            // exchange is one request and one reply.
            WSHttpBinding binding = new WSHttpBinding();
            binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
            binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            binding.Security.Message.EstablishSecurityContext = false;
            binding.Security.Message.NegotiateServiceCredential = false;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

            var endpointAddress = new EndpointAddress(sts_url);
            using (var client = new WSTrustFeb2005ContractClient(binding, endpointAddress))
            {
                client.ClientCredentials.UserName.UserName = UserName;
                client.ClientCredentials.UserName.Password = Password;

                var body = new RequestBodyWriter(new WSTrustFeb2005RequestSerializer(), rst);

                var message = System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.Default, "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue", body);
                // Begin and End are called back to back, so this call blocks until the token
                // service answers.
                var responseMessage = client.EndIssue(client.BeginIssue(message, null, null));
                client.Close();

                using (var reader = responseMessage.GetReaderAtBodyContents())
                {
                    return reader.ReadOuterXml();
                }
            }
        }
    }

    /// <summary>
    /// Writes the RequestSecurityToken into the message body with the given WS-Trust serializer
    /// when the message is sent, not buffered ahead of time.
    /// </summary>
    internal class RequestBodyWriter : System.ServiceModel.Channels.BodyWriter
    {
        private WSTrustRequestSerializer _serializer;
        private RequestSecurityToken _rst;
        public RequestBodyWriter(WSTrustRequestSerializer serializer, RequestSecurityToken rst) : base(isBuffered: false)
        {
            if (serializer == null) {
                throw new ArgumentNullException("serializer");
            }
            this._serializer = serializer;
            this._rst = rst;
        }
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            _serializer.WriteXml(this._rst, writer, new WSTrustSerializationContext());
        }
    }

    /// <summary>
    /// WCF client over the asynchronous WS-Trust Feb 2005 contract; BeginIssue and EndIssue forward
    /// to the channel's Feb 2005 Issue operations.
    /// </summary>
    internal class WSTrustFeb2005ContractClient : ClientBase<System.ServiceModel.Security.IWSTrustFeb2005AsyncContract>
    {
        public WSTrustFeb2005ContractClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        { }

        public IAsyncResult BeginIssue(System.ServiceModel.Channels.Message request, AsyncCallback callback, object state)
        {
            return base.Channel.BeginTrustFeb2005Issue(request, callback, state);
        }

        public System.ServiceModel.Channels.Message EndIssue(IAsyncResult asyncResult)
        {
            return base.Channel.EndTrustFeb2005Issue(asyncResult);
        }
    }
}
