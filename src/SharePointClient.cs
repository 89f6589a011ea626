using System;
using System.Linq;
using System.Net;

using Microsoft.SharePoint.Client;

using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.SharePoint2016.Library
{
	/// <summary>
	///		A connection to one SharePoint site that signs in as its settings say. Every call makes
	///		a new client context, since the classes it hands out dispose the one they are given.
	/// </summary>
	public class SharePointClient
	{
		private readonly ConnectionSettings _connectionSettings;
		private readonly IContextBase _context;

		/// <summary>
		///		The OAuth session, shared by all of this client's contexts.
		/// </summary>
		private ISession _session;

		public SharePointClient(ConnectionSettings connection_settings, IContextBase context)
		{
			_connectionSettings = connection_settings;
			_context = context;
		}

		/// <summary>
		///		Asks the site for the URL of the web that holds a page.
		/// </summary>
		/// <param name="page_url">Full URL of the page.</param>
		public string WebUrlFromPageUrl(string page_url)
		{
			using (ClientContext client_context = CreateClientContext())
			{
				ClientResult<string> result = Web.WebUrlFromPageUrlDirect(client_context, new Uri(page_url));
				client_context.ExecuteQuery();
				return result.Value;
			}
		}

		public PeopleSearcher CreatePeopleSearcher()
		{
			return new PeopleSearcher(CreateClientContext(), _context);
		}

		/// <summary>
		///		Throws when the site has no such term store or term set.
		/// </summary>
		public TaxonomyClient CreateTaxonomyClient(Guid term_store_id, Guid term_set_id)
		{
			return TaxonomyClient.Create(_context, CreateClientContext(), term_store_id, term_set_id);
		}

		private ClientContext CreateClientContext()
		{
			Uri site_uri = new Uri(_connectionSettings.SiteUrl);
			switch (_connectionSettings.SignInMethod)
			{
				case SignInMethod.ClaimsWebLogin:
					return new ClaimsClientContext(site_uri, (IContext)_context);

				case SignInMethod.OAuth:
					if (_session == null)
					{
						string default_scope = AzureADAuthorisationProvider.GetApplicationDefaultScopeFromUrl(_connectionSettings.SiteUrl);
						_session = new AuthorizationCodeSession(new AzureADAuthorisationProvider(), SPConstants.CLIENT_ID, SPConstants.CLIENT_SECRET, SPConstants.REDIRECT_URL, SPConstants.OPENID_SCOPES.Concat(new[] { default_scope }));
					}
					return new OAuthClientContext(site_uri, _context, _session);
			}

			var client_context = new DefaultClientContext(site_uri, _context);
			if (string.IsNullOrEmpty(_connectionSettings.UserName))
			{
				client_context.Credentials = CredentialCache.DefaultNetworkCredentials;
			}
			else if (client_context.IsSharePointOnline())
			{
				client_context.Dispose();
				return new SPOnlineLegacyClientContext(site_uri, _connectionSettings.UserName, _connectionSettings.Password, _context);
			}
			else
			{
				client_context.Credentials = new NetworkCredential(_connectionSettings.UserName, _connectionSettings.Password);
			}
			return client_context;
		}
	}
}
