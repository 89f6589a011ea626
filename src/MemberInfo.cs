/*
 * A principal entry whose Key, Description and DisplayText are data members, so JSON
 * deserialization fills them by property name.
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace PriraTor.Connectors.SharePoint2016.Library
{
	/// <summary>
	///		Represents a SharePoint member info.
	/// </summary>
	[Obfuscation(Exclude = true)]
	[DataContract]
	public class MemberInfo
	{
		[DataMember]
		public string Key { get; set; }
		[DataMember]
		public string Description { get; set; }
		[DataMember]
		public string DisplayText { get; set; }
	}
}
