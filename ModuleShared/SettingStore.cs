/*
 * Base class for a module's setting store. Sections are the public fields whose type derives
 * directly from SettingSectionStore, found by reflection. Sections is rebuilt from those fields on
 * every access, and the indexer, ContainsSection, IsKnownSettingNode and GetAllTaggedValues all
 * read through it. GetProvisioningSpec reads attributes on a store type, without needing an
 * instance, to describe each provisioned setting. Reset replaces every section with a fresh
 * instance, and NotifySettingModified lets callers raise SettingModified.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ModuleShared;

public abstract class SettingStore {
    private string _ModuleName;

    public event EventHandler<SettingModifiedEventArgs> SettingModified;

    /// <summary>
    /// Accepts a lambda such as () =&gt; section.SomeField. The Convert node that boxing adds for a
    /// value-type field is unwrapped first. Anything other than a field access, such as a property,
    /// yields null.
    /// </summary>
    public static string GetSettingNodeName(Expression<Func<object>> expr) {
        var body = (expr.Body as UnaryExpression is { NodeType: ExpressionType.Convert } unary) ? unary.Operand : expr.Body;
        if (body is not MemberExpression { Member: FieldInfo fi }) return null;

        return BuildSettingNodeName(fi);
    }

    internal static string BuildSettingNodeName(FieldInfo fi) {
        // The section name is the name of the first field in the type enclosing the section type
        // whose type is that section type; if the section type is not nested, or no such field
        // exists, the section type's own name is used. Example: field Port in a section type held
        // by field Network, in namespace A.B, gives A.B.Network.Port.
        var sectionType = fi.DeclaringType;

        // get the name of the field of the setting store that refers to this section
        // (we need this because all setting ids must be of the form “section.setting”)
        var sectionName = sectionType.DeclaringType?.GetFields().FirstOrDefault(f => f.FieldType == sectionType)?.Name
                          ?? sectionType.Name;

        return $"{sectionType.Namespace}.{sectionName}.{fi.Name}";
    }

    /// <summary>
    /// Null or empty nodes return false without scanning. Otherwise every field of every section
    /// instance is turned into a node name and compared with ordinal string equality, which
    /// rebuilds Sections on each call.
    /// </summary>
    public bool IsKnownSettingNode(string node) {
        if (String.IsNullOrEmpty(node))
            return false;

        // for each section...
        return Sections.Values.SelectMany(section => section.GetType().GetFields())
            // if any section has a setting whose setting node name matches the desired node name...
            .Any(f => BuildSettingNodeName(f) == node);
    }

    [JsonIgnore, XmlIgnore]
    public Dictionary<string, SettingSectionStore> Sections {
        get {
            // Only fields whose type's direct base is SettingSectionStore count, so a section type
            // two levels down the hierarchy is skipped. A new dictionary keyed by field name is
            // built on each access.
            var sectionFields = GetType().GetFields().Where(f => f.FieldType.BaseType == typeof(SettingSectionStore));
            return sectionFields.ToDictionary(f => f.Name, f => f.GetValue<SettingSectionStore>(this));
        }
    }

    /// <summary>
    /// Generates the provisioning spec from the setting sections of the given setting store type.
    /// </summary>
    public static IEnumerable<ProvisionSettingInfo> GetProvisioningSpec(Type SettingStoreType) {
        // Only fields marked with ProvisionSettingAttribute are described, and the results are
        // sorted by description.
        return SettingStoreType.GetFields()
                               .Where(f => f.FieldType.BaseType == typeof(SettingSectionStore))
                               .SelectMany(s => {
                                   object sectionDefaults = null;
                                   try {
                                       // A fresh section instance supplies defaults for settings
                                       // whose attribute gives no DefaultValue; if construction
                                       // throws, those defaults are null.
                                       sectionDefaults = Activator.CreateInstance(s.FieldType);
                                   }
                                   catch {
                                       // sections that cannot be created have no default values
                                   }

                                   // Here the node prefix is only the first segment of the store's
                                   // namespace, so in namespace X.Y a setting Port in section
                                   // field Net gives X.Net.Port.
                                   var nodeModule = SettingStoreType.Namespace.Split('.')[0];

                                   return s.FieldType.GetFields()
                                           .Where(setting => setting.GetCustomAttribute<ProvisionSettingAttribute>() is not null)
                                           .Select(settingField => {
                                               var psa       = settingField.GetCustomAttribute<ProvisionSettingAttribute>();
                                               var related   = settingField.GetCustomAttribute<RelatedSettingAttribute>();
                                               // The related setting is named within the same
                                               // section as the setting being described.
                                               var relatedId = related is null
                                                                   ? null
                                                                   : $"{nodeModule}.{s.Name}.{related.RelatedSettingName}";

                                               // ValueRange defaults to 1 and MinListening to 0
                                               // when the field has no ReservedPortRangeAttribute.
                                               // Type prefers the attribute's CustomFieldType over
                                               // the field's type name.
                                               return new ProvisionSettingInfo {
                                                                                   Node = $"{nodeModule}.{s.Name}.{settingField.Name}",
                                                                                   Type = psa.CustomFieldType
                                                                                          ?? settingField.FieldType.GetFriendlyTypeName(false),
                                                                                   Description = psa.Description,
                                                                                   DefaultValue =
                                                                                       psa.DefaultValue
                                                                                       ?? (sectionDefaults is null
                                                                                               ? null
                                                                                               : settingField.GetValue(sectionDefaults)),
                                                                                   ValueRange = settingField
                                                                                                .GetCustomAttribute<ReservedPortRangeAttribute>()
                                                                                                ?.Range ?? 1,
                                                                                   MinListening = settingField
                                                                                                  .GetCustomAttribute<ReservedPortRangeAttribute>()
                                                                                                  ?.MinListening ?? 0,
                                                                                   CustomFieldType = psa.CustomFieldType,
                                                                                   RelatedSetting  = relatedId,
                                                                                   EndpointFormat  = psa.EndpointFormat,
                                                                                   EndpointName    = psa.EndpointName,
                                                                                   IsObsoleted     = settingField.GetCustomAttribute<ObsoleteAttribute>() is not null,
                                                                                   Hidden          = psa.Hidden
                                                                               };
                                           });
                               })
                               .OrderBy(info => info.Description);
    }

    /// <summary>
    /// returns the value of all settings tagged with TagSingleValueFormatterAttribute, with the respective SettingName as the dictionary key
    /// </summary>
    public Dictionary<string, object> GetAllTaggedValues(bool OnlyReturnTrueBools = false,
                                                         bool DropEnumsToStringsIfTagged = false) {
        // Merges every section's tagged values into one dictionary; ToDictionary throws if two
        // sections report the same key.
        return (from s in Sections from taggedValue in s.Value.GetTaggedValues(OnlyReturnTrueBools, DropEnumsToStringsIfTagged) select taggedValue).ToDictionary(kvp => kvp.Key,
            kvp => kvp.Value);
    }

    /// <summary>
    /// Returns null for an unknown section name, looked up in a freshly built Sections.
    /// </summary>
    [JsonIgnore, XmlIgnore]
    public SettingSectionStore this[string SectionName] => Sections.ValueOrDefault(SectionName);

    public bool ContainsSection(string SectionName) => Sections.ContainsKey(SectionName);

    /// <summary>
    /// Replaces each section field with a new instance from its parameterless constructor,
    /// discarding current values, and raises no SettingModified.
    /// </summary>
    public void Reset() {
        var sections = GetType().GetFields().Where(f => f.FieldType.BaseType == typeof(SettingSectionStore));
        foreach (var field in sections) {
            var section = Activator.CreateInstance(field.FieldType);
            field.SetValue(this, section);
        }
    }

    /// <summary>
    /// Computed once and cached: the first segment of the store's namespace, with "SylaLor"
    /// replaced by "Core".
    /// </summary>
    [JsonIgnore, XmlIgnore]
    public string ModuleName
        => _ModuleName ??= GetType().Namespace.Split('.')[0].Replace("SylaLor", "Core");

    /// <summary>
    ///     Invokes <see cref="SettingModified"/>.
    /// </summary>
    public void NotifySettingModified(object sender, SettingModifiedEventArgs e) {
        // Handlers run synchronously on the calling thread and receive the given sender rather
        // than this store.
        SettingModified?.Invoke(sender, e);
    }
}
