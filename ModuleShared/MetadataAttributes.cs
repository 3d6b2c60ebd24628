using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Serialization;
using System.Linq;

namespace ModuleShared
{
    /// <summary>
    /// Decorates an enum value with display metadata for dropdowns in the web interface
    /// </summary>
    /// <remarks>
    /// Usage:
    ///
    /// public enum ValueThing {
    ///    [EnumDisplayName("Instance is not running", "This setting does nothing if the instance is stopped.")]
    ///    Wrench = 1
    /// }
    /// </remarks>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
    public sealed class EnumDisplayNameAttribute : Attribute
    {
        /// <summary>
        /// HelpText and Category default to empty strings, not null.
        /// </summary>
        public EnumDisplayNameAttribute(string DisplayName, string HelpText = "", string Category = "")
        {
            this.DisplayName = DisplayName;
            this.HelpText = HelpText;
            this.Category = Category;
        }

        /// <summary>
        /// <remarks>
        /// (Required) The friendly name to display in the web interface for this setting
        /// </remarks>
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// <remarks>
        /// (Optional but highly recommended) Tooltip display text
        /// </remarks>
        /// </summary>
        public string HelpText { get; private set; }

        /// <summary>
        /// <remarks>
        /// (Optional) If each setting had a <see cref="EnumDisplayNameAttribute"/> enum then this is the subheading to post the settings into.
        /// </remarks>
        /// </summary>
        public string Category { get; private set; }
    }


    public delegate IEnumerable<string> EnumerableSelectionSource(object context, IApplicationWrapper app);
    public delegate List<string> ListSelectionSource(object context, IApplicationWrapper app);
    public delegate IDictionary<string, string> DictionarySelectionSource(object context, IApplicationWrapper app);

    /// <summary>
    /// Human-friendly description used for settings
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ProvisionSettingAttribute : Attribute
    {
        public ProvisionSettingAttribute(
            string Description = "",
            string CustomFieldType = null,
            object DefaultValue = null,
            string EndpointName = null,
            string EndpointFormat = null,
            bool Hidden = false)
        {
            this.Description = Description;
            this.CustomFieldType = CustomFieldType;
            // A null EndpointName becomes "Application Address", so EndpointName is never null.
            this.EndpointName = EndpointName ?? "Application Address";
            this.Hidden = Hidden;
            this.DefaultValue = DefaultValue;
            this.EndpointFormat = EndpointFormat;
        }
        public string Description { get; } //E.g. "The port to run on"
        public string CustomFieldType { get; }
        public object DefaultValue { get; }
        public string EndpointName { get; }
        public string EndpointFormat { get; }
        public bool Hidden { get; }
    }


    /// <summary>
    /// Marks a port setting as "reserved", and any other adjacent ports as reserved.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReservedPortRangeAttribute : Attribute
    {
        public ReservedPortRangeAttribute(int Range, int MinListening = 0)
        {
            this.Range = Range;
            this.MinListening = MinListening;
        }

        public ReservedPortRangeAttribute(ReservationMode Mode, int Range = 1, int MinListening = 0) : this(Range, MinListening)
        {
            this.Mode = Mode;
        }

        public ReservationMode Mode { get; private set; }

        /// <summary>
        /// <remarks>
        /// (Required) Set to how many consecutive TCP/UDP ports are in use by this application.
        /// </remarks>
        /// </summary>
        public int Range { get; private set; }

        /// <summary>
        /// Defaults to 0 when not given.
        /// </summary>
        public int MinListening { get; private set; }

    }


    /// <summary>
    /// Implies that this setting field is used by this other setting field and warns the user if they change this value while the application is running.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RelatedSettingAttribute : Attribute
    {
        public RelatedSettingAttribute(string RelatedSettingName)
        {
            this.RelatedSettingName = RelatedSettingName;
        }

        public string RelatedSettingName { get; }
    }


