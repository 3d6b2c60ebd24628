using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq.Expressions;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Linq;


namespace ModuleShared
{
    /// <summary>
    /// Decorates a property to make it show up in the web interface with various metadata
    /// </summary>
    /// <remarks>
    /// Usage:
    ///
    /// [WebSetting("WebSetting", "This decorator has \"ReadOnly\" set to false, so this setting can be changed with the SetValue API")]
    /// public bool WebSettingTest = false;
    /// </remarks>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WebSettingAttribute : Attribute
    {
        public WebSettingAttribute(string Name, string Description = "", bool ReadOnly = true, string Tag = "",
            string CustomFieldType = "", string Keywords = "", bool AlwaysAllowRead = false, string Placeholder = "",
            string Suffix = "", string Meta = "",
            string Subcategory = null, int Order = 10,
            string WarnWhenValue = null, string WarnText = null, string WarnDelegateName = null)
        {
            this.ReadOnly = ReadOnly;
            this.Name = Name;
            this.Description = Description;
            this.Tag = Tag;
            this.CustomFieldType = CustomFieldType;
            this.Keywords = Keywords;
            this.AlwaysAllowRead = AlwaysAllowRead;
            this.Placeholder = Placeholder;
            this.Suffix = Suffix;
            this.Meta = Meta;
            this.Subcategory = Subcategory;
            this.Order = Order;
            this.WarnWhenValue = WarnWhenValue;
            this.WarnText = WarnText;
            this.WarnDelegateName = WarnDelegateName;
        }

        /// <summary>
        /// If true, JSON RESTful clients can set values that are not writeable from the web interface
        /// </summary>
        public bool ReadOnly { get; private set; }

        /// <summary>
        /// Friendly name for the web GUI
        /// </summary>
        public string Name { get; private set; }


        /// <summary>
        /// One-line description for the web GUI
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Short, "key-formatted name", if left blank then the C# value name will be used
        /// </summary>
        public string Tag { get; private set; }


        /// <summary>
        /// What type of UI elements will be displayed
        /// </summary>
        public string CustomFieldType { get; private set; }

        /// <summary>
        /// Extra keywords to help find the setting in the search box
        /// </summary>
        public string Keywords { get; private set; }

        /// <summary>
        /// If true, anonymous users can make use of the GetValue API for this setting.  Useful for easily talking to
        /// proxy/supervisor services.
        /// </summary>
        public bool AlwaysAllowRead { get; private set; }

        public string Placeholder { get; private set; }

        /// <summary>
        /// Appends a text descriptor to the end of the field on the settings page, eg cpu_percent %
        /// </summary>
        public string Suffix { get; private set; }

        /// <summary>
        /// Associates an arbitrary json object to be displayed with a field.
        /// </summary>
        public string Meta { get; private set; }

        /// <summary>
        /// No constructor argument sets this, so it stays false.
        /// </summary>
        public bool Required { get; private set; }

        /// <summary>
        /// Makes this in as setting in a subheading on the rest_status page
        /// </summary>
        public string Subcategory { get; private set; }

        /// <summary>
        /// Controls ordering on rest_status page, lower numbers should appear first
        /// </summary>
        public int Order { get; }

        /// <summary>
        /// In PropertyModule, when the value of the property is changed to WarnWhenValue, the user gets a warning dialog (default "are you sure that you want to set X?", custom with WarnText).
        /// WarnWhenValue takes null, true, false and a property name of the instance (not this WebSetting) that has a value that when true causes a warning with the WarnText (e.g. public bool LibertySelected = false; /r/n [WebSetting(..., WarnWhenValue = nameof(LibertySelected))])
        /// </summary>
        public string WarnWhenValue { get; private set; }

        /// <summary>
        /// See <see cref="WarnWhenValue"/>
        /// </summary>
        public string WarnText { get; private set; }

        /// <summary>
        /// See <see cref="WarnWhenValue"/>
        /// </summary>
        public string WarnDelegateName { get; private set; }
    }


    /// <summary>
    /// AllowMultiple lets one setting carry several action buttons.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class InlineActionAttribute : Attribute
    {
        public InlineActionAttribute(string Module, string Method, string Caption, string Argument="", bool IsClientSide=false)
        {
            this.Module = Module;
            this.Method = Method;
            this.Caption = Caption;
            this.Argument = Argument;
            this.IsClientSide = IsClientSide;
        }

        public string Module { get; private set; }
        public string Method { get; private set; }
        public string Caption { get; private set; }
        public string Argument { get; private set; }
        public bool IsClientSide { get; private set; }
    }


