namespace PriraTor.Connectors.SharePoint2016.Library
{
	/// <summary>
	///		How SharePointClient signs in to the site.
	/// </summary>
	public enum SignInMethod
	{
		/// <summary>
		///		UserName and Password, or the process's own credentials when UserName is blank; on
		///		a SharePoint Online site, the online sign-in with UserName and Password.
		/// </summary>
		WindowsCredentials,

		/// <summary>
		///		The login form, whose cookies are cached.
		/// </summary>
		ClaimsWebLogin,

		/// <summary>
		///		An OAuth bearer token.
		/// </summary>
		OAuth
	}

	/// <summary>
	///		The host's connection settings for one SharePoint site.
	/// </summary>
	public class ConnectionSettings
	{
		public string SiteUrl { get; set; }

		public SignInMethod SignInMethod { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }
	}
}
