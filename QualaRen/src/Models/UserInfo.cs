/*
 * Holds a user's profile as observable properties generated from the private fields. It also holds
 * role pairs whose keys are localized names and whose values are fixed codes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QualaRen.Resources.Languages;
using ActDataModels.Models;

namespace QualaRen.Models
{
	public partial class UserInfo : ObservableObject
	{
		[ObservableProperty]
		private string username;
		[ObservableProperty]
		private string name;
		[ObservableProperty]
		private string description;
		[ObservableProperty]
		private string address;
		[ObservableProperty]
		private string city;
		[ObservableProperty]
		private List<int> organizationIDs;
		[ObservableProperty]
		private Role role;
		[ObservableProperty]
		private Microsoft.Maui.Controls.Image userImage;
		[ObservableProperty]
		private object userObject;
		[ObservableProperty]
		private Group station;
		[ObservableProperty]
		private DateTime authenticationExpiresLocal;
		public string RoleKeyValue { get; set; }

		/// <summary>
		/// Each Key is read from the localized strings when the class is first used, so a role name
		/// compared against it must be in that language.
		/// </summary>
		internal static KeyValuePair<string,string> unitRole = new KeyValuePair<string, string>(Strings.RoleUnit, "UNIT");
		internal static KeyValuePair<string, string> crewRole = new KeyValuePair<string, string>(Strings.RoleCrew, "CREW");
		internal static KeyValuePair<string, string> staffRole = new KeyValuePair<string, string>(Strings.RoleStaff, "STAFF");
		/// <summary>
		/// This is a plain field, so a change to it raises no property change.
		/// </summary>
		public string TenantID = string.Empty;

		public override string ToString()
		{
			return name;
		}

	}
}
