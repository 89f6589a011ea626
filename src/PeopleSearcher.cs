/*
 * Searches for and resolves SharePoint users and groups through a client context that this class
 * holds and later disposes. Callers set IncludeUsers, IncludeGroups and ParentGroup before calling
 * Search. These settings decide the principal type and the group restriction of the people-picker
 * query. Setting ParentGroup sends a query to the server at once. Search and EnsureUser return
 * MemberInfo values; on failure they log the exception and return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

using Microsoft.SharePoint.ApplicationPages.ClientPickerQuery;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;

using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.SharePoint2016.Library
{
	public class PeopleSearcher : IDisposable
	{
		private readonly ClientContext _clientContext;
		private readonly IContextBase _logger;

		private bool _includeUsers;
		private bool _includeGroups;

		private Group _parentGroup;

		internal PeopleSearcher(ClientContext client_context, IContextBase logger)
		{
			_clientContext = client_context;
			_logger = logger;
		}

		/// <summary>
		///		Include users in search.
		/// </summary>
		public bool IncludeUsers
		{
			get { return _includeUsers; }
			set { _includeUsers = value; }
		}

		/// <summary>
		///		Include groups in search.
		/// </summary>
		public bool IncludeGroups
		{
			get { return _includeGroups; }
			set { _includeGroups = value; }
		}

		/// <summary>
		///		ParentGroup to restrict search within.
		/// </summary>
		public string ParentGroup
		{
			get
			{
				string result = "";
				if (_parentGroup != null)
				{
					result = _parentGroup.Title;
				}
				return result;
			}

			set
			{
				// Cleared first so that a null or empty name removes any restriction. A non-empty
				// name is fetched at once, so Title and Id are loaded before Search reads them.
				_parentGroup = null;
				if (!String.IsNullOrEmpty(value))
				{
					_parentGroup = _clientContext.Web.SiteGroups.GetByName(value);
					_clientContext.Load(_parentGroup);
					_clientContext.ExecuteQuery();
				}
			}
		}

		private static T DeserializeJson<T>(string json)
		{
			// The string is encoded as UTF-16 bytes, which the JSON serializer can read from the
			// stream.
			using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
			{
				var ser = new DataContractJsonSerializer(typeof(T));
				return (T)ser.ReadObject(stream);
			}
		}

		public List<MemberInfo> Search(string query_string, int max_results)
		{
			try
			{
				var parameters = new ClientPeoplePickerQueryParameters
				{
					Web = _clientContext.Web,
					AllowEmailAddresses = false,
					AllowMultipleEntities = false,
					MaximumEntitySuggestions = max_results,
					QueryString = query_string,
					PrincipalSource = PrincipalSource.All,
					PrincipalType = PrincipalType.None,
					Required = true
				};

				// The principal type starts as None and flags are OR-ed in. If both include flags
				// are false it stays None.
				if (_includeUsers)
				{
					parameters.PrincipalType |= PrincipalType.User;
				}

				if (_includeGroups)
				{
					parameters.PrincipalType |= PrincipalType.SharePointGroup;
				}

				if (_parentGroup != null)
				{
					parameters.SharePointGroupID = _parentGroup.Id;
				}

				_logger.LogDebugMessage(LogLevel.Trace, "Executing people search: Query='{0}'", query_string);
				// This call only queues the request; ExecuteQuery sends it, and only then does
				// result.Value hold the JSON text.
				var result = ClientPeoplePickerWebServiceInterface.ClientPeoplePickerSearchUser(_clientContext, parameters);
				_clientContext.ExecuteQuery();

				// JSON entries map onto MemberInfo by the property names Key, Description and
				// DisplayText.
				return DeserializeJson<List<MemberInfo>>(result.Value);
			}
			catch (Exception exception)
			{
				_logger.LogException(LogLevel.Error, exception, false);
				// Any failure, whether in the query or in deserialization, is logged and yields
				// null rather than an empty list.
				return null;
			}
		}

		public MemberInfo EnsureUser(string login_name)
		{
			try
			{
				// The server resolves the login to a site user. Load and ExecuteQuery then fetch
				// LoginName and Title, which fill both Key and Description.
				User user = _clientContext.Web.EnsureUser(login_name);
				_clientContext.Load(user);
				_clientContext.ExecuteQuery();

				return new MemberInfo
				{
					Description = user.LoginName,
					DisplayText = user.Title,
					Key = user.LoginName
				};
			}
			catch (Exception exception)
			{
				_logger.LogException(LogLevel.Error, exception, false);
				return null;
			}
		}

		/// <summary>
		///		Returns a user field value object;
		/// </summary>
		/// <param name="login_name">login of user.</param>
		/// <returns></returns>
		public string GetFieldValueForLoginName(string login_name)
		{
			// For example, "user1" gives "-1;#user1".
			return String.Format("-1;#{0}", login_name);
		}

		public void Dispose()
		{
			// Disposes the context passed into the constructor, so the caller must not use it
			// after this searcher is disposed.
			if (_clientContext != null)
				_clientContext.Dispose();
		}
	}
}
