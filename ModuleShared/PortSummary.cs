using Newtonsoft.Json;
using System.Collections.Generic;
using System.Reflection;

namespace ModuleShared
{
    /// <summary>
    /// A port an instance has declared, used by integrations such as the reverse
    /// proxy to discover what ports the instance may listen on. Unlike
    /// <see cref="PortRequirement"/>, this is a plain serialisable value.
    /// </summary>
    public class PortSummary
    {
        public PortProtocol Protocol { get; set; } = PortProtocol.Both;

        public int Port { get; set; }

        public string Name { get; set; } = "";

        /// <summary>
        /// Number of contiguous ports starting at <see cref="Port"/>. 0 or less is treated as 1.
        /// </summary>
        public int Range { get; set; } = 1;

        /// <summary>
        /// If true, the port will not be open when the server starts.
        /// </summary>
        public bool IsDelayedOpen { get; set; } = false;

        /// <summary>
        /// Indicates whether the port is required for the instance to start.
        /// </summary>
        public bool Required { get; set; }

        public int MinListening { get; set; }

        /// <summary>
        /// Converts a structured PortRequirement into a summary that can be
        /// returned from the instance port report endpoint.
        /// </summary>
        public static PortSummary FromRequirement(PortRequirement p) =>
            new PortSummary
            {
                Protocol = p.Protocol,
                Port = p.Port,
                Name = p.Name,
                IsDelayedOpen = p.IsDelayedOpen,
                Required = p.Required,
                Range = p.Range,
                MinListening = p.MinListening
            };


        /// <summary>
        /// Builds port summaries from legacy setting store attributes (PortList and port-typed
        /// ProvisionSetting fields), using reflection over store public fields and nested list types.
        /// </summary>
        public static List<PortSummary> FromSettingStores(IEnumerable<SettingStore> stores)
        {
            List<PortSummary> result = [];
            // A null store list yields an empty result instead of throwing.
            if (stores == null)
            {
                return result;
            }

            // Duplicates are keyed on port and protocol together, so the same number may appear
            // once for each protocol.
            HashSet<(int Port, PortProtocol Protocol)> seen = [];

            void TryAdd(PortSummary summary)
            {
                // Unset or invalid ports (0 or negative) are never reported.
                if (summary.Port <= 0)
                {
                    return;
                }

                // The first summary seen for a (port, protocol) pair wins, so store and field
                // order decide which name is kept.
                if (!seen.Add((summary.Port, summary.Protocol)))
                {
                    return;
                }

                result.Add(summary);
            }

            foreach (SettingStore store in stores)
            {
                if (store == null)
                {
                    continue;
                }

                // The try wraps the whole store, so a failure partway through keeps the summaries
                // already added from earlier fields and skips the rest of that store.
                try
                {
                    foreach (var sectionPair in store.Sections)
                    {
                        if (sectionPair.Value is not SettingSectionStore section)
                        {
                            continue;
                        }

                        foreach (var field in section.GetType().GetFields())
                        {
                            ProvisionSettingAttribute provisionSetting = field.GetCustomAttribute<ProvisionSettingAttribute>();
                            // Obsolete or hidden settings are left out of the report.
                            if (provisionSetting is null || field.GetCustomAttribute<System.ObsoleteAttribute>() != null ||
                                provisionSetting.Hidden)
                            {
                                continue;
                            }

                            if (provisionSetting.CustomFieldType == "PortList")
                            {
                                object raw = field.GetValue(section);
                                // Fields that are not a PortRequirement list are silently ignored.
                                if (raw is IEnumerable<PortRequirement> list)
                                {
                                    // The list is linked before flattening so child ports report
                                    // Parent.Port plus Offset instead of their unused stored
                                    // value.
                                    PortRequirement.LinkAll(list);

                                    foreach (PortRequirement p in PortRequirement.Flatten(list))
                                    {
                                        TryAdd(FromRequirement(p));
                                    }
                                }

                                // PortList fields are fully handled above and must not fall
                                // through to the single-port parsing below.
                                continue;
                            }

                            if (!ProvisionSettingInfo.portFieldTypes.Contains(provisionSetting.CustomFieldType))
                            {
                                continue;
                            }

                            var value = field.GetValue(section);
                            if (value is null)
                            {
                                continue;
                            }

                            // The value is parsed from its string form, so both numeric fields and
                            // string fields holding a number are accepted.
                            if (!int.TryParse(value.ToString(), out int port) || port <= 0)
                            {
                                continue;
                            }

                            // Without the attribute, the block is one port with MinListening 0,
                            // which leaves the effective minimum to be derived from Range.
                            ReservedPortRangeAttribute reserved =
                                field.GetCustomAttribute<ReservedPortRangeAttribute>();
                            TryAdd(FromRequirement(new PortRequirement
                            {
                                Port = port,
                                Protocol = PortProtocolHelper.FromFieldType(provisionSetting.CustomFieldType),
                                Name = provisionSetting.Description,
                                Range = reserved?.Range ?? 1,
                                MinListening = reserved?.MinListening ?? 0
                            }));
                        }
                    }
                }
                catch
                {
                    // Best-effort: do not fail port reporting if reflection hits an unexpected field type.
                }
            }

            return result;
        }
    }

    /// <summary>
    /// A <see cref="PortSummary"/> annotated with whether the port is currently
    /// being listened on, plus how many sockets matched so callers can tell a
    /// single listener apart from a socket count.
    /// </summary>
    public class ListeningPortSummary : PortSummary
    {
        /// <summary>
        /// True when the port is considered live (TCP listener (for TCP ports) or a bound
        /// socket (for UDP ports)), or when the port was already tracked by the
        /// module and the scan confirmed it is still present.
        /// </summary>
        public bool Listening { get; set; }

        /// <summary>
        /// Number of TCP sockets and/or UDP sockets matching the port in the
        /// underlying system's socket table. Surfaced for diagnostics and for
        /// disambiguating shared ports such as Steam 2015/2016.
        /// </summary>
        public int ListeningCount { get; set; }

        /// <summary>
        /// Converts a structured Port Summary into a Listening Port Summary.
        /// </summary>
        public static ListeningPortSummary FromPortSummary(PortSummary portSummary) =>
            new ListeningPortSummary
            {
                Protocol = portSummary.Protocol,
                Port = portSummary.Port,
                Name = portSummary.Name,
                Listening = false,
                ListeningCount = 0,
                IsDelayedOpen = portSummary.IsDelayedOpen,
                Required = portSummary.Required,
                Range = portSummary.Range < 1 ? 1 : portSummary.Range,
                MinListening = portSummary.MinListening
            };
    }
}
