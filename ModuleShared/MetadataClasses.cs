/*
 * Plain data classes that describe one configurable setting: how it is shown, where its value goes
 * (command line or config file), its validation limits, list formatting, attached actions, and
 * optional rules for discovering an external tool. Apart from ToString they hold no behaviour,
 * only property defaults, so every rule they imply is applied by whatever code reads them.
 */
using System.Collections.Generic;

namespace ModuleShared;

public class DynamicSettingSpec
{
    public string DisplayName { get; set; }
    public string FieldName { get; set; }
    public string Description { get; set; }
    public List<DynamicSettingAction> Actions { get; set; } = new List<DynamicSettingAction>();
    public string Keywords { get; set; }
    public string InputType { get; set; }
    public string Category { get; set; }
    public string Subcategory { get; set; }
    public string ParamFieldName { get; set; }
    public bool IsFlagArgument { get; set; }
    public string FlagValue { get; set; }
    public bool IncludeInCommandLine { get; set; }
    public bool IncludeInConfigFile { get; set; }
    public string Special { get; set; }
    public string DefaultValue { get; set; }
    public string Placeholder { get; set; }
    public string Suffix { get; set; }
    public int MaxLength { get; set; } = -1;
    public string Meta { get; set; }
    /// <summary>
    /// Order starts at 10 when left unset.
    /// </summary>
    public int Order { get; set; } = 10;
    public bool Required { get; set; }
    public bool SkipIfEmpty { get; set; }
    public Dictionary<string, string> EnumValues { get; set; }
    public bool Hidden { get; set; }
    public float? MinValue { get; set; }
    public float? MaxValue { get; set; }
    public float? Multiplier { get; set; }
    public float? MultipleOf { get; set; }
    /// <summary>
    /// List values default to a comma-and-space separator.
    /// </summary>
    public string ListValueSeparator { get; set; } = ", ";
    public string ListValuePrefix { get; set; }

    public bool ExcludeFromImport { get; set; }

    public bool ExcludeFromSeed { get; set; }

    public ToolDiscoverySpec ToolDiscovery { get; set; }

    public RemoteOptionSourceSpec RemoteOptionSource { get; set; }

    /// <summary>
    /// A setting with DisplayName "Port" and FieldName "ServerPort" prints "Port (ServerPort)".
    /// </summary>
    public override string ToString() => $"{DisplayName} ({FieldName})";
}

public class DynamicSettingAction
{
    public string Module { get; set; }
    public string Method { get; set; }
    public string Caption { get; set; }
    /// <summary>
    /// Argument defaults to an empty string rather than null.
    /// </summary>
    public string Argument { get; set; } = "";
    public bool IsClientSide { get; set; }
}

public class ToolDiscoverySpec
{
    public string ExecutableName { get; set; }

    public string WindowsExecutableName { get; set; }

    public string LinuxExecutableName { get; set; }

    /// <summary>
    /// The three path lists start empty, so entries can be added without a null check.
    /// </summary>
    public List<string> SearchPaths { get; set; } = new List<string>();
    public List<string> WindowsSearchPaths { get; set; } = new List<string>();
    public List<string> LinuxSearchPaths { get; set; } = new List<string>();

    /// <summary>
    /// BinSubdirectory defaults to "bin" unless a spec overrides it.
    /// </summary>
    public string BinSubdirectory { get; set; } = "bin";

    public string VersionRegex { get; set; }

    public string DisplayFormat { get; set; }

    public string NotFoundValue { get; set; }

    public string CustomPathSetting { get; set; }

    /// <summary>
    /// Both display captions carry defaults, so a spec may leave them out.
    /// </summary>
    public string DefaultEntryDisplayName { get; set; } = "System Default";

    public string CustomPathDisplayName { get; set; } = "Custom Installation";

    /// <summary>
    /// FallbackToPathEnv is on by default, so it has to be turned off explicitly.
    /// </summary>
    public bool FallbackToPathEnv { get; set; } = true;
}
