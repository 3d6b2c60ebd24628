/*
 * Holds one /etc/group record as parsed by LinuxUserManager.RefreshGroups: name, group id, raw
 * member list.
 */
using CsvHelper.Configuration.Attributes;
using System.Collections.Generic;

namespace SystemUserManagerPlugin
{
    public class LinuxGroup
    {
        public string Name { get; set; }
        public string GroupId { get; set; }
        public string Members { get; set; }
        public IEnumerable<LinuxUser> Users { get; set; }
    }
}
