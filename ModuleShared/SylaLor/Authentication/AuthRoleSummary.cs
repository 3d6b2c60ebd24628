using ModuleShared;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SylaLor.Authentication
{
	/// <summary>
	/// A summary-level representation of an <see cref="IAuthRole"/> used for bandwidth-saving role data.
	/// </summary>
	[Serializable]
	public class AuthRoleSummary
	{
		/// <summary>
		/// ID of this role.
		/// </summary>
		public Guid ID { get; set; }

		/// <summary>
		/// Whether or not this role is the default for new users on this instance.
		/// </summary>
		public bool IsDefault { get; set; }

		/// <summary>
		/// Clean name of this role.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Description of the permissions this role represents.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Whether or not this role should be exposed to non-administrators and users of the Core module.
		/// </summary>
		public bool Hidden { get; set; }

		/// <summary>
		/// List of permission strings this role grants to users.
		/// </summary>
		public IEnumerable<string> Permissions { get; set; }

		/// <summary>
		/// List of users who are explicitly attached to this role.
		/// Typically, this should be only populated when role data is being retrieved by instance administrators.
		/// </summary>
		public IEnumerable<AuthUserSummary> Members { get; set; }

		/// <summary>
		/// Whether or not this role can only be applied to IADSs.
		/// If not subject to <see cref="IsCommonRole"/>, this role cannot be attached to users.
		/// </summary>
		public bool IsInstanceSpecific { get; set; }

		/// <summary>
		/// Whether or not this role may be applied to any IADS.
		/// This is a superset of <see cref="IsInstanceSpecific"/>.
		/// </summary>
		public bool IsCommonRole { get; set; }

		/// <summary>
		/// Whether or not users assigned this this role can make changes to Roles and Permissions AMP-side.
		/// </summary>
		public bool DisableEdits { get; set; }

		/// <summary>
		/// Returns only the role name. ID, flags, permissions and members are left out, so two
		/// roles with the same name print the same. This is null when Name is unset.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}
	}
}
