using ModuleShared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SylaLor.Authentication
{
	public enum AuthenticationResult
	{
		Failure,
		Success,
	}

	public interface IAuthRole
	{
		Guid Id { get; }
	}

	public interface IAuthUser
	{
		Guid ID { get; }
		string Name { get; }
		bool Disabled { get; }
		DateTime LastLogin { get; }
		bool PasswordExpires { get; }
		bool CannotChangePassword { get; }
		bool MustChangePassword { get; }
		string EmailAddress { get; }
		IEnumerable<IAuthRole> Roles { get; }
		bool IsSuperAdmin { get; }
		bool UsesTwoFactor { get; }
		bool IsLDAPUser { get; }
		bool IsOIDCUser { get; }
		string OIDCSub { get; }
		string AvatarBase64 { get; }
	}

	/// <summary>
	/// Checks a user's credentials and permissions; the core hands it in.
	/// </summary>
	public interface IAuthenticationProvider
	{
		Task<AuthenticationResponse> Authenticate(IWebSession Session, string Username, string Password, string Token, bool RememberMe);

		/// <summary>
		/// True when the permissions grant the node, false when they deny it, null when they say nothing.
		/// </summary>
		bool? CalculatePermissionState(Enum Node, IEnumerable<string> Permissions);
	}
}
