using ModuleShared;
using System;
using System.Security.Cryptography;

namespace SylaLor.Authentication
{
	/// <summary>
	/// A summary-level representation of an <see cref="IAuthUser"/> used for bandwidth-saving role data.
	/// </summary>
	[Serializable]
	public class AuthUserSummary
	{
		/// <summary>
		/// ID of this user.
		/// </summary>
		public Guid ID { get; set; }

		/// <summary>
		/// Username of this user.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Returns only the username, so lists and formatted text show the name. This is null when
		/// Name has not been set.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}
	}

	/// <summary>
	/// Representing a webauthn credential attached to a user.
	/// </summary>
	[Serializable]
	public class WebauthnCredentialSummary
	{
		/// <summary>
		/// Database ID of the webauthn key.
		/// </summary>
		public int ID { get; set; }

		/// <summary>
		/// User-set description of the webauthn key.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// When this webauthn key was registered.
		/// </summary>
		public DateTime CreatedUTC { get; set; }

		/// <summary>
		/// When this webauthn key was last used to log in.
		/// </summary>
		public DateTime LastUsedUTC { get; set; }
	}
}
