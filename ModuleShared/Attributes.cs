/*
 * Declares attribute types that attach metadata for reflection to classes, methods, parameters and
 * enums, plus the AMPInstanceInfo data holder. The contract validators share one shape: Verify
 * returns true when a value is acceptable, and Exception builds the matching exception, named for
 * the parameter, without throwing it. The numeric validators accept any value that is not a boxed
 * int, so they only constrain int arguments. The other attributes capture their constructor
 * arguments into read-only properties, some with defaults such as a fallback display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SylaLor.Authentication;

namespace ModuleShared
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Event)]
	public sealed class RequiresFeaturesAttribute : Attribute
	{
		/// <summary>
		/// Either constructor fills this. The params constructor keeps the array it receives rather
		/// than copying it.
		/// </summary>
		public LicenceFeatures[] Features { get; }

		/// <summary>
		/// Wraps a single feature in a one-element array so Features can always be treated as a
		/// list.
		/// </summary>
		public RequiresFeaturesAttribute(LicenceFeatures Feature)
		{
			Features = [Feature];
		}

		public RequiresFeaturesAttribute(params LicenceFeatures[] Features)
		{
			this.Features = Features;
		}
	}

	/// <summary>
	/// Holds per-instance identity, version and licensing data. Only InstanceURI and the two brand
	/// names can change after the internal constructor runs.
	/// </summary>
	public class AMPInstanceInfo : IAMPInstanceInfo
	{
		public Guid InstanceId { get; private set; }

		public string InstanceName { get; private set; }

		public bool InstanceIsManaged { get; private set; }

		public Version AMPVersion { get; private set; }

		public string AMPBuild { get; private set; }

		public AMPReleaseStreams ReleaseStream { get; private set; }

		public bool IsShared { get; private set; }

		public string InstanceDirectory { get; private set; }

		/// <summary>
		/// The constructor replaces a null feature list with an empty one. So the null fallback
		/// here mirrors HasFeature, and both flags are false when no features were given.
		/// </summary>
		public bool CommercialUsageAllowed => LicencedFeatures?.Contains(LicenceFeatures.CommercialUsage) ?? false;

		public bool CommercialUsageBypass => LicencedFeatures?.Contains(LicenceFeatures.CommercialBypass) ?? false;

		public string InstanceURI { get; set; }

		public string LongBrandName { get; set; }

		public string ShortBrandName { get; set; }

		public IEnumerable<LicenceFeatures> LicencedFeatures { get; private set; }

		public int Port { get; }

		public bool HasFeature(LicenceFeatures Feature)
		{
			return LicencedFeatures?.Contains(Feature) ?? false;
		}

		public string ModuleName { get; private set; }

		public bool AnalyticsEnabled { get; private set; }

		/// <summary>
		/// Optional arguments fall back to defaults: the brand names to fixed strings, the
		/// directory to the process's working directory at construction time, the features to an
		/// empty list and the port to 8080.
		/// </summary>
		internal AMPInstanceInfo(Guid InstanceId, string InstanceName, bool InstanceIsManaged, Version AMPVersion, AMPReleaseStreams ReleaseStream, string InstanceURI, string ModuleName, string ShortBrandName = null, string LongBrandName = null, bool IsSharedMode = false, string InstanceDirectory = null, IEnumerable<LicenceFeatures> LicenceFeatures = null, int Port = 8080, string AMPBuild = "", bool analyticsEnabled = false)
		{
			this.InstanceId = InstanceId;
			this.InstanceName = InstanceName;
			this.InstanceIsManaged = InstanceIsManaged;
			this.AMPVersion = AMPVersion;
			this.AMPBuild = AMPBuild;
			this.ReleaseStream = ReleaseStream;
			this.InstanceURI = InstanceURI;
			this.ModuleName = ModuleName;
			this.ShortBrandName = ShortBrandName ?? "PoweredByAMP";
			this.LongBrandName = LongBrandName ?? "Powered By AMP";
			IsShared = IsSharedMode;
			this.InstanceDirectory = InstanceDirectory ?? Environment.CurrentDirectory;
			this.LicencedFeatures = LicenceFeatures ?? [];
			this.Port = Port;
			this.AnalyticsEnabled = analyticsEnabled;
		}
	}

	/// <summary>
	/// Allows CORS on a specific endpoint.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class AllowCORSAttribute : Attribute
	{
		/// <summary>
		/// Origin defaults to "*", which in CORS means any origin.
		/// </summary>
		public AllowCORSAttribute(string Origin = "*")
		{
			this.Origin = Origin;
		}

		public string Origin { get; private set; }
	}

	public class AlternativeNamesAttribute : Attribute
	{
		public AlternativeNamesAttribute(params string[] names)
		{
			AlternativeNames = names;
		}

		public string[] AlternativeNames { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AMPDependencyAttribute : Attribute
	{
		/// <summary>
		/// Copies the arguments into a new list, so later edits to DependsOn don't touch the
		/// caller's array.
		/// </summary>
		public AMPDependencyAttribute(params string[] DependsOn)
		{
			this.DependsOn = [.. DependsOn];
		}

		public List<string> DependsOn { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class SuppressPluginsAttribute : Attribute
	{
		public SuppressPluginsAttribute(params string[] ToSuppress)
		{
			this.ToSuppress = [.. ToSuppress];
		}

		public List<string> ToSuppress { get; private set; }
	}

	/// <summary>
	/// Represents an attribute-based form of validation.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public abstract class ContractValidatorAttribute : Attribute
	{
		/// <summary>
		/// Returns true when Value satisfies the rule. Exception only builds the matching exception
		/// and leaves the throw to whoever does the check.
		/// </summary>
		public abstract bool Verify(object Value);

		public abstract Exception Exception(string ParameterName);
	}
	
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class NotNullAttribute : ContractValidatorAttribute
	{
		public override bool Verify(object Value)
		{
			return Value != null;
		}

		public override Exception Exception(string ParameterName)
		{
			return new ArgumentNullException(ParameterName);
		}
	}

	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class NotNullOrEmptyAttribute : ContractValidatorAttribute
	{
		public override bool Verify(object Value)
		{
			// Non-string values are judged by their ToString text. So an object whose ToString
			// returns an empty string fails, just like null or "".
			string Actual = Value as string ?? Value?.ToString();

			return !string.IsNullOrEmpty(Actual);
		}

		public override Exception Exception(string ParameterName)
		{
			return new ArgumentException("Value cannot be null or empty string.", ParameterName);
		}
	}

	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class NullOrNotEmptyAttribute : ContractValidatorAttribute
	{
		public override bool Verify(object Value)
		{
			// A non-null value that is not a string also becomes null here and so passes; only the
			// empty string fails.
			string StringValue = Value as string;

			return StringValue == null || StringValue.Length > 0;
		}

		public override Exception Exception(string ParameterName)
		{
			return new ArgumentException("Value must either be null, or a non-empty string", ParameterName);
		}
	}

	/// <summary>
	/// Bounds are inclusive. With Range(1, 10), 1 and 10 pass, 0 and 11 fail, and a non-int value
	/// such as a long or a string passes untouched. If Min exceeds Max, no int can pass.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
	public sealed class RangeAttribute : ContractValidatorAttribute
	{
		public RangeAttribute(int Min, int Max)
		{
			this.Max = Max;
			this.Min = Min;
		}

		public int Max { get; private set; }

		public int Min { get; private set; }

		public override bool Verify(object Value)
		{
			// The cast "as int?" yields null for null and for any boxed type other than int, and
			// those cases are accepted.
			int? IntValue = Value as int?;

			if (!IntValue.HasValue)
				return true;

			return IntValue.Value >= Min && IntValue.Value <= Max;
		}

		public override Exception Exception(string ParameterName)
		{
			return new ArgumentOutOfRangeException(ParameterName, $"Parameter value must be between {Min} and {Max} inclusive.");
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
	public sealed class MinValueAttribute : ContractValidatorAttribute
	{
		public MinValueAttribute(int Min)
		{
			this.Min = Min;
		}

		public int Min { get; private set; }

		/// <summary>
		/// As in RangeAttribute, only boxed ints are checked: MinValue(0) rejects -1 and accepts 0.
		/// </summary>
		public override bool Verify(object Value)
		{
			int? IntValue = Value as int?;

			if (!IntValue.HasValue)
				return true;

			return IntValue >= Min;
		}

		public override Exception Exception(string ParameterName)
		{
			return new ArgumentOutOfRangeException(ParameterName, $"Parameter value must be greater than or equal to {Min}.");
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
	public sealed class MaxValueAttribute : ContractValidatorAttribute
	{
		public MaxValueAttribute(int Max)
		{
			this.Max = Max;
		}

		public int Max { get; private set; }

		/// <summary>
		/// MaxValue(100) accepts 100 and rejects 101; non-int values pass.
		/// </summary>
		public override bool Verify(object Value)
		{
			int? IntValue = Value as int?;

			if (!IntValue.HasValue)
				return true;

			return IntValue <= Max;
		}

		public override Exception Exception(string ParameterName)
		{
			return new ArgumentOutOfRangeException(ParameterName, $"Parameter value must be less than or equal to {Max}.");
		}
	}
	[AttributeUsage(AttributeTargets.Parameter)]
	/// <summary>
	/// Sets a parameter to be ignored by the API attribute rules checker.
	/// </summary>
	public sealed class ApiIgnoreAttribute : Attribute
	{
		public ApiIgnoreAttribute()
		{
		}
	}

	/// <summary>
	/// Indicates that an endpoint makes no permission checks, or an attribute whose underlying functionality performs no permission checks.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class InsecureAttribute : Attribute
	{
		public InsecureAttribute()
		{
		}
	}

	/// <summary>
	/// Indicates that a given message handler should be added to the list of message handlers.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class MessageHandlerAttribute : Attribute
	{
		/// <summary>
		/// The pattern is compiled into a Regex when the attribute object is constructed, so a
		/// malformed pattern throws at that point rather than when a message is matched.
		/// AllowMultiple lets one method carry several patterns, each with its own priority.
		/// </summary>
		public MessageHandlerAttribute(string Expression, int Priority = 0, RegexOptions Options = RegexOptions.None, bool AllowOtherHandlers = false)
		{
			this.Expression = new Regex(Expression, Options);
			this.Priority = Priority;
			this.AllowOtherHandlers = AllowOtherHandlers;
		}

		/// <summary>
		/// Shorthand for supplying regex options while keeping priority 0 and AllowOtherHandlers
		/// false.
		/// </summary>
		public MessageHandlerAttribute(string Expression, RegexOptions Options) : this(Expression, 0, Options)
		{
		}

		public Regex Expression { get; private set; }

		public int Priority { get; private set; }

		public bool AllowOtherHandlers { get; private set; }
	}

	/// <summary>
	/// Indicates the node name to set when using it in a permissions definition.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum)]
	public sealed class PermissionNodeNameAttribute : Attribute
	{
		/// <summary>
		/// DisplayName falls back to NodeName when omitted.
		/// </summary>
		public PermissionNodeNameAttribute(string NodeName, string DisplayName = null)
		{
			this.NodeName = NodeName;
			this.DisplayName = DisplayName ?? NodeName;
		}

		public string NodeName { get; private set; }

		public string DisplayName { get; private set; }
	}

	/// <summary>
	/// Indicates that the class this attribute is attached to is platform-specific.
	/// Do not use this in user code.
	/// </summary>
	public sealed class PlatformSpecificAttribute : Attribute
	{
		public PlatformSpecificAttribute(SupportedOS OS)
		{
			this.OS = OS;
		}

		public SupportedOS OS { get; private set; }
	}

	/// <summary>
	/// Indicates that an endpoint requires the AMP Instance Admin role or subuser group to access.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public sealed class RequiresAdminAccessAttribute : Attribute
	{
		public RequiresAdminAccessAttribute()
		{
		}
	}
}
