/*
 * Splits a member name of the form "abc\xyz" into a group part "abc" and a user part "xyz", split
 * at the first backslash.
 */
using System.Text.RegularExpressions;

namespace PriraTor.Connectors.SharePoint2016.Library
{
	public class DocumentPermission
	{
		public DocumentPermission(string member_name, string[] role_names)
		{
			MemberName = member_name;
			RoleNames = role_names;
		}

		public string MemberName { get; set; }

		public string[] RoleNames { get; set; }

		public string GroupName => Regex.Match(MemberName, @"^[^\\]+").Value;

		/// <summary>
		/// With no backslash, "abc" gives GroupName "abc" and an empty UserName.
		/// </summary>
		public string UserName => Regex.Replace(MemberName, @"^[^\\]+\\?", "");
	}
}
