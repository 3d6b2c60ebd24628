/*
 * Platform-neutral account record shared by the managers; on Linux, each field comes from
 * /etc/passwd.
 */
namespace SystemUserManagerPlugin
{
    public class SystemUser
    {
        public string Username { get; set; }
        public string UserID { get; set; }
        public string FullName { get; set; }
        public string HomeDirectory { get; set; }
    }
}
