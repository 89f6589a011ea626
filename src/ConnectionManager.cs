using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.SharePoint2016.Library
{
	/// <summary>
	///		A singleton used to establish a connection to a given SharePoint server.
	//		Unlike the old connection code we do not store passwords or maintain an open connection,
	//		we simply create a connection and verify that it works.
	/// </summary>
	public static class ConnectionManager
	{
		/// <summary>
		///		Creates a connection to a SharePoint server.
		/// </summary>
		/// <param name="context">CaptureRoot logger context.</param>
		/// <param name="connection_settings">Current CaptureRoot connection settings.</param>
		/// <returns></returns>
		public static SharePointClient Create(IContextBase context, ConnectionSettings connection_settings)
		{
			// Fail if basic details are missing.
			ValidateConnectionSettings(context, connection_settings);

			// Only FileNotFoundException is mapped here, reported as a missing client runtime;
			// every other failure is already turned into a ConnectionException inside
			// CreateClientAndConnect.
			try
			{
				// Create object and verify connection.
				return CreateClientAndConnect(context, connection_settings);
			}
			catch (FileNotFoundException exception)
			{
				context.LogException(LogLevel.Error, exception, false);
				// The runtime message is passed to the caller while the original exception is kept
				// as the inner exception.
				throw new ConnectionException(StatusCodes.SiteNotFound, "SharePoint 2013 Client Runtime is not installed", exception);
			}
		}

		#region - Common Conection Code -

		/// <summary>
		///		Ensures the minimum data is present for us to be able to connect to server.
		/// </summary>
		/// <param name="context">CaptureRoot logger context.</param>
		/// <param name="connection_settings">CaptureRoot current connection settings.</param>
		private static void ValidateConnectionSettings(IContextBase context, ConnectionSettings connection_settings)
		{

			// Null and empty are rejected, but a whitespace-only URL passes this check.
			if (string.IsNullOrEmpty(connection_settings.SiteUrl))
			{
				context.LogDebugMessage(LogLevel.Warning, "The Site URL cannot be blank");
				throw new ConnectionException(StatusCodes.SiteNotFound, "The Site URL cannot be blank", null);
			}

			if (IsValidHostName(connection_settings.SiteUrl))
			{
				connection_settings.SiteUrl = "http://" + connection_settings.SiteUrl + "/";
			}
		}

		/// <summary>
		///		Returns true if the supplied host name is a valid one.
		/// </summary>
		/// <param name="hostname">Hostname to test.</param>
		/// <returns>True if an actual FQDN.</returns>
		private static bool IsValidHostName(string hostname)
		{
			// The first character must be a letter or digit; after that only letters, digits,
			// hyphens and dots are allowed, so any port, path or scheme makes the match fail.
			return Regex.IsMatch(hostname, @"^[a-z0-9][-a-z0-9.]*$", RegexOptions.IgnoreCase);
		}

		/// <summary>
		///		Creates a connection to a SharePoint server.
		/// </summary>
		/// <param name="context">CaptureRoot logger context.</param>
		/// <param name="connection_settings">Current CaptureRoot connection settings.</param>
		/// <returns></returns>
		private static SharePointClient CreateClientAndConnect(IContextBase context, ConnectionSettings connection_settings)
		{
			try
			{
				context.LogDebugMessage(LogLevel.Trace, "Creating SharePointClient");
				var client = new SharePointClient(connection_settings, context);

				context.LogDebugMessage(LogLevel.Trace, "Verifying connection");
				// The returned value is ignored; the call is only a round trip that throws if the
				// site cannot be reached or the credentials are refused.
				client.WebUrlFromPageUrl(connection_settings.SiteUrl);

				return client;
			}
			catch (Exception exception)
			{
				// Try to determine exception type from root cause.
				if (exception.GetBaseException() is WebException)
				{
					// CSOM wraps transport failures, so the innermost exception is the one checked
					// for HTTP status.
					var web_exception = exception.GetBaseException() as WebException;

					if (web_exception.Status == WebExceptionStatus.ProtocolError)
					{
						// ProtocolError means the server sent an HTTP response, which is why
						// Response is read only in this case.
						var response = (HttpWebResponse)web_exception.Response;
						switch (response.StatusCode)
						{
							case HttpStatusCode.Forbidden:
								// 403 and 401 map to different status codes: access forbidden
								// versus credentials not accepted.
								throw new ConnectionException(StatusCodes.Forbidden, response.StatusDescription, null);
							case HttpStatusCode.Unauthorized:
								throw new ConnectionException(StatusCodes.AccessDenied, response.StatusDescription, null);
							case HttpStatusCode.ServiceUnavailable:
								throw new ConnectionException(StatusCodes.ServiceUnavailable, response.StatusDescription, null);
						}
					}
				}

				// Last resort catch all
				context.LogException(LogLevel.Error, exception, false);
				// Any other HTTP status, or any failure that is not a web error, ends up reported
				// as SiteNotFound with the outermost message.
				throw new ConnectionException(StatusCodes.SiteNotFound, exception.Message, null);
			}
		}

		#endregion
	}
}