    /// <summary>
    /// Settings tagged with this attribute are stored encrypted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StoreEncryptedAttribute : Attribute
    {
        /// <summary>
        /// Stores the flag only; it does not encrypt anything itself.
        /// </summary>
        public StoreEncryptedAttribute(bool emptyOnFailure = false) => EmptyOnFailure = emptyOnFailure;

        public bool EmptyOnFailure { get; }
    }

    public class SettingModifiedEventArgs : EventArgs
    {
        public SettingModifiedEventArgs(string NodeName, string SettingName, object NewValue, WebSettingAttribute SettingInfo=null)
        {
            this.NodeName = NodeName;
            this.SettingName = SettingName;
            this.NewValue = NewValue;
            this.SettingInfo = SettingInfo;
        }

        public SettingModifiedEventArgs(Expression<Func<object>> expr)
        {
            // Value-type fields are boxed to object, so the lambda body is wrapped in a Convert
            // node that is removed to reach the field.
            Expression body = expr.Body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert
                ? unary.Operand
                : expr.Body;

            // A body that is not a field, such as a property or method call, leaves every property
            // null with no error.
            if (!(body is MemberExpression member && member.Member is FieldInfo field))
                return;

            NodeName = SettingStore.BuildSettingNodeName(field);
            SettingName = field.Name;
            SettingInfo = field.GetCustomAttribute<WebSettingAttribute>();
            // Compiles and runs the lambda to read the field's current value at construction time.
            NewValue = expr.Compile()();
        }

        public string NodeName { get; private set; }
        public string SettingName { get; private set; }
        public object NewValue { get; private set; }
        public WebSettingAttribute SettingInfo { get; private set; }
    }


    public abstract class SettingSectionStore
    {
        public event EventHandler<SettingModifiedEventArgs> SettingModified;


        /// <summary>
        /// Built once on first use and never refreshed; access is not synchronised.
        /// </summary>
        Dictionary<string, FieldInfo> SettingsListCache = null;

        /// <summary>
        /// Each Field (setting) in the class that derives from SettingSectionStore.
        /// </summary>
        [JsonIgnore, XmlIgnore] // The getter on this can infinite-loop a serializer.
        public Dictionary<string, FieldInfo> Settings
        {
            get
            {
                if (SettingsListCache == null)
                {
                    // Only public instance fields are settings; a public static field (such as a
                    // legacy values dictionary) is skipped.
                    SettingsListCache = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).ToDictionary(f => f.Name, f => f);
                }
                return SettingsListCache;
            }
        }

        /// <summary>
        /// Returns a list of just names and values from this setting section instance.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public Dictionary<string, object> SettingValues => GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.GetCustomAttribute<IgnoreSettingAttribute>() == null).ToDictionary(f => f.Name, f => f.FieldType.GetCustomAttribute<WriteAsStringAttribute>() == null ? (f.FieldType.IsEnum ? (int)f.GetValue(this) : f.GetValue(this)) : f.GetValue(this).ToString());

        /// <summary>
        /// Gets a setting reference by name, don't try to getting settings by GetType().GetField("...") because of
        /// the setting value dictionary nonsense in case the class has a static SettingValues dictionary because
        /// of legacy settings.  This check will circumvant that and find the real fields.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public FieldInfo this[string SettingName] => Settings.ValueOrDefault(SettingName);


        /// <summary>
        /// Returns true if the given setting field name exists.
        /// </summary>
        /// <param name="SettingName"></param>
        /// <returns></returns>
        public bool ContainsSetting(string SettingName) => Settings.ContainsKey(SettingName);

        /// <summary>
        /// Raised only when called; writes to the fields do not raise it.
        /// </summary>
        public void NotifySettingModified(object sender, SettingModifiedEventArgs e) => SettingModified?.Invoke(sender, e);


