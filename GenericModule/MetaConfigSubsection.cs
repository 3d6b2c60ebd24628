/*
 * Holds a subsection's heading, its string-to-string setting mappings and an AutoMap flag.
 */
using System.Collections.Generic;

namespace GenericModule
{
    public class MetaConfigSubsection
    {
        public string Heading { get; set; }
        public Dictionary<string, string> SettingMappings { get; set; }
        public bool AutoMap { get; set; }
    }
}