    /// <summary>
    /// Applies to method parameters, unlike the field-level attributes around it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class DisplayFieldTypeAttribute : Attribute
    {
        public DisplayFieldTypeAttribute(string DisplayFieldType)
        {
            this.DisplayFieldType = DisplayFieldType;
        }

        public string DisplayFieldType { get; }
    }


    /// <summary>
    /// Attaches a static delegate to the field for providing selectable values for a string, where
    /// the middleware IsMemberSelectableValue interface can limit what the user sees as different options.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StringSelectionSourceAttribute : Attribute
    {
        /// <summary>
        /// delegateName must name a static method on delegateType, public or not, whose parameters
        /// match the selection source delegates.
        /// </summary>
        public StringSelectionSourceAttribute(Type delegateType, string delegateName, bool deferred = false, bool mustValidate=false)
        {
            this.delegateType = delegateType;
            this.delegateName = delegateName;
            Deferred = deferred;
            MustValidate = mustValidate;
        }

        private readonly Type delegateType;
        private readonly string delegateName;

        public bool Deferred { get; }

        // If true, this will cause the setting in the webui to show as the user typing in a string
        // AND giving the user a dropdown of matching options.  If false, the user will be
        // limited to selecting from the dropdown list.
        public bool MustValidate { get; }

        /// <summary>
        /// Invokes the delegate to get the values
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public IDictionary<string, string> GetSelectionItems(object context, IApplicationWrapper app)
        {
            // No delegate type gives an empty dictionary instead of an error.
            if (delegateType == null)
                return Enumerable.Empty<string>().ToDictionary(f => f, f => f);

            // A null delegateName makes GetMethod throw ArgumentNullException instead of the
            // ArgumentException below.
            var method = delegateType.GetMethod(delegateName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            IDictionary<string, string> dictValues;

            if (method != null)
            {
                // Return types must match exactly; a method returning string[] or
                // Dictionary<string,string> falls through to the final ArgumentException.
                if (method.ReturnType == typeof(IEnumerable<string>))
                {
                    try
                    {
                        var del = method.CreateDelegate<EnumerableSelectionSource>();
                        // Keys and values are the same string; a duplicate string throws inside
                        // ToDictionary and is rethrown as ArgumentException.
                        dictValues = del(context, app).ToDictionary(o => o, o => o);
                    }
                    catch (Exception ex)
                    {
                        // Failures from the selection method itself are caught and wrapped as
                        // well, not just delegate creation.
                        throw new ArgumentException($"Couldn't create a delegate for {method.DeclaringType}.{method.Name} - {ex.Message}", ex);
                    }
                }
                else if (method.ReturnType == typeof(List<string>))
                {
                    try
                    {
                        var del = method.CreateDelegate<ListSelectionSource>();
                        dictValues = del(context, app).ToDictionary(o => o, o => o);
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException($"Couldn't create a delegate for {method.DeclaringType}.{method.Name} - {ex.Message}", ex);
                    }
                }
                else if (method.ReturnType == typeof(IDictionary<string, string>))
                {
                    try
                    {
                        var del = method.CreateDelegate<DictionarySelectionSource>();
                        // The method's dictionary is returned as is, keeping keys distinct from
                        // displayed values.
                        dictValues = del(context, app);
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException($"Couldn't create a delegate for {method.DeclaringType}.{method.Name} - {ex.Message}", ex);
                    }
                }
                else
                {
                    throw new ArgumentException("Delegate type does not return a IEnumerable<string>/IDictionary<string,string> or a type that can be assigned from it.");
                }
            }
            else
            {
                throw new ArgumentException($"No such method '{delegateType.Name}.{delegateName}'");
            }

            return dictValues;
        }
    }


    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NoWriteIfEmptyAttribute : Attribute
    {

    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NoWriteIfFalseAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NoWriteIfZeroAttribute : Attribute
    {
    }

    /// <summary>
    /// This setting is ignored in WebSettings
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class IgnoreSettingAttribute : Attribute
    {
    }


    // Enums tagged with this are written out as their string name rather than their numeric value.
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class WriteAsStringAttribute : Attribute
    {
    }


    /// <summary>
    /// This setting is used to show a warning - "this change cannot take effect while the application is running"
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RestartRequiredAttribute : Attribute
    {
    }

    [Flags]
    public enum PlatformFeatures
    {
        None = 0,
        HardwareSupported = (1 << 0),
        HasRoutedIPAddresses = (1 << 1),
        IsVirtualMachine = (1 << 2),
        IsHyperVParent = (1 << 3),
        IsHostOSVM = (1 << 4),
        RunningInContainer = (1 << 5),
        MemoryLimit = (1 << 6),
        HostModeNetworking = (1 << 7),
        ContainedNetworking = (1 << 8),
        /// <summary>
        /// Same bit as RunningInContainer, so the two names cannot be told apart at runtime.
        /// </summary>
        RunningInDocker = RunningInContainer, // Legacy alias, < 2.7 modules
        EC2Instance = (1 << 9),
    }

    /// <summary>
    /// This setting is hidden in the UI if the supplied platform features are not present.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PlatformFeaturesAttribute : Attribute
    {
        public PlatformFeaturesAttribute(PlatformFeatures features = PlatformFeatures.None)
        {
            Features = features;
        }

        public PlatformFeatures Features { get; }

        public bool Evaluate(IPlatformInfo info)
        {
            // With no platform info the setting is treated as unavailable.
            if (info == null)
                return false;

            // None places no requirement, so the setting is always shown.
            if (Features == 0)
                return true;

            // Only the container flag is checked here; other flags without it, such as
            // IsVirtualMachine or EC2Instance alone, pass by reaching the final return true.
            if (Features.HasFlag(PlatformFeatures.RunningInContainer))
            {
                if (info.Virtualization == VirtualizationType.Docker || info.Virtualization == VirtualizationType.Podman)
                {
                    // MemoryLimit, HostModeNetworking and ContainedNetworking are only honoured
                    // together with RunningInContainer.
                    if (Features.HasFlag(PlatformFeatures.MemoryLimit) && !info.HasMemoryLimit)
                        return false;

                    if (Features.HasFlag(PlatformFeatures.HostModeNetworking) && !info.DockerNetworkIsHostMode)
                        return false;

                    // Setting both HostModeNetworking and ContainedNetworking can never pass,
                    // since the two checks exclude each other.
                    if (Features.HasFlag(PlatformFeatures.ContainedNetworking) && info.DockerNetworkIsHostMode)
                        return false;

                    return true;
                }
                else
                {
                    // Containers other than Docker or Podman do not satisfy RunningInContainer.
                    return false;
                }
            }

            return true;
        }
    }


    [AttributeUsage(AttributeTargets.Field)]
    public class DictionaryExtendedInfoAttribute : Attribute
    {
        public DictionaryExtendedInfoAttribute(string keyName, string valueName,
            string keyPlaceholder = "", string valuePlaceholder = "",
            bool readOnlyKeys = false, string keyEnumSource = "")
        {
            KeyName = keyName;
            ValueName = valueName;
            KeyPlaceholder = keyPlaceholder;
            ValuePlaceholder = valuePlaceholder;
            ReadOnlyKeys = readOnlyKeys;
            KeyEnumSource = keyEnumSource;
        }

        public string KeyName { get; set; }
        public string ValueName { get; set; }
        public string KeyPlaceholder { get; set; }
        public string ValuePlaceholder { get; set; }
        public bool ReadOnlyKeys { get; set; }
        public string KeyEnumSource { get; set; }
        /// <summary>
        /// Not set by the constructor; null until filled in elsewhere.
        /// </summary>
        public Dictionary<string, string> KeyEnumValues { get; set; }
    }
}