        /// <summary>
        /// Builds a map of settings that have tags and the value of the setting this is bound to
        /// </summary>
        /// <param name="withTagsOnly"></param>
        /// <returns></returns>
        public Dictionary<string, FieldInfo> GetFieldsFromTags(bool withTagsOnly = false)
        {
            Dictionary<string, FieldInfo> Entries = new Dictionary<string, FieldInfo>();

            var CurrentType = GetType();

            // Get each field of this section, store only the ones where the
            // WebSetting attribute exists, and set it to use either the
            // Tag, or if that's missing the name of the field
            // as it's key.
            var fields = CurrentType.GetFields();
            foreach (var Field in fields)
            {
                WebSettingAttribute Setting = Field.GetCustomAttribute<WebSettingAttribute>();

                if (Setting != null)
                {
                    // With withTagsOnly, a whitespace-only tag is excluded; without it, that tag
                    // is still used as the key below.
                    if (withTagsOnly == false || Setting.Tag.IsNotNullOrWhiteSpace())
                    {
                        // A whitespace-only tag is not empty, so it becomes the key as is.
                        string Name = Setting.Tag.IsNullOrEmpty() ? Field.Name : Setting.Tag;

                        // Add throws ArgumentException when two fields share a tag or a tag
                        // matches another field's name.
                        Entries.Add(Name, Field);
                    }
                }
            }

            return Entries;
        }


        /// <summary>
        /// Returns a list of settings that have a 'tag' and have the live value of that property.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, object> GetTaggedValues(bool OnlyReturnTrueBools = false, bool DropEnumsToStringsIfTagged = false)
        {
            Dictionary<string, object> Entries = new Dictionary<string, object>();

            // Only fields with a non-blank tag are read, so Setting.Tag is always usable as the
            // key below.
            foreach (var entry in GetFieldsFromTags(true))
            {
                FieldInfo field = entry.Value;

                WebSettingAttribute Setting = field.GetCustomAttribute<WebSettingAttribute>();
                if (Setting != null)
                {
                    var PropObject = entry.Value.GetValue(this);
                    // Null values are left out completely, not stored as null entries.
                    if (PropObject != null)
                    {
                        bool include = false;

                        if (PropObject is bool)
                        {
                            include = (bool)PropObject;
                        }

                        // With OnlyReturnTrueBools, bools that are false are dropped; every other
                        // value is kept.
                        if (include || OnlyReturnTrueBools == false || PropObject is not bool)
                        {
                            // Without DropEnumsToStringsIfTagged, WriteAsString enums still become
                            // int via the branch below.
                            if (DropEnumsToStringsIfTagged &&
                                PropObject.GetType().GetCustomAttribute<WriteAsStringAttribute>() != null)
                            {
                                PropObject = PropObject.ToString();
                            }
                            else if (PropObject is System.Enum)
                                PropObject = (int)PropObject;

                            // Duplicate tags across fields are reported with the field and type
                            // named.
                            if (!Entries.TryAdd(Setting.Tag, PropObject))
                                throw new InvalidOperationException($"Duplicate tag from WebSetting attribute '{Setting.Tag}' seen on {field.Name} in {field.DeclaringType.Name}");
                        }
                    }
                }
            }

            return Entries;
        }
    }


    public class ProvisionSettingInfo
    {
        [JsonIgnore]public static readonly string[] networkFieldTypes = { "IPAddress", "SpecificIPAddress", "TCPPort", "UDPPort", "TCPUDPPort" };
        /// <summary>
        /// Port types are a subset of the network types, so every port setting is also a network
        /// setting.
        /// </summary>
        [JsonIgnore]public static readonly string[] portFieldTypes = { "TCPPort", "UDPPort", "TCPUDPPort" };

        public string Node { get; set; } = null;
        public string Type { get; set; } = null;
        public string Description { get; set; } = null;
        public object DefaultValue { get; set; } = null;
        public int ValueRange { get; set; } = 0;
        public int MinListening { get; set; } = 0;
        public string CustomFieldType { get; set; } = null;
        public string RelatedSetting { get; set; } = null;
        public string EndpointName { get; set; } = null;
        public string EndpointFormat { get; set; } = null;
        [JsonIgnore] public bool IsObsoleted { get; set; } = false;
        public bool Hidden { get; set; } = false;

        /// <summary>
        /// A null CustomFieldType is matched by neither list, so the setting counts as neither
        /// network nor port.
        /// </summary>
        [JsonIgnore] public bool IsNetworkSetting => ProvisionSettingInfo.networkFieldTypes.Contains(CustomFieldType);
        [JsonIgnore] public bool IsPortSetting => ProvisionSettingInfo.portFieldTypes.Contains(CustomFieldType);

        public override string ToString() => Node + " (" + Type + ")";
    }
}
