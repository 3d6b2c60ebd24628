/*
 * Adds the login shell, read from field seven of /etc/passwd.
 */
using CsvHelper.Configuration.Attributes;

namespace SystemUserManagerPlugin
{
    public class LinuxUser : SystemUser
    {
        public string Shell { get; set; }
    }
}
