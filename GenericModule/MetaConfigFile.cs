/*
 * Describes one configuration file through settable properties: its path, type, line and header
 * formats with matching parse regexes, encoding name and subsections. GetEncoding turns the
 * encoding name into an Encoding, logging and falling back to Encoding.Default when that fails,
 * and GetConfigType resolves an "auto" type from the file extension.
 */
using ModuleShared;
using static ModuleShared.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GenericModule;

/// <summary>
/// Generic meta-configuration file
/// </summary>
public class MetaConfigFile
{
    public string ConfigFile { get; set; }
    public string ConfigType { get; set; } = "auto";
    public string ConfigFileTemplate { get; set; }
    public string ConfigFormat { get; set; } = "{0}={1}";
    /// <summary>
    /// The lazy key group stops at the first '=', so a line "a=b=c" yields key "a" and value "b=c".
    /// </summary>
    public string ConfigFormatRegex { get; set; } = @"^(?<key>.+?)=(?<value>.*?)$";
    public string ConfigHeaderFormat { get; set; } = "[{0}]";
    public string ConfigHeaderRegex { get; set; } = @"^\[(?<header>.+?)\]$";
    public string ConfigEncoding { get; set; } = "utf8-nobom";
    public bool Importable { get; set; }
    public bool AutoMap { get; set; } = false;
    public List<MetaConfigSubsection> Subsections { get; set; }

    /// <summary>
    /// Retrieves the encoding of this file.
    /// </summary>
    /// <returns></returns>
    internal Encoding GetEncoding()
    {
        try
        {
            // "utf8" and the empty string give the same BOM-less UTF-8 as "utf8-nobom"; any other
            // name goes to Encoding.GetEncoding, and an exception from it lands in the catch
            // below.
            return this.ConfigEncoding switch
            {
                "utf16-le-nobom" => new UnicodeEncoding(false, false),
                "utf8-nobom" => new UTF8Encoding(false, false),
                "utf8" => new UTF8Encoding(false, false),
                "" => new UTF8Encoding(false, false),
                _ => Encoding.GetEncoding(this.ConfigEncoding),
            };
        }
        catch (Exception e)
        {
            DefaultLogger.Warning($"Could not get encoding {this.ConfigEncoding} - falling back to default.");
            DefaultLogger.WriteException(e);
            return Encoding.Default;
        }
    }

    /// <summary>
    /// Retrieves the type of this config file based on what's defined here.
    /// </summary>
    /// <returns></returns>
    internal string GetConfigType()
    {
        // A null ConfigFile or one without an extension leaves an empty string; lowercasing means
        // "Server.JSON" resolves to "jsonkvp", while "app.cfg" falls through to "cfg".
        var extension = (Path.GetExtension(this.ConfigFile) ?? "").ToLower();
        if (this.ConfigType == "auto")
        {
            return extension switch
            {
                ".json" => "jsonkvp",
                ".properties" => "kvp",
                ".ini" => "ini",
                _ => extension.TrimStart('.'),
            };
        }
        return this.ConfigType;
    }

    public override string ToString()
    {
        return $"{this.ConfigFile} ({this.ConfigType})";
    }
}
