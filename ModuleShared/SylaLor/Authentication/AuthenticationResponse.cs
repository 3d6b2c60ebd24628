using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SylaLor.Authentication
{
	/// <summary>
	/// Representing the outcome of a web-level authentication, such as password or two-factor.
	/// </summary>
	public class AuthenticationResponse
	{
		/// <summary>
		/// List of permissions held by the authenticated user on the requested instance.
		/// </summary>
		public List<string> Permissions { get; set; }

		/// <summary>
		/// New API token generated for the authenticated user.
		/// </summary>
		public string NewToken { get; set; }

		/// <summary>
		/// Summary of the user's information generated on successful authentication.
		/// </summary>
		public UserInfoSummary UserInfo { get; set; }

		/// <summary>
		/// Reason for the failure of this request, if <see cref="Result"/> is <see cref="AuthenticationResult.Failure"/>.
		/// </summary>
		public string Reason { get; set; }

		/// <summary>
		/// Information on the user requested or second factor requested if this is a challenge.
		/// </summary>
		public string Data { get; set; }

		/// <summary>
		/// OBSOLETE. Do not use. 
		/// </summary>
		public IWebSession Session { get; set; }

		/// <summary>
		/// The result of the authentication request.
		/// </summary>
		public AuthenticationResult Result { get; set; }
	}

	/// <summary>
	/// Full details on an <see cref="IAuthUser"/>.
	/// </summary>
	public class UserInfo
	{
		/// <summary>
		/// The ID of this user.
		/// </summary>
		public Guid ID { get; set; }

		/// <summary>
		/// The username of this user.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The email of this user.
		/// </summary>
		public string EmailAddress { get; set; }

		/// <summary>
		/// Whether or not this user is disabled across all instances.
		/// </summary>
		public bool Disabled { get; set; }

		/// <summary>
		/// A list of permissions explicitly granted to this user.
		/// </summary>
		public IEnumerable<string> Permissions { get; set; }

		/// <summary>
		/// Whether or not this user is configured as an instance super administrator.
		/// </summary>
		public bool IsSuperUser { get; set; }

		/// <summary>
		/// Last time the user has logged in.
		/// </summary>
		public DateTime LastLogin { get; set; }

		/// <summary>
		/// Whether or not this user must change their password at some point.
		/// </summary>
		public bool PasswordExpires { get; set; }

		/// <summary>
		/// Whether or not this user is permitted to change their password.
		/// </summary>
		public bool CannotChangePassword { get; set; }

		/// <summary>
		/// Whether or not this account is routed through an LDAP server.
		/// </summary>
		public bool IsLDAPUser { get; set; }

		/// <summary>
		/// Whether or not this user must immediately change their password on next login.
		/// </summary>
		public bool MustChangePassword { get; set; }

		/// <summary>
		/// Whether or not two-factor authentication has been enabled and configured for this user.
		/// </summary>
		public bool IsTwoFactorEnabled { get; set; }

		/// <summary>
		/// List of explicit role IDs this user is a member of.
		/// </summary>
		public IEnumerable<Guid> Roles { get; set; }

		/// <summary>
		/// MD5 hash of either this user's email address or username for Gravatar retrieval.
		/// </summary>
		public string GravatarHash => UserInfoSummary.GetGravatarHash(EmailAddress ?? Name);

		/// <summary>
		/// Whether or not this user authenticates through OpenID Connect.
		/// </summary>
		public bool IsOIDCUser { get; set; }

		/// <summary>
		/// Subscriber ID for this user as given by the issuing OIDC provider.
		/// </summary>
		public string OIDCSub { get; set; }

		/// <summary>
		/// Full Avatar of this user as retrieved from the IAuthUser Avatar String
		/// </summary>
		public string AvatarBase64 { get; set; }

		/// <summary>
		/// Returns a UserInfo object from an <see cref="IAuthUser"/>.
		/// </summary>
		/// <param name="authUser">User object obtained internally from a <see cref="IAuthSource"/> source.</param>
		public static UserInfo FromAuthUser(IAuthUser authUser)
		{
			// authUser and its Roles must be non-null, because Select throws at once on a null
			// source. Roles is a lazy query, so it reads authUser.Roles again each time it is
			// enumerated. OIDCSub is copied only for OIDC users and is null otherwise. Permissions
			// is left null.
			return new UserInfo
			{
				ID = authUser.ID,
				Name = authUser.Name,
				Disabled = authUser.Disabled,
				LastLogin = authUser.LastLogin,
				PasswordExpires = authUser.PasswordExpires,
				CannotChangePassword = authUser.CannotChangePassword,
				MustChangePassword = authUser.MustChangePassword,
				EmailAddress = authUser.EmailAddress,
				Roles = authUser.Roles.Select(r => r.Id),
				IsSuperUser = authUser.IsSuperAdmin,
				IsTwoFactorEnabled = authUser.UsesTwoFactor,
				IsLDAPUser = authUser.IsLDAPUser,
				IsOIDCUser = authUser.IsOIDCUser,
				OIDCSub = authUser.IsOIDCUser ? authUser.OIDCSub : null,
				AvatarBase64 = authUser.AvatarBase64
			};
		}
	}

	/// <summary>
	/// Provides general summary information on an <see cref="IAuthUser"/>.
	/// </summary>
	public class UserInfoSummary
	{
		/// <summary>
		/// The ID of this user.
		/// </summary>
		public Guid ID { get; set; }

		/// <summary>
		/// The username of this user.
		/// </summary>
		public string Username { get; set; }

		/// <summary>
		/// The email of this user.
		/// </summary>
		public string EmailAddress { get; set; }

		/// <summary>
		/// Whether or not two-factor authentication has been enabled and configured for this user.
		/// </summary>
		public bool IsTwoFactorEnabled { get; set; }

		/// <summary>
		/// Whether or not this user is disabled across all instances.
		/// </summary>
		public bool Disabled { get; set; }

		/// <summary>
		/// Last time the user has logged in.
		/// </summary>
		public DateTime LastLogin { get; set; }

		/// <summary>
		/// MD5 hash of either this user's email address or username for Gravatar retrieval.
		/// </summary>
		public string GravatarHash => GetGravatarHash(EmailAddress ?? Username);

		/// <summary>
		/// Whether or not this user authenticates through an LDAP backend.
		/// </summary>
		public bool IsLDAPUser { get; set; }

		/// <summary>
		/// Whether or not this user authenticates through OpenID Connect.
		/// </summary>
		public bool IsOIDCUser { get; set; }

		/// <summary>
		/// Base64-Encoded avatar image retrieved from the auth source.
		/// </summary>
		public string AvatarBase64 { get; set; }

		/// <summary>
		/// Returns a UserInfoSummary from a <see cref="UserInfo"/> instance.
		/// </summary>
		/// <param name="u">UserInfo instance.</param>
		/// <returns>UserInfoSummary instance.</returns>
		public static UserInfoSummary FromUserInfo(UserInfo u)
		{
			// u must be non-null. Permissions, Roles, IsSuperUser, the password flags and OIDCSub
			// are not carried over, so the summary cannot be turned back into a full UserInfo.
			return new UserInfoSummary
			{
				ID = u.ID,
				Username = u.Name,
				Disabled = u.Disabled,
				LastLogin = u.LastLogin,
				EmailAddress = u.EmailAddress,
				IsTwoFactorEnabled = u.IsTwoFactorEnabled,
				IsLDAPUser = u.IsLDAPUser,
				IsOIDCUser = u.IsOIDCUser,
				AvatarBase64 = u.AvatarBase64
			};
		}

		/// <summary>Builds a Gravatar hash from either an email or username.</summary>
		/// <param name="EmailAddress">The email address to md5 hash.</param>
		/// <returns>Hex-encoded md5 hash as a string.</returns>
		public static string GetGravatarHash(string EmailAddress)
		{
			byte[] FromBytes = Encoding.UTF8.GetBytes(EmailAddress.ToLower().Trim());
			// MD5 always yields 16 bytes, so the hex form below is always 32 characters.
			byte[] ToBytes = MD5.HashData(FromBytes);
			// BitConverter gives uppercase pairs joined by hyphens. For example, bytes {0x0A,
			// 0xFF} become "0A-FF", which ends up as "0aff".
			string HashHex = BitConverter.ToString(ToBytes).Replace("-", "").ToLower();

			return HashHex;
		}
	}

	/// <summary>
	/// Basic Setup Required Info for Two Factor Authentication Setup.
	/// </summary>
	public struct TwoFactorSetupInfo : IEquatable<TwoFactorSetupInfo>
	{
		/// <summary>
		/// The URL formatted information to auto-populate the QR-Code.
		/// </summary>
		public string Url { get; set; }
		/// <summary>
		/// An alpha-numeric string that can be entered manually for QR-Code decoding via the authenticator provider.
		/// </summary>
		public string ManualKey { get; set; }

		/// <summary>
		/// Compares by value, so boxed copies with the same Url and ManualKey are equal.
		/// </summary>
		public override readonly bool Equals(object obj)
		{
			return obj is TwoFactorSetupInfo other && Equals(other);
		}

		public readonly bool Equals(TwoFactorSetupInfo other)
		{
			// String == is an ordinal comparison, so keys that differ only in case are not equal.
			// Two default instances, with both fields null, are equal.
			return Url == other.Url && ManualKey == other.ManualKey;
		}

		public override readonly int GetHashCode()
		{
			// Built from the same two fields as Equals, so equal values hash alike.
			// HashCode.Combine is seeded per process, so the result must not be stored or compared
			// across runs.
			return HashCode.Combine(Url, ManualKey);
		}

		public static bool operator ==(TwoFactorSetupInfo left, TwoFactorSetupInfo right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(TwoFactorSetupInfo left, TwoFactorSetupInfo right)
		{
			return !(left == right);
		}
	}
}
